/*
 * Builds and parses the framed byte commands used by this program, plus a few byte-array and
 * checksum helpers. A frame is head byte 0x55, a two-byte total length (low byte first), type,
 * code and status bytes, the parameter bytes, then a two-byte CRC16 (high byte first) over
 * everything before it. BuildCmd assembles such a frame; the file-transfer overload first packs
 * name, offset and data into the parameter block. ParseCmd scans a receive buffer for the head
 * byte, cuts out one frame by its length field, checks its CRC, appends it to a sorted list and
 * recurses on the bytes after it.
 */
using System;

namespace PartRouterAppDownloader
{
    public class FactoryCommand
    {
        /// <summary>
        /// First byte of every frame BuildCmd produces, and the byte ParseCmd scans for to find a
        /// frame start.
        /// </summary>
        public const byte CMD_HEAD = 0x55;

        public const int UART_CMD_BUFFER_LENGTH = 2048;
        public const int UART_CMD_MAX_LENGTH = 1024;
        /// <summary>
        /// Six header bytes plus two CRC bytes, the size of a frame with an empty parameter block,
        /// matching the param.Length + 8 in BuildCmd.
        /// </summary>
        public const int UART_CMD_MIN_LENGTH = 8;

        public const int PIC_BUFFER_LENGTH = 16778240;
        public const int PIC_FRAME_SIZE = 512;

        public const int MAX_PIC_FRM_RETRY = 3;

        public const int DTU_CFG_MODE_TIMEOUT_COUNTER = 30;

        public static void ByteArrayClear(ref byte[] destByte)
        {
            for (int i = 0; i < destByte.Length; i++)
            {
                destByte[i] = 0;
            }
        }

        /// <summary>
        /// Fills length bytes from startIndex with one value after checking they fit, e.g.
        /// startIndex 2 and length 4 need an array of at least 6 bytes or it throws.
        /// </summary>
        public static void ByteArraySet(ref byte[] destByte, byte srcByte, int startIndex, int length)
        {
            if (destByte.Length < length + startIndex)
            {
                throw (new Exception("超出源数据长度!"));
            }

            for (int i = 0; i < length; i++)
            {
                destByte[i + startIndex] = srcByte;
            }
        }

        /// <summary>
        /// Copies length bytes starting at srcByte[startIndex] into destByte from index 0. It
        /// throws when fewer than length source bytes remain, e.g. a 10-byte source, startIndex 6
        /// and length 5 leave 4 bytes and throw.
        /// </summary>
        public static void ByteArrayCopy(ref byte[] destByte, byte[] srcByte, int startIndex, int length)
        {
            int startOfBordLength;
            int j = 0;

            startOfBordLength = srcByte.Length - startIndex;
            //判断复制的长度是否超出范围
            if (startOfBordLength < length)
            {
                throw (new Exception("超出源数据长度!"));
            }

            while (j < length)
            {
                destByte[j] = srcByte[startIndex + j];
                j = j + 1;
            }
        }

        //destStartIndex:目标数组起始地址
        //srcStartIndex:源数组起始地址
        public static void ByteArrayCopy(ref byte[] destByte, byte[] srcByte, int destStartIndex, int srcStartIndex, int length)
        {
            int startOfBordLength;
            int j = 0;

            // Same source-range check as the overload above, but writing starts at destStartIndex
            // instead of 0.
            startOfBordLength = srcByte.Length - srcStartIndex;
            //判断复制的长度是否超出范围
            if (startOfBordLength < length)
            {
                throw (new Exception("ByteArrayCopy 超出源数据长度!"));
            }

            while (j < length)
            {
                destByte[j + destStartIndex] = srcByte[srcStartIndex + j];
                j = j + 1;
            }
        }

        /// <summary>
        /// Writes the first length bytes of srcByte into destByte at startIndex, throwing if
        /// destByte lacks room from startIndex or srcByte has fewer than length bytes.
        /// </summary>
        public static void ByteArrayUnion(ref byte[] destByte, byte[] srcByte, int startIndex, int length)
        {
            int startOfBordLength;
            int i = 0;

            startOfBordLength = destByte.Length - startIndex;
            //判断组合的长度是否超出范围
            if ((startOfBordLength < length) || ((srcByte.Length - length) < 0))
            {
                throw (new Exception("超出源数据区间!"));
            }

            while (i < length)
            {
                destByte[startIndex + i] = srcByte[i];
                i = i + 1;
            }
        }

