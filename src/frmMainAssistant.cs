/*
 * Acts on parsed commands from the device by type and then by code. An E0/00 request marks the
 * device as synced, resets download progress and is answered with a success reply; an E1/30
 * request is answered with the file length; an E1/20 request asks for one frame, which DownLoadFrm
 * sends; an E1/10 reply reports whether that frame was written. UpdateClass appends text to the
 * message box, and DataConvert maps display strings to command bytes and back.
 */
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;

namespace PartRouterAppDownloader
{
    public class ParseCmdType
    {
        public static void Parse(FactoryCommand.CmdTag cmd)
        {

            // Clears the shared receive buffer before each command is handled; timer1_Tick calls
            // this while holding UartCmdBufLock.
            frmMain.UartCmdBuf.BufferLength = 0;
            // Types other than E0 and E1, including F0, are ignored.
            switch (cmd.CmdType)
            {
                case CommandType.CMD_TYPE_E0:
                    CmdCode_E0.ParseCmdCode(cmd);
                    break;
                case CommandType.CMD_TYPE_E1:
                    CmdCode_E1.ParseCmdCode(cmd);
                    break;
            }
        }
    }

    public static class CmdCode_E1
    {
        public static void ParseCmdCode(FactoryCommand.CmdTag cmd)
        {
            int pkgIndex;
            byte[] sendCmd;
            switch (cmd.CmdCode)
            {
                case CommandCode.CMD_TYPE_E1.CMD_CODE_10:
                    if (cmd.CmdState == CommandState.CMD_STATE_SUCCESS)
                    {
                        // Adds a whole FrmSize per acknowledged frame; DownLoadFrm recomputes
                        // BinWritedLen from the frame index before each send.
                        frmMain.BinWritedLen += frmMain.FrmSize;
                        Debug.Print("下载数据包成功:序号:{0} 数据长度:{1}\r\n", frmMain.FrmIndex, frmMain.BinWritedLen);
                        // Completion is judged by the index of the frame last sent: with FrmCount
                        // 3, a success for frame 2 ends the download.
                        if (frmMain.FrmIndex >= frmMain.FrmCount - 1)
                        {
                            Debug.Print("所有数据包下载完成!\r\n");
                            frmMain.IsStartTimeoutCount = false;
                            System.Windows.Forms.MessageBox.Show("升级完成!");
                        }
                    }
                    // An error stops the timeout count and is only reported; no frame is resent
                    // from here.
                    if (cmd.CmdState == CommandState.CMD_STATE_ERROR)
                    {
                        Debug.Print("下载发生错误!");
                        frmMain.IsStartTimeoutCount = false;
                        System.Windows.Forms.MessageBox.Show("下载数据包发生错误!");
                    }
                    break;
                case CommandCode.CMD_TYPE_E1.CMD_CODE_20:
                    pkgIndex = 0;
                    // The frame index needs two parameter bytes; a shorter request is ignored.
                    if (cmd.ParamLen < 2)
                    {
                        break;
                    }

                    pkgIndex = cmd.Param[1];
                    // Little-endian 16-bit index: Param[0] = 0x02 and Param[1] = 0x01 give 0x0102
                    // = 258.
                    pkgIndex = pkgIndex << 8 | cmd.Param[0];

                    // Out-of-range requests are only logged, so the device gets no reply for them.
                    if (pkgIndex >= frmMain.FrmCount)
                    {
                        Debug.Print("发送包序号越界:{0}\r\n", pkgIndex);
                    }
                    else frmMain.DownLoadFrm((uint)pkgIndex);

                    break;
                case CommandCode.CMD_TYPE_E1.CMD_CODE_30:
                    if (cmd.CmdState == CommandState.CMD_STATE_SEND)
                    {
                        sendCmd = new byte[4];
                        // Replies with the file length as four little-endian bytes; BIN_BUFF is
                        // loaded before the port can be opened, so it is set here.
                        Command.Int32ToByteArray_LitMode(ref sendCmd, (frmMain.BIN_BUFF.Length),0);
                        frmMain.WriteUartCmd(FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_30, CommandState.CMD_STATE_SUCCESS, sendCmd));
                    }
                    break;
                default:
                    break;
            }
        }
    }
    public static class CmdCode_E0
    {
        public static void ParseCmdCode(FactoryCommand.CmdTag cmd)
        {
            switch (cmd.CmdCode)
            {
                case CommandCode.CMD_TYPE_E0.CMD_CODE_00:
                    if (cmd.CmdState == CommandState.CMD_STATE_SEND)
                    {
                        UpdateClass.AddDebugMsg("设备同步成功!\r\n");
                        frmMain.IsSynced = true;
                        // Restarts progress from frame 0 so a new sync begins a fresh download.
                        frmMain.BinWritedLen = 0;
                        frmMain.FrmIndex = 0;
                        // The success reply carries an empty parameter array.
                        frmMain.WriteUartCmd(FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E0, CommandCode.CMD_TYPE_E0.CMD_CODE_00, CommandState.CMD_STATE_SUCCESS, new byte[0]));
                    }
                    break;
                default:
                    break;
            }
        }

    }

    public class UpdateClass
    { 
        public static void AddDebugMsg(string msg)
        {
            TextBox obj =(TextBox)PublictObjectList.Get("MsgArea");
            // Appends msg plus CRLF to the whole text, so a msg already ending in \r\n, as the
            // sync message does, leaves a blank line.
            obj.Text = obj.Text + msg + "\r\n";
        }
    }

    public class DataConvert
    {
        /// <summary>
        /// 将工作模式的字符串转换为命令
        /// </summary>
        public static byte DtuWorkModeToCmd(string workModeText)
        {
            switch (workModeText)
            {
                case "手工":
                    return 1;
                case "自动":
                    return 2;
                case "数据":
                    return 3;
            }
            // Any other text maps to 0.
            return 0;
        }

        /// <summary>
        /// 将工作状态命令转换为字符串
        /// </summary>
        public static string DtuWorkModeToStr(byte cmd)
        {
            switch (cmd)
            {
                case 1:
                    return "手工";        
                case 2:
                    return "自动";
                case 3:
                    return "数据";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// 将数据通道的字符串转换为命令
        /// </summary>
        public static byte DtuDataTranChannelToCmd(string txt)
        {
            switch (txt)
            {
                case "TCP":
                    return 1;
                case "HTTP":
                    return 2;
            }
            // Any text other than TCP or HTTP maps to 3, which DtuDataTranChannelToStr turns into
            // 未知.
            return 3;
        }

        /// <summary>
        /// 将数据传输通道的命令转换为可读字符串
        /// </summary>
        public static string DtuDataTranChannelToStr(byte cmd)
        {
            switch (cmd)
            {
                case 1:
                    return "TCP";
                case 2:
                    return "HTTP";
                default:
                    return "未知";
            }
        }

        /// <summary>
        /// 将DTU的UART控制的字符串转换为命令
        /// </summary>
        public static byte DtuUart2ToCmd(string txt)
        {
            switch (txt)
            {
                case "开启":
                    return 1;
                case "关闭":
                    return 2;
            }
            // Any other text maps to 0, which DtuUart2ToStr shows as 未知.
            return 0;
        }

        /// <summary>
        /// 将DTU的UART控制命令转换为可读字符串
        /// </summary>
        public static string DtuUart2ToStr(byte cmd)
        {
            switch (cmd)
            {
                case 1:
                    return "开启";
                case 2:
                    return "关闭";
                default:
                    return "未知";
            }
        }

    }
}
