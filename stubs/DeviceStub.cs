// Stand-in for the device on the far end of the serial line: it asks for the firmware the way
// the device does and writes what it receives to a file. Frames are built and parsed with the
// program's own FactoryCommand.
// Usage: mono DeviceStub.exe <port> <output file> [packet index to answer ERROR at]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace PartRouterAppDownloader
{
    static class DeviceStub
    {
        static SerialPort port;

        static int Main(string[] args)
        {
            int errorIndex = args.Length > 2 ? int.Parse(args[2]) : -1;
            port = new SerialPort(args[0], 115200);
            port.Open();

            Console.WriteLine("等待同步...");
            Ask(CommandType.CMD_TYPE_E0, CommandCode.CMD_TYPE_E0.CMD_CODE_00, new byte[0]);
            Console.WriteLine("设备同步成功");

            FactoryCommand.CmdTag reply = Ask(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_30, new byte[0]);
            int fileLen = Command.ByteArrayToInt32(reply.Param, 0);
            int frmCount = (fileLen + 1023) / 1024;
            Console.WriteLine("文件长度:{0} 包总计:{1}", fileLen, frmCount);

            byte[] file = new byte[fileLen];
            int received = 0;
            for (int index = 0; index < frmCount; index++)
            {
                byte[] param = { (byte)index, (byte)(index >> 8) };
                FactoryCommand.CmdTag packet = Ask(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_10, param,
                    CommandCode.CMD_TYPE_E1.CMD_CODE_20, index);
                int dataLen = packet.ParamLen - 6;
                if (Command.ByteArrayToInt32(packet.Param, 0) != fileLen || received + dataLen > fileLen)
                {
                    Console.WriteLine("数据包{0}长度错误", index);
                    return 1;
                }
                byte state = index == errorIndex ? CommandState.CMD_STATE_ERROR : CommandState.CMD_STATE_SUCCESS;
                byte[] answer = FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_10, state, new byte[0]);
                port.Write(answer, 0, answer.Length);
                if (index == errorIndex)
                {
                    Console.WriteLine("数据包{0}回复错误，停止下载", index);
                    return 1;
                }
                FactoryCommand.ByteArrayCopy(ref file, packet.Param, received, 6, dataLen);
                received += dataLen;
                Console.WriteLine("收到数据包:{0} 大小:{1}", index, dataLen);
            }
            if (received != fileLen)
            {
                Console.WriteLine("文件不完整:{0}/{1}", received, fileLen);
                return 1;
            }
            File.WriteAllBytes(args[1], file);
            Console.WriteLine("已写入 {0}", args[1]);
            port.Close();
            return 0;
        }

        /// <summary>
        /// Sends the request with state SEND every second until the answer comes: the same code
        /// with SUCCESS, or for a packet request (askCode 20) an E1/10 SEND carrying that index.
        /// Other frames are skipped.
        /// </summary>
        static FactoryCommand.CmdTag Ask(byte type, byte code, byte[] param, byte askCode = 0, int index = 0)
        {
            bool packet = askCode != 0;
            byte[] request = FactoryCommand.BuildCmd(type, packet ? askCode : code, CommandState.CMD_STATE_SEND, param);
            while (true)
            {
                port.Write(request, 0, request.Length);
                DateTime deadline = DateTime.Now.AddSeconds(1);
                while (DateTime.Now < deadline)
                {
                    foreach (FactoryCommand.CmdTag cmd in Receive())
                    {
                        bool match = cmd.CmdType == type && cmd.CmdCode == code && (packet
                            ? cmd.CmdState == CommandState.CMD_STATE_SEND && cmd.ParamLen >= 6 && (cmd.Param[4] | cmd.Param[5] << 8) == index
                            : cmd.CmdState == CommandState.CMD_STATE_SUCCESS);
                        if (match)
                        {
                            return cmd;
                        }
                        Console.WriteLine("跳过命令 {0:X2}/{1:X2} 状态:{2}", cmd.CmdType, cmd.CmdCode, cmd.CmdState);
                    }
                }
            }
        }

        /// <summary>
        /// Reads until the line has been quiet for 50 ms, then parses what came.
        /// </summary>
        static IList<FactoryCommand.CmdTag> Receive()
        {
            List<byte> bytes = new List<byte>();
            Thread.Sleep(50);
            while (port.BytesToRead > 0)
            {
                byte[] chunk = new byte[port.BytesToRead];
                bytes.AddRange(new ArraySegment<byte>(chunk, 0, port.Read(chunk, 0, chunk.Length)));
                Thread.Sleep(50);
            }
            FactoryCommand.CmdBufTag buf = new FactoryCommand.CmdBufTag();
            buf.BufferLength = bytes.Count;
            buf.BufferData = bytes.ToArray();
            SortedList<int, FactoryCommand.CmdTag> cmdList = new SortedList<int, FactoryCommand.CmdTag>();
            FactoryCommand.ParseCmd(buf, ref cmdList);
            return cmdList.Values;
        }
    }
}
