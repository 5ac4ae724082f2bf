/*
 * These tests run the program's main window on its own UI thread and drive it through one shared
 * RunningProgram fixture. socat links two pseudo-terminals: the program opens one end by typing
 * its path into the port box, and the tests' SerialPort on the other end plays the device. All
 * reads and writes of controls go through Invoke or BeginInvoke on that UI thread. Frames are
 * built with FactoryCommand.BuildCmd and read back through HelperTests.Parse. Because the window
 * and port persist between tests, each test that opens the port clicks btnComOp again at its end
 * to close it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PartRouterAppDownloader.Tests
{
    /// <summary>
    /// The program's window run as Program.Main runs it, on a thread of its own, with its port on
    /// one end of a socat pseudo-terminal pair; the tests play the device on the other end.
    /// </summary>
    public class RunningProgram : IDisposable
    {
        /// <summary>
        /// Assigned inside the UI thread's lambda; tests may read it only after the constructor's
        /// wait on loaded has returned.
        /// </summary>
        public frmMain Form;
        public readonly SerialPort Device;
        public readonly string ToolPort;
        readonly Process socat;

        public RunningProgram()
        {
            // A fresh directory named by a GUID keeps the two pty links from clashing with those
            // of any other run.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            ToolPort = Path.Combine(dir, "tool");
            // raw,echo=0 passes bytes through unchanged and does not echo them back, so every byte
            // written at one link comes out only at the other.
            socat = Process.Start("socat", string.Format("pty,raw,echo=0,link={0}/device pty,raw,echo=0,link={1}", dir, ToolPort));
            // socat creates the links asynchronously, so this polls until the link exists before
            // anything tries to open it.
            while (!File.Exists(ToolPort))
            {
                Thread.Sleep(100);
            }
            // 115200 is the same baud rate the tests later expect on the program's own port.
            Device = new SerialPort(Path.Combine(dir, "device"), 115200);
            Device.Open();
            // Form.Load sets this event, so the constructor returns only once the window exists
            // and Invoke can reach its thread.
            ManualResetEvent loaded = new ManualResetEvent(false);
            Thread ui = new Thread(() =>
            {
                Form = new frmMain();
                Form.Load += (s, e) => loaded.Set();
                Application.Run(Form);
            });
            // Windows Forms needs its UI thread in a single-threaded apartment, and the thread
            // must be set to STA before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // A window that can't open (no display, say) fails the tests instead of hanging them.
            Assert.True(loaded.WaitOne(30000), "the window did not open");
        }

        public T Ui<T>(Func<T> f)
        {
            // Invoke runs f on the UI thread and blocks until it returns; its object result is
            // then cast back to T.
            return (T)Form.Invoke(f);
        }

        public string Text(string name)
        {
            // Controls[name] looks the control up by its Name among the form's direct children.
            return Ui(() => Form.Controls[name].Text);
        }

        /// <summary>
        /// Clicks as a user does; a message box that the click shows is left open for Message.
        /// </summary>
        public void Click(string name)
        {
            // BeginInvoke is used instead of Invoke because a click that opens a modal box would
            // block Invoke until the box closed, and Message could then never close it.
            Form.BeginInvoke((MethodInvoker)(() => ((Button)Form.Controls[name]).PerformClick()));
            // This fixed pause gives the queued click time to run before the test reads any state.
            Thread.Sleep(300);
        }

        /// <summary>
        /// Chooses the file, types the port in the box and clicks 打开.
        /// </summary>
        public void Open(byte[] file)
        {
            // The text 关闭 means an earlier test left the port open; closing it first makes the
            // click below an open rather than a close.
            if (Text("btnComOp") == "关闭")
            {
                Click("btnComOp");
            }
            // Setting the static buffer directly skips the file dialog; passing null represents
            // the case where no file was chosen.
            frmMain.BIN_BUFF = file;
            Ui(() => Form.Controls["cmbComList"].Text = ToolPort);
            Click("btnComOp");
            // Drops any bytes already waiting at the device end, so Receive sees only what follows
            // the test's own frames.
            Device.DiscardInBuffer();
        }

        /// <summary>
        /// Waits for the message box that is shown, closes it and returns its text (Mono's message
        /// box form keeps it in msgbox_text).
        /// </summary>
        public string Message()
        {
            // Polls up to 50 times at 100 ms, about five seconds, and returns null if no box
            // appears.
            for (int i = 0; i < 50; i++)
            {
                string text = Ui(() =>
                {
                    // Any open form other than the main window is taken to be the message box.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form);
                    if (box == null)
                    {
                        return null;
                    }
                    box.Close();
                    // Only Mono's message box form has this private field; where GetField finds
                    // nothing it returns null and GetValue throws.
                    return (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                });
                if (text != null)
                {
                    return text;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        public void Send(byte type, byte code, byte state, params byte[] param)
        {
            // Encoding with the same FactoryCommand that the program parses with means the tests
            // depend on both sides agreeing on the frame format.
            byte[] frame = FactoryCommand.BuildCmd(type, code, state, param);
            Device.Write(frame, 0, frame.Length);
        }

        /// <summary>
        /// Returns the frames the program sent within three timer ticks.
        /// </summary>
        public IList<FactoryCommand.CmdTag> Receive()
        {
            Thread.Sleep(1500);
            byte[] data = new byte[Device.BytesToRead];
            // Read may return fewer bytes than BytesToRead reported, so only the first read bytes
            // are parsed; when nothing arrived the list is empty.
            int read = data.Length > 0 ? Device.Read(data, 0, data.Length) : 0;
            return HelperTests.Parse(data.Take(read).ToArray());
        }

        public void Dispose()
        {
            // Closing the form on its own thread ends Application.Run, which lets the UI thread
            // exit before the pty pair is torn down.
            Form.Invoke((MethodInvoker)Form.Close);
            Device.Close();
            socat.Kill();
        }
    }

    /// <summary>
    /// With IClassFixture one RunningProgram, and so one window, is shared by every test in this
    /// class.
    /// </summary>
    public class FormTests : IClassFixture<RunningProgram>
    {
        readonly RunningProgram program;

        public FormTests(RunningProgram program)
        {
            this.program = program;
        }

        static byte[] File2500()
        {
            // Gives 2500 bytes of varying data, i*7 truncated to a byte. At 1024 bytes per packet
            // that is three packets, the last holding 452 bytes, and 2500 = 0x09C4.
            return Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
        }

        [Fact]
        public void StartListsTheSerialPortsInTheBox()
        {
            // The box should list exactly the names SerialPort.GetPortNames returns, in the same
            // order.
            Assert.Equal(SerialPort.GetPortNames(), program.Ui(() => ((ComboBox)program.Form.Controls["cmbComList"]).Items.Cast<string>().ToArray()));
        }

        [Fact]
        public void FileOkReadsTheFileAndCancelKeepsTheBuffer()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            // OnFileOk is invoked through reflection on the private dialog, skipping the modal
            // window: a CancelEventArgs of false should load the file and one of true should leave
            // the buffer alone.
            OpenFileDialog dialog = (OpenFileDialog)typeof(frmMain).GetField("openFileDialog1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(program.Form);
            MethodInfo fileOk = typeof(FileDialog).GetMethod("OnFileOk", BindingFlags.NonPublic | BindingFlags.Instance);
            program.Ui(() => { dialog.FileName = path; return fileOk.Invoke(dialog, new object[] { new CancelEventArgs(false) }); });
            Assert.Equal(new byte[] { 1, 2, 3 }, frmMain.BIN_BUFF);
            // The file's content is changed so that an unchanged buffer after the cancelled call
            // shows the file was not read again.
            File.WriteAllBytes(path, new byte[] { 4 });
            program.Ui(() => fileOk.Invoke(dialog, new object[] { new CancelEventArgs(true) }));
            Assert.Equal(new byte[] { 1, 2, 3 }, frmMain.BIN_BUFF);
        }

        [Fact]
        public void OpenNeedsAFileThenOpensAndClosesThePortInTheBox()
        {
            SerialPort port = (SerialPort)PublictObjectList.Get("SerialPort");
            // Without a file, clicking 打开 should only warn and leave the port closed.
            program.Open(null);
            Assert.Equal("请选择需要下载的文件后，再打开串口监视！", program.Message());
            Assert.False(port.IsOpen);
            Assert.Equal("打开", program.Text("btnComOp"));

            frmMain.BIN_BUFF = File2500();
            // A path with no pty behind it makes the open fail; the error text is not fixed, so
            // only its presence is checked.
            program.Ui(() => program.Form.Controls["cmbComList"].Text = program.ToolPort + "-missing");
            program.Click("btnComOp");
            Assert.NotNull(program.Message());
            Assert.False(port.IsOpen);
            Assert.Equal("打开", program.Text("btnComOp"));

            program.Open(File2500());
            Assert.True(port.IsOpen);
            Assert.Equal(program.ToolPort, port.PortName);
            Assert.Equal(115200, port.BaudRate);
            // Packet 2 starts at byte 2048 in the download test, so packets hold 1024 bytes and
            // 2500 bytes round up to 3.
            Assert.Equal(3u, frmMain.FrmCount);
            Assert.Equal("关闭", program.Text("btnComOp"));

            program.Click("btnComOp");
            Assert.False(port.IsOpen);
            Assert.Equal("打开", program.Text("btnComOp"));
        }

        [Fact]
        public void DownloadAnswersSyncLengthAndPacketRequests()
        {
            byte[] file = File2500();
            program.Open(file);
            // A sync request E0/00 with state SEND should get back one frame with the same type
            // and code, state 0x01 and no parameters.
            program.Send(CommandType.CMD_TYPE_E0, CommandCode.CMD_TYPE_E0.CMD_CODE_00, CommandState.CMD_STATE_SEND);
            FactoryCommand.CmdTag reply = program.Receive().Single();
            Assert.Equal(new object[] { (byte)0xE0, (byte)0x00, (byte)0x01, 0 }, new object[] { reply.CmdType, reply.CmdCode, reply.CmdState, reply.ParamLen });
            Assert.Contains("设备同步成功!", program.Text("txtMsg"));

            program.Send(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_30, CommandState.CMD_STATE_SEND);
            reply = program.Receive().Single();
            Assert.Equal(new object[] { (byte)0xE1, (byte)0x30, (byte)0x01 }, new object[] { reply.CmdType, reply.CmdCode, reply.CmdState });
            // The reported length is 2500 as four little-endian bytes: 0xC4, 0x09, 0, 0.
            Assert.Equal(new byte[] { 0xC4, 0x09, 0, 0 }, reply.Param);

            // The packet index goes as two bytes, low byte first; index 2 is the last packet of
            // this file.
            program.Send(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_20, CommandState.CMD_STATE_SEND, 2, 0);
            reply = program.Receive().Single();
            Assert.Equal(new object[] { (byte)0xE1, (byte)0x10, (byte)0x02 }, new object[] { reply.CmdType, reply.CmdCode, reply.CmdState });
            // The reply carries the 4-byte file length, the 2-byte index and then the data, here
            // bytes 2048 to 2499.
            Assert.Equal(new byte[] { 0xC4, 0x09, 0, 0, 2, 0 }.Concat(file.Skip(2048)), reply.Param);

            program.Send(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_20, CommandState.CMD_STATE_SEND, 3, 0);
            // Index 3 is past the last packet (0 to 2), so no reply is expected.
            Assert.Empty(program.Receive());

            // A SUCCESS answer to E1/10 after the last packet should end the download with a
            // completion message.
            program.Send(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_10, CommandState.CMD_STATE_SUCCESS);
            Assert.Equal("升级完成!", program.Message());
            program.Click("btnComOp");
        }

        [Fact]
        public void PacketErrorStopsTheDownload()
        {
            program.Open(File2500());
            program.Send(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_20, CommandState.CMD_STATE_SEND, 0, 0);
            // A packet request should get one reply and should also turn on the timeout count.
            Assert.Single(program.Receive());
            Assert.True(frmMain.IsStartTimeoutCount);
            // An ERROR answer to a packet should report the failure, clear the timeout flag and
            // stop any further frames.
            program.Send(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_10, CommandState.CMD_STATE_ERROR);
            Assert.Equal("下载数据包发生错误!", program.Message());
            Assert.False(frmMain.IsStartTimeoutCount);
            Assert.Empty(program.Receive());
            program.Click("btnComOp");
        }

        [Fact]
        public void TickLogsTheCommandCountAndClearEmptiesTheLog()
        {
            program.Open(File2500());
            program.Send(CommandType.CMD_TYPE_F0, 0, CommandState.CMD_STATE_SEND);
            // Both frames are written back to back, so they arrive together and one tick parses
            // two commands.
            program.Send(CommandType.CMD_TYPE_F0, 0, CommandState.CMD_STATE_SEND);
            program.Receive();
            Assert.Contains("解析到命令数：2\r\n", program.Text("txtMsg"));
            program.Click("btnClear");
            Assert.Equal("", program.Text("txtMsg"));
            program.Click("btnComOp");
        }
    }
}
