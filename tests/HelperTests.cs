/*
 * Unit tests for the static helpers: the Command byte conversions, DataConvert's mappings between
 * names and codes, FactoryCommand's checksums and array checks, and building and parsing frames.
 * Parse is also used by FormTests to turn bytes read from the port into commands.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace PartRouterAppDownloader.Tests
{
    public class HelperTests
    {
        [Fact]
        public void HelperCallsGiveWhatTheirNamesSay()
        {
            // These values imply the layout: the first byte holds the fraction in its low 7 bits
            // and the sign in 0x80, and the next two bytes hold the whole part little-endian, so
            // 0x012C = 300 with 34 gives 300.34.
            Assert.Equal(300.34f, Command.ParseCmdDataToFloat(new byte[] { 34, 0x2C, 0x01, 0 }, 0));
            Assert.Equal(-300.34f, Command.ParseCmdDataToFloat(new byte[] { 0x80 | 34, 0x2C, 0x01, 0 }, 0));
            byte[] bytes = new byte[7];
            // Writing at offset 1 rather than 0 checks that both readers honour the offset and
            // that the byte order round-trips.
            Command.Int32ToByteArray_LitMode(ref bytes, 0x12345678, 1);
            Assert.Equal(0x12345678, Command.ByteArrayToInt32(bytes, 1));
            Assert.Equal(0x12345678, Command.ParseCmdDataToInt(bytes, 1));
            DateTime time = new DateTime(2026, 12, 13, 15, 4, 5);
            Command.DateTimeToByteArray_LitMode(ref bytes, time, 1);
            Assert.Equal(time, Command.ParseCmdDataToDateTime(bytes, 1));

            // The defaults for unknown input differ: 0 for work mode and Uart2 but 3 for the
            // channel, while unknown codes all map to 未知.
            Assert.Equal(2, DataConvert.DtuWorkModeToCmd("自动"));
            Assert.Equal(0, DataConvert.DtuWorkModeToCmd("?"));
            Assert.Equal("数据", DataConvert.DtuWorkModeToStr(3));
            Assert.Equal("未知", DataConvert.DtuWorkModeToStr(9));
            Assert.Equal(2, DataConvert.DtuDataTranChannelToCmd("HTTP"));
            Assert.Equal(3, DataConvert.DtuDataTranChannelToCmd("?"));
            Assert.Equal("TCP", DataConvert.DtuDataTranChannelToStr(1));
            Assert.Equal("未知", DataConvert.DtuDataTranChannelToStr(3));
            Assert.Equal(2, DataConvert.DtuUart2ToCmd("关闭"));
            Assert.Equal(0, DataConvert.DtuUart2ToCmd("?"));
            Assert.Equal("开启", DataConvert.DtuUart2ToStr(1));
            Assert.Equal("未知", DataConvert.DtuUart2ToStr(0));

            // The XOR of 1, 2 and 4 is 7.
            Assert.Equal(7, FactoryCommand.CrcXor(new byte[] { 1, 2, 4 }, 3));
            // This fits a byte sum kept to its low 8 bits: 0xFF + 2 = 0x101, leaving 1.
            Assert.Equal(1, FactoryCommand.CheckSumForSyradexNetProtocol(new byte[] { 0xFF, 2 }, 2));
            // The clone lets the test show that the call that throws leaves the 7-byte array
            // exactly as it was.
            byte[] before = (byte[])bytes.Clone();
            Assert.Throws<Exception>(() => FactoryCommand.ByteArraySet(ref bytes, 9, 5, 3));
            Assert.Equal(before, bytes);

            byte[] frame = FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_10, "ab", 0x00012345, new byte[] { 9, 8 });
            Assert.Equal(17, frame.Length);
            // Expected layout: head 0x55, length 17 as two little-endian bytes, type, code, 0x02,
            // the string's length and characters, 0x00012345 little-endian, then the parameters;
            // the last two bytes are not checked.
            Assert.Equal(new byte[] { 0x55, 17, 0, 0xE1, 0x10, 0x02, 2, (byte)'a', (byte)'b', 0x45, 0x23, 0x01, 0x00, 9, 8 }, frame.Take(15));
        }

        internal static IList<FactoryCommand.CmdTag> Parse(params byte[][] parts)
        {
            FactoryCommand.CmdBufTag buf = new FactoryCommand.CmdBufTag();
            // Joining the parts into one buffer mimics several frames, and stray bytes, arriving
            // in a single read.
            buf.BufferData = parts.SelectMany(p => p).ToArray();
            buf.BufferLength = buf.BufferData.Length;
            SortedList<int, FactoryCommand.CmdTag> cmdList = new SortedList<int, FactoryCommand.CmdTag>();
            FactoryCommand.ParseCmd(buf, ref cmdList);
            // The values come out in key order, which the tests below expect to be arrival order.
            return cmdList.Values;
        }

        [Fact]
        public void ParseCmdSkipsBytesBeforeTheHeadAndKeepsArrivalOrder()
        {
            // The two bytes before the first 0x55 head must be skipped without hiding either
            // frame.
            IList<FactoryCommand.CmdTag> cmds = Parse(new byte[] { 1, 2 },
                FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_20, CommandState.CMD_STATE_SEND, new byte[] { 2, 0 }),
                FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E0, CommandCode.CMD_TYPE_E0.CMD_CODE_00, CommandState.CMD_STATE_SUCCESS, new byte[0]));
            Assert.Equal(2, cmds.Count);
            Assert.Equal(new object[] { (byte)0xE1, (byte)0x20, (byte)0x02 }, new object[] { cmds[0].CmdType, cmds[0].CmdCode, cmds[0].CmdState });
            Assert.Equal(new byte[] { 2, 0 }, cmds[0].Param);
            Assert.Equal(new object[] { (byte)0xE0, (byte)0x00, (byte)0x01 }, new object[] { cmds[1].CmdType, cmds[1].CmdCode, cmds[1].CmdState });
            Assert.Empty(cmds[1].Param);
        }

        [Fact]
        public void ParseCmdGivesNothingForABrokenFrame()
        {
            byte[] frame = FactoryCommand.BuildCmd(CommandType.CMD_TYPE_E1, CommandCode.CMD_TYPE_E1.CMD_CODE_30, CommandState.CMD_STATE_SUCCESS, new byte[] { 1, 2, 3, 4 });
            Assert.Single(Parse(frame));
            byte[] badCrc = (byte[])frame.Clone();
            // This frame is 12 bytes (6 header bytes, 4 parameters and 2 trailing), so byte 11 is
            // its last; flipping one bit there should make the check fail.
            badCrc[11] ^= 1;
            byte[] tooShort = (byte[])frame.Clone();
            // A length field of 7 or 13, not the true 12, should make the parser drop the frame
            // whether the claimed length is too short or runs past the buffer.
            tooShort[1] = 7;
            byte[] tooLong = (byte[])frame.Clone();
            tooLong[1] = 13;
            Assert.Empty(Parse(badCrc));
            Assert.Empty(Parse(tooShort));
            Assert.Empty(Parse(tooLong));
        }
    }
}