        /// <summary>
        /// Lookup table for CRC16, indexed by the running CRC's high byte XORed with the next data
        /// byte, so all 256 entries can be reached.
        /// </summary>
        private static ushort[] crc_ta = { 0, 49600, 33217, 16385, 451, 49155, 32770, 16834, 
                    454, 49158, 32775, 16839,   5, 49605, 33220, 16388, 
                    460, 49164, 32781, 16845,  15, 49615, 33230, 16398, 
                    10, 49610, 33227, 16395, 457, 49161, 32776, 16840, 
                    472, 49176, 32793, 16857,  27, 49627, 33242, 16410, 
                    30, 49630, 33247, 16415, 477, 49181, 32796, 16860, 
                    20, 49620, 33237, 16405, 471, 49175, 32790, 16854, 
                    466, 49170, 32787, 16851,  17, 49617, 33232, 16400, 
                    496, 49200, 32817, 16881,  51, 49651, 33266, 16434, 
                    54, 49654, 33271, 16439, 501, 49205, 32820, 16884, 
                    60, 49660, 33277, 16445, 511, 49215, 32830, 16894, 
                    506, 49210, 32827, 16891,  57, 49657, 33272, 16440, 
                    40, 49640, 33257, 16425, 491, 49195, 32810, 16874, 
                    494, 49198, 32815, 16879,  45, 49645, 33260, 16428, 
                    484, 49188, 32805, 16869,  39, 49639, 33254, 16422, 
                    34, 49634, 33251, 16419, 481, 49185, 32800, 16864, 
                    416, 49248, 32865, 16801,  99, 49571, 33186, 16482, 
                    102, 49574, 33191, 16487, 421, 49253, 32868, 16804, 
                    108, 49580, 33197, 16493, 431, 49263, 32878, 16814, 
                    426, 49258, 32875, 16811, 105, 49577, 33192, 16488, 
                    120, 49592, 33209, 16505, 443, 49275, 32890, 16826, 
                    446, 49278, 32895, 16831, 125, 49597, 33212, 16508, 
                    436, 49268, 32885, 16821, 119, 49591, 33206, 16502, 
                    114, 49586, 33203, 16499, 433, 49265, 32880, 16816, 
                    80, 49552, 33169, 16465, 403, 49235, 32850, 16786, 
                    406, 49238, 32855, 16791,  85, 49557, 33172, 16468, 
                    412, 49244, 32861, 16797,  95, 49567, 33182, 16478, 
                    90, 49562, 33179, 16475, 409, 49241, 32856, 16792, 
                    392, 49224, 32841, 16777,  75, 49547, 33162, 16458, 
                    78, 49550, 33167, 16463, 397, 49229, 32844, 16780, 
                    68, 49540, 33157, 16453, 391, 49223, 32838, 16774, 
                    386, 49218, 32835, 16771,  65, 49537, 33152, 16448};

        /// <summary>
        /// Table-driven CRC starting at 0xFFFF: for each of the first lenth bytes it takes the high
        /// byte, shifts the CRC left 8 (the ushort keeps only the low 16 bits) and XORs in the
        /// table entry. A length of 0 returns 0xFFFF unchanged.
        /// </summary>
        private static ushort CRC16(byte[] cmd, int lenth)
        {
            int index = 0;
            ushort crc = 0xffff;

            while (lenth-- != 0)
            {
                byte tmp = (byte)(crc / 256);
                crc <<= 8;
                crc ^= crc_ta[tmp ^ cmd[index]];
                index++;
            }
            return (crc);

        }

        /// <summary>
        /// XOR of the first DataLength bytes, e.g. {0x12, 0x34} gives 0x26; a length of 0 returns 0
        /// without reading Data.
        /// </summary>
        public static byte CrcXor(byte[] Data, int DataLength)
        {
            byte xorValue = 0;
            int i = 1;

            if (DataLength == 0) return (xorValue);

            xorValue = Data[0];
            for (i = 1; i < DataLength; i++)
            {
                xorValue = (byte)(xorValue ^ Data[i]);
            }

            return (xorValue);

        }

        /// <summary>
        /// Byte sum of the first SumLength bytes, wrapping modulo 256, e.g. 0xF0 + 0x20 gives 0x10.
        /// </summary>
        public static byte CheckSumForSyradexNetProtocol(byte[] CmdData, int SumLength)
        {
            byte sum = 0;

            if (SumLength > CmdData.Length)
            {
                throw (new System.Exception("计算长度超出了输入长度!"));
            }

            for (int i = 0; i < SumLength; i++)
            {
                sum += CmdData[i];
            }

            return (sum);
        }

