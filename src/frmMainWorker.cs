/*
 * Provides byte-level helpers for command payloads, packing and unpacking little-endian integers,
 * a signed fixed-point value and a six-byte date, and defines the state, type and code bytes that
 * frmMain and the dispatchers pass to FactoryCommand.BuildCmd and match on.
 */
using System; 
using System.Data;
using System.Windows.Forms;

namespace PartRouterAppDownloader
{
	#region 命令类
    public class Command
    {
        /// <summary>
        /// 解析发送到串口的数据转换为float类型数据并返回
        /// </summary>
        public static float ParseCmdDataToFloat(byte[] cmd, int start)
        {
            float result = 0;
            int dataInt = 0;
            int data;
            int dataPN;
            // Byte start holds the sign in bit 7 and hundredths in its low 7 bits; bytes start+1
            // to start+3 hold the whole part little-endian. Bytes 0x85 0x0A 0x00 0x00 give 0.05 +
            // 10 negated, -10.05.
            data = cmd[start];
            dataPN = 0;
            if ((data & 0x80) != 0)
            {
                dataPN = 1;
                data &= 0x7F;
            }
            dataInt = dataInt << 8 | cmd[start+3];
            dataInt = dataInt << 8 | cmd[start + 2];
            dataInt = dataInt << 8 | cmd[start + 1];
            result = data;
            result /= 100.0f;
            result += dataInt;
            if (dataPN == 1)
            {
                result = -result;
            }
            return result;
        }

        public static DateTime ParseCmdDataToDateTime(byte[] cmd, int start)
        {
            string str = "{0}-{1}-{2} {3}:{4}:{5}";
            // Bytes run from second at start to year at start+5, stored as an offset from 2000;
            // the text is parsed with DateTime.Parse, so it depends on the current culture
            // accepting year-month-day order.
            return DateTime.Parse(string.Format(str, 2000 + cmd[start + 5], cmd[start + 4], cmd[start + 3], cmd[start + 2], cmd[start + 1], cmd[start]));
        }
        public static int ParseCmdDataToInt(byte[] cmd, int start)
        {
            int result = 0;
            // Little-endian: bytes 0x01 0x02 0x00 0x00 give 0x0201 = 513; a byte of 0x80 or more
            // at start+3 makes the result negative.
            result = result << 8 | cmd[start + 3];
            result = result << 8 | cmd[start + 2];
            result = result << 8 | cmd[start + 1];
            result = result << 8 | cmd[start];
            return result;  
        }

        /// <summary>
        /// 将一个整数的ID转换成Byte类型，然后按小端模式存入传入的Byte数组当中。
        /// 从start下标开始，到start＋3下标结束存储四个Byte数据。
        /// </summary>
        public static void Int32ToByteArray_LitMode(ref byte[] dest, int id, int startIndex)
        {
            // 2500 = 0x000009C4 is stored as C4 09 00 00.
            dest[startIndex] = (byte)(id & 0xff);
            dest[startIndex + 1] = (byte)((id & 0xff00) >> 8);
            dest[startIndex + 2] = (byte)((id & 0xff0000) >> 16);
            dest[startIndex + 3] = (byte)((id & 0xff000000) >> 24);
        }

        /// <summary>
        /// 将传入的Byte数组从Start位置开始，以小端方式存入一个
        /// Int32类型的数据并返回
        /// </summary>
        public static int ByteArrayToInt32(byte[] source, int start)
        {
            int result = 0;
            result = (255 & source[3 + start]) << 24;
            result = result | (255 & source[2 + start]) << 16;
            result = result | (255 & source[1 + start]) << 8;
            result = result | (255 & source[0 + start]);

            return result;

        }

        /// <summary>
        /// 将一个日期类型以小端模式转换为一个Byte各自存储的数组
        /// </summary>
        public static void DateTimeToByteArray_LitMode(ref byte[] dest, DateTime dateTime, int startIndex)
        {
            // Inverse of ParseCmdDataToDateTime; the year must lie from 2000 to 2255 to fit in one
            // byte.
            dest[startIndex] = (byte)dateTime.Second;
            dest[startIndex + 1] = (byte)dateTime.Minute;
            dest[startIndex + 2] = (byte)dateTime.Hour;
            dest[startIndex + 3] = (byte)dateTime.Day;
            dest[startIndex + 4] = (byte)dateTime.Month;
            dest[startIndex + 5] = (byte)(dateTime.Year - 2000);
        }
    }
    /// <summary>
    /// SEND marks a request; SUCCESS and ERROR mark the outcome in a reply.
    /// </summary>
    public class CommandState
    {
        public const byte CMD_STATE_SUCCESS = 0x01;
        public const byte CMD_STATE_ERROR = 0x00;
        public const byte CMD_STATE_SEND = 0x02;
    }

    public class CommandType
    {
        public const byte CMD_TYPE_E0 = 0xE0;
        /// <summary>
        /// 数据收发命令类型
        /// </summary>
        public const byte CMD_TYPE_E1 = 0xE1;
        /// <summary>
        /// F0 has no codes and is not dispatched by ParseCmdType.
        /// </summary>
        public const byte CMD_TYPE_F0 = 0xF0;
    }
	#endregion
	#region 命令码
	public class CommandCode
    {
        #region E0命令码
        public class CMD_TYPE_E0
        {
            public const byte CMD_CODE_00 = 0x00;
        }
        #endregion
        #region E1命令码
        /// <summary>
        /// 数据收发命令类型
        /// </summary>
        public class CMD_TYPE_E1
        {
            public const byte CMD_CODE_10 = 0x10;
            public const byte CMD_CODE_20 = 0x20;
            public const byte CMD_CODE_30 = 0x30;
        }
        #endregion
        #region F0命令码

        public class CMD_TYPE_F0
        {
        }
        #endregion
	}
	#endregion

}
