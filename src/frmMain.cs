/*
 * Starts the WinForms app and runs a serial firmware downloader for a .bin file. The user picks a
 * file, which fills BIN_BUFF and FrmCount, then opens the port at 115200 baud; the button refuses
 * to open before a file is loaded. Received bytes are appended to the static UartCmdBuf on the
 * port's event thread, and a 500 ms timer parses them under the same lock and hands each command
 * to ParseCmdType. Static members such as DownLoadFrm and WriteUartCmd reach the port and message
 * box through PublictObjectList, so they rely on frmMain_Load having registered them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using System.IO;
using System.Threading;

namespace PartRouterAppDownloader
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new frmMain());
        }
    }
}

namespace PartRouterAppDownloader.Properties {
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
    }
}

namespace PartRouterAppDownloader
{
    public class frmMain : Form
    {
        public const int DownloadFrmTimeoutMax = 10;
        static bool timer_start = false;
        //是否完成同步，成功才可以下载数据包
        public static bool IsSynced = false;
        //写入的数据大小
        public static uint WritedLen = 0;
        //包长度
        public static uint FrmSize = 1024;
        //包序号
        public static int FrmIndex = 0;
        //包总计
        public static uint FrmCount = 0;
        //bin文件已写入的数据长度
        public static uint BinWritedLen = 0;
        public static int DownloadFrmTimeoutCount = 0;
        public static bool IsStartTimeoutCount = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button btnComOp;
        private System.Windows.Forms.ComboBox cmbComList;
        private System.Windows.Forms.TextBox txtMsg;
        private System.Windows.Forms.Button btnClear;
        private System.Windows.Forms.Button btnOpenFile;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.Timer timer1;

        private struct TimerStruct
        {
            public int TimerCounter;
        }
        /// <summary>
        /// Filled from BufferData[0] up to BufferLength; the array is allocated in frmMain_Load, so
        /// it is null until the form loads.
        /// </summary>
        public static FactoryCommand.CmdBufTag UartCmdBuf;
        //串口事件线程与定时器共用UartCmdBuf，读写时加锁
        static object UartCmdBufLock = new object();

        byte[] timer_cmd;
        TimerStruct TimerCfg;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.label1 = new System.Windows.Forms.Label();
            this.btnComOp = new System.Windows.Forms.Button();
            this.cmbComList = new System.Windows.Forms.ComboBox();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.txtMsg = new System.Windows.Forms.TextBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.btnOpenFile = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.SuspendLayout();
            // 
            // serialPort1
            // 
            this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 19);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(59, 12);
            this.label1.TabIndex = 0;
            this.label1.Text = "通信串口:";
            // 
            // btnComOp
            // 
            this.btnComOp.Location = new System.Drawing.Point(229, 8);
            this.btnComOp.Name = "btnComOp";
            this.btnComOp.Size = new System.Drawing.Size(75, 23);
            this.btnComOp.TabIndex = 2;
            this.btnComOp.Text = "打开";
            this.btnComOp.UseVisualStyleBackColor = true;
            this.btnComOp.Click += new System.EventHandler(this.btnComOp_Click);
            // 
            // cmbComList
            // 
            this.cmbComList.FormattingEnabled = true;
            this.cmbComList.Location = new System.Drawing.Point(75, 12);
            this.cmbComList.Name = "cmbComList";
            this.cmbComList.Size = new System.Drawing.Size(121, 20);
            this.cmbComList.TabIndex = 3;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 500;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // txtMsg
            // 
            this.txtMsg.Location = new System.Drawing.Point(14, 168);
            this.txtMsg.Multiline = true;
            this.txtMsg.Name = "txtMsg";
            this.txtMsg.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtMsg.Size = new System.Drawing.Size(591, 93);
            this.txtMsg.TabIndex = 4;
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(530, 139);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(75, 23);
            this.btnClear.TabIndex = 5;
            this.btnClear.Text = "清空信息";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // btnOpenFile
            // 
            this.btnOpenFile.Location = new System.Drawing.Point(229, 61);
            this.btnOpenFile.Name = "btnOpenFile";
            this.btnOpenFile.Size = new System.Drawing.Size(104, 23);
            this.btnOpenFile.TabIndex = 6;
            this.btnOpenFile.Text = "打开下载文件";
            this.btnOpenFile.UseVisualStyleBackColor = true;
            this.btnOpenFile.Click += new System.EventHandler(this.btnOpenFile_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(617, 273);
            this.Controls.Add(this.btnOpenFile);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.txtMsg);
            this.Controls.Add(this.cmbComList);
            this.Controls.Add(this.btnComOp);
            this.Controls.Add(this.label1);
            this.Name = "frmMain";
            this.Text = "PartRouterAppDownloader";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        public frmMain()
        {
            InitializeComponent();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // Turns off the WinForms check that throws when a control is used from a thread other
            // than the one that created it.
            Control.CheckForIllegalCrossThreadCalls = false;
            cmbComList.DataSource = SerialPort.GetPortNames();
            UartCmdBuf.BufferLength = 0;
            // The size must match the overflow check in serialPort1_DataReceived.
            UartCmdBuf.BufferData = new byte[FactoryCommand.UART_CMD_BUFFER_LENGTH];
            // These keys must match the names looked up by UpdateClass.AddDebugMsg and
            // WriteUartCmd.
            PublictObjectList.Add("MsgArea", txtMsg);
            PublictObjectList.Add("SerialPort", serialPort1);
        }

        private void btnComOp_Click(object sender, EventArgs e)
        {
            if (BIN_BUFF == null || BIN_BUFF.Length == 0)
            {
                MessageBox.Show("请选择需要下载的文件后，再打开串口监视！");
                return;
            }
            // Ceiling division into FrmSize-byte frames: a 2500-byte file gives 2500 / 1024 = 2
            // with 452 left over, so FrmCount becomes 3.
            FrmCount = (uint)BIN_BUFF.Length / FrmSize;
            if (BIN_BUFF.Length % FrmSize != 0)
            {
                FrmCount++;
            }
            IsStartTimeoutCount = false;
            DownloadFrmTimeoutCount = 0;
            BinWritedLen = 0;
            if (btnComOp.Text == "打开")
            {
                if (!string.IsNullOrEmpty(cmbComList.Text))
                {
                    serialPort1.PortName = cmbComList.Text;
                }
                serialPort1.BaudRate = 115200;
                // A port that is busy, missing or misnamed stays closed and the text stays 打开.
                try
                {
                    serialPort1.Open();
                    btnComOp.Text = "关闭";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
            else
            {
                btnComOp.Text = "打开";
                serialPort1.Close();
                StopTimer1();
            }
            // Runs on both opening and closing, so each new session starts unsynced with WritedLen
            // at zero.
            IsSynced = false;
            WritedLen = 0;
        }

        /// <summary>
        /// Runs on the port's event thread, or from timer1_Tick with null event args, which are
        /// never read here.
        /// </summary>
        private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Only the bytes already waiting are copied; any that arrive later are picked up by
            // the next event or tick.
            int recvBytes = serialPort1.BytesToRead;
            int index = 0;


            lock (UartCmdBufLock)
            {
                /////清空命令缓冲区数据
                if (UartCmdBuf.BufferLength + recvBytes >= FactoryCommand.UART_CMD_BUFFER_LENGTH)
                {
                    // When the new bytes would reach the buffer capacity, everything already
                    // buffered is discarded and the new bytes are stored from index 0, so a
                    // partially received command is lost.
                    UartCmdBuf.BufferLength = 0;
                }
                /////保存接收到的数据
                for (index = 0; index < recvBytes; index++)
                {
                    UartCmdBuf.BufferData[UartCmdBuf.BufferLength + index] = Convert.ToByte(serialPort1.ReadByte());

                }
                UartCmdBuf.BufferLength += recvBytes;
            }
        }

        /// <summary>
        /// Sends frame frmIndex of BIN_BUFF as an E1/10 command and restarts the per-frame timeout
        /// count; an index past the last frame is only logged.
        /// </summary>
        public static void DownLoadFrm(uint frmIndex)
        {
            uint frmDataSize = FrmSize;
            byte[] packCmd;
            FrmIndex = (int)frmIndex;
            DownloadFrmTimeoutCount = 0;
            IsStartTimeoutCount = true;
            if (frmIndex > FrmCount - 1)
            {
                Debug.Print("Frm Overflow,{0} count:{1}", FrmIndex, FrmCount);
                return;
            }
            // The last frame can be shorter: for a 2500-byte file, frame 2 starts at 2048 and
            // carries 2500 - 2048 = 452 bytes.
            BinWritedLen = frmIndex * FrmSize;
            frmDataSize = (uint)BIN_BUFF.LongLength - BinWritedLen;
            if (frmDataSize > FrmSize)
            {
                frmDataSize = FrmSize;
            }
            // Payload layout: bytes 0-3 hold the total file length little-endian, bytes 4-5 the
            // frame index little-endian (only its low 16 bits), then the frame data from offset 6.
            packCmd = new byte[frmDataSize + 6];

            Command.Int32ToByteArray_LitMode(ref packCmd, BIN_BUFF.Length, 0);
            packCmd[4] = (byte)(frmIndex);
            packCmd[5] = (byte)((frmIndex)>>8);
            FactoryCommand.ByteArrayCopy(ref packCmd, BIN_BUFF, 6, (int)BinWritedLen, (int)frmDataSize);
            Debug.Print("发送包序号:{0} 大小:{1} 包总计:{2}\r\n", frmIndex, frmDataSize, FrmCount);

            WriteUartCmd(FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_10, CommandState.CMD_STATE_SEND, packCmd));
        }

        public static void WriteUartCmd(byte[] cmd)
        {
            // The port comes from the name registered in frmMain_Load; when it is closed the
            // command is dropped without notice.
            SerialPort port = (SerialPort)PublictObjectList.Get("SerialPort");

            if (port.IsOpen)
            {
                port.Write(cmd, 0, cmd.Length);
            }
        }

        public static void StartTimer1()
        {
            timer_start = true;
        }

        public static void StopTimer1()
        {
            timer_start = false;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            //Mono下串口不触发DataReceived事件，由定时器读取已收到的数据
            if (Type.GetType("Mono.Runtime") != null && serialPort1.IsOpen && serialPort1.BytesToRead > 0)
            {
                serialPort1_DataReceived(serialPort1, null);
            }
            //解析命令
            SortedList<int, FactoryCommand.CmdTag> cmdList = new SortedList<int, FactoryCommand.CmdTag>();
            // The lock is held until the commands are handled, so bytes that arrive meanwhile are
            // not cleared by Parse.
            lock (UartCmdBufLock)
            {
                // Fewer buffered bytes than the smallest command leave the buffer untouched for
                // the next tick.
                if (UartCmdBuf.BufferLength < FactoryCommand.UART_CMD_MIN_LENGTH)
                {
                    return;
                }
                FactoryCommand.ParseCmd(UartCmdBuf, ref cmdList);
                UpdateClass.AddDebugMsg("解析到命令数：" + cmdList.Count);
                // cmdList[i] looks up the SortedList by key i, not by position, so this reads the
                // commands stored under keys 0 to Count-1.
                for (int i = 0; i < cmdList.Count; i++)
                {

                    Debug.Print("CmdType:{0:X2} CmdCode:{1:X2} ParamLen:{2} State:{3}", cmdList[i].CmdType, cmdList[i].CmdCode, cmdList[i].ParamLen, cmdList[i].CmdState);
                    // Each command is handled in order on the UI thread, so replies such as the
                    // next data frame are written from here.
                    ParseCmdType.Parse(cmdList[i]);

                }
            }
            cmdList.Clear();
        }


        private void btnClear_Click(object sender, EventArgs e)
        {
            txtMsg.Clear();
        }
        /// <summary>
        /// Holds the whole download file; null until a file is chosen, which btnComOp_Click checks
        /// before opening the port.
        /// </summary>
        public static byte[] BIN_BUFF;
        private void btnOpenFile_Click(object sender, EventArgs e)
        {
            openFileDialog1.Filter = "BIN files (*.bin)|*.bin|所有文件 (*.*)|*.*";
            openFileDialog1.Multiselect = false;
            openFileDialog1.ShowDialog();
        }

        private void openFileDialog1_FileOk(object sender, CancelEventArgs e)
        {
            if (e.Cancel == false)
            {
                // FrmCount is also computed here, so a file chosen while the port is open is
                // counted by its own length.
                BIN_BUFF = File.ReadAllBytes(openFileDialog1.FileName);
                // Same rounding as in btnComOp_Click written as one expression: 2048 bytes give
                // (2048 + 1023) / 1024 = 2 frames, 2049 bytes give 3.
                FrmCount = ((uint)BIN_BUFF.Length + FrmSize - 1) / FrmSize;
            }
        }
    }
}