        /// <summary>
        /// Frame size is param plus 8 header and CRC bytes, e.g. 3 parameter bytes give an 11-byte
        /// frame with length bytes 0x0B, 0x00. The total length must fit 16 bits, since only two
        /// length bytes are written.
        /// </summary>
        public static byte[] BuildCmd(byte cmdType, byte cmd, byte cmdStatus, byte[] param)
        {
            byte[] CmdMsg = new byte[param.Length + 8];
            int CRC = 0;
            //cmd len
            byte cmdLenL = 0;
            byte cmdLenH = 0;
            cmdLenL = (byte)(CmdMsg.Length & 0x00FF);
            cmdLenH = (byte)((CmdMsg.Length >> 8) & 0x00FF);

            CmdMsg[0] = CMD_HEAD;
            CmdMsg[1] = cmdLenL;
            CmdMsg[2] = cmdLenH;
            CmdMsg[3] = cmdType;
            CmdMsg[4] = cmd;
            CmdMsg[5] = cmdStatus;

            for (int i = 0; i < param.Length; i++)
            {
                CmdMsg[i + 6] = param[i];
            }

            // The CRC covers bytes 0 through Length-3, so it is computed after head, length, type,
            // code, status and params are all in place; ParseCmd reads it back high byte first
            // from the same two positions.
            CRC = CRC16(CmdMsg, CmdMsg.Length - 2);
            CmdMsg[CmdMsg.Length - 2] = (byte)((CRC >> 8) & 0x00FF);
            CmdMsg[CmdMsg.Length - 1] = (byte)(CRC & 0x00FF);

            return (CmdMsg);

        }

        /*
        * param layout: nameLen(1), fileName, fileSeek(4, low byte first), fileData
        * The param is packed into a command with status 0x02.
        * param:
        *     @cmdType, command type(request or response)
        *     @fileName: the name of file
        *     @fileSeek: file offset from file header
        *     @data: file data with 'fileSeek' offset of file data
        */
        public static byte[] BuildCmd(byte cmdType, byte cmd, string fileName, int fileSeek, byte[] data)
        {

            int cnt = 0;
            byte[] nameHexArray = FormatHelper.ASCIIToHex(fileName);
            byte[] CmdMsg = new byte[nameHexArray.Length + data.Length + 5];

            CmdMsg[0] = (byte)(nameHexArray.Length);
            while (cnt < nameHexArray.Length)
            {
                CmdMsg[cnt + 1] = nameHexArray[cnt];
                cnt++;
            }

            // The offset is stored low byte first, e.g. fileSeek 0x01020304 becomes 04 03 02 01 in
            // the four bytes after the name.
            CmdMsg[nameHexArray.Length + 1] = (byte)(fileSeek & 0x00FF);
            CmdMsg[nameHexArray.Length + 2] = (byte)((fileSeek & 0xFF00) >> 8);
            CmdMsg[nameHexArray.Length + 3] = (byte)((fileSeek & 0x00FF0000) >> 16);
            CmdMsg[nameHexArray.Length + 4] = (byte)((fileSeek & 0xFF000000) >> 24);

            // The data goes right after the 1 length byte, the name and the 4 offset bytes, which
            // is why the array was sized name + data + 5.
            ByteArrayUnion(ref CmdMsg, data, (nameHexArray.Length + 5), data.Length);

            // Transfer commands are always sent with status SEND (0x02).
            return (BuildCmd(cmdType, cmd, CommandState.CMD_STATE_SEND, CmdMsg));
        }



        /// <summary>
        /// 解析命令
        /// </summary>
        public static void ParseCmd(CmdBufTag cmdData, ref System.Collections.Generic.SortedList<int, CmdTag> cmdList)
        {
            // ParseCmd takes at most one frame per call and recurses on the remainder, so a buffer
            // holding several whole frames adds them in order. Because CmdBufTag is a struct
            // passed by value, setting BufferLength here changes only this copy, while
            // ByteArrayClear zeroes the array the caller also holds.
            int cnt = 0;
            int CRC = 0;

            int headIndex = 0;
            bool retVal = false;

            //寻找命令头
            while ((cmdData.BufferLength >= UART_CMD_MIN_LENGTH) && (headIndex < cmdData.BufferLength))
            {
                if (cmdData.BufferData[headIndex] == CMD_HEAD)
                {
                    retVal = true;
                    break;
                }

                headIndex++;
            }


            // Reached when no head byte exists or the buffer holds fewer than UART_CMD_MIN_LENGTH
            // bytes, since then the search loop never runs.
            if (false == retVal)
            {
                //删除所有命令
                cmdData.BufferLength = 0;
                ByteArrayClear(ref cmdData.BufferData);
                return;
            }

            // A head byte too close to the end to hold even an empty frame is treated the same as
            // no head at all.
            if ((cmdData.BufferLength - headIndex) < UART_CMD_MIN_LENGTH)
            {
                cmdData.BufferLength = 0;
                ByteArrayClear(ref cmdData.BufferData);
                return;
            }

            //寻找命令结束
            cnt = cmdData.BufferData[2 + headIndex];
            // The length field is read low byte first, e.g. bytes 0x0B, 0x00 after the head give
            // cnt = 11, the whole frame including head and CRC.
            cnt = (cnt << 8) + cmdData.BufferData[1 + headIndex];

            if (cnt < UART_CMD_MIN_LENGTH)
            {
                cmdData.BufferLength = 0;
                ByteArrayClear(ref cmdData.BufferData);
                return;
            }

            //是否收到命令的所有数据
            if (cmdData.BufferLength < (cnt + headIndex))
            {
                System.Diagnostics.Debug.Print("接收命令小于所需数据长度");
                cmdData.BufferLength = 0;
                ByteArrayClear(ref cmdData.BufferData);
                return;
            }
            /*处理命令*/
            byte[] CmdData = new byte[cnt];
            //获取有效命令
            ByteArrayCopy(ref CmdData, cmdData.BufferData, headIndex, cnt);

            //---------------------------------------------------------------------------
            //解析信息
            CmdTag gCmd = new CmdTag();

            // Offsets 3, 4 and 5 match where BuildCmd writes type, code and status.
            gCmd.CmdType = CmdData[3];
            gCmd.CmdCode = CmdData[4];
            gCmd.CmdState = CmdData[5];

            gCmd.CRC = CmdData[CmdData.Length - 2];
            gCmd.CRC = (gCmd.CRC << 8) | CmdData[CmdData.Length - 1];

            //---------------------------------------------------------------------------
            //取得参数
            gCmd.Param = new byte[CmdData.Length - 8];
            // Parameter length is the frame length minus the 8 fixed bytes, so a minimum-size
            // frame yields an empty Param array and skips the copy.
            gCmd.ParamLen = CmdData.Length - 8;

            if (gCmd.ParamLen > 0)
            {
                ByteArrayCopy(ref gCmd.Param, CmdData, 6, gCmd.ParamLen);
            }

            //---------------------------------------------------------------------------
            //校验CRC

            CRC = CRC16(CmdData, CmdData.Length - 2);

            if (CRC != gCmd.CRC)
            {
                System.Diagnostics.Debug.Print("\r\nCrc Error!\r\n");
                return;
            }


            // The key is the list's current count, so frames get keys 0, 1, 2 in the order they
            // were parsed.
            cmdList.Add(cmdList.Count, gCmd);

            CmdBufTag restData = new CmdBufTag();
            // Whatever follows this frame is copied into a fresh buffer for the recursive call,
            // e.g. a 20-byte buffer with the head at 3 and cnt 11 leaves 6 bytes from index 14.
            // Those 6 bytes are below the minimum, so the recursion clears that copy and stops.
            restData.BufferLength = cmdData.BufferLength - headIndex - cnt;
            restData.BufferData = new byte[restData.BufferLength];
            ByteArrayCopy(ref restData.BufferData, cmdData.BufferData, headIndex + cnt, restData.BufferLength);

            ParseCmd(restData, ref cmdList);


        }

        /// <summary>
        /// Receive buffer handed to ParseCmd: BufferLength says how many leading bytes of
        /// BufferData are valid.
        /// </summary>
        public struct CmdBufTag
        {
            public int BufferLength;
            public byte[] BufferData;
        }

        /// <summary>
        /// One parsed frame; CRC holds the received high and low CRC bytes joined as high &lt;&lt;
        /// 8 | low, and ParamLen equals Param.Length.
        /// </summary>
        public struct CmdTag
        {
            public byte CmdType;
            public byte CmdCode;
            public byte CmdState;
            public int CRC;
            public int ParamLen;
            public byte[] Param;
        }

    }


}
