/*
 * Converts a string to a byte array with one ASCII byte per character; characters outside ASCII
 * become '?'.
 */
using System.Text;

namespace PartRouterAppDownloader
{
    public class FormatHelper
    {
        /// <summary>
        /// 将字符串按ASCII码转换为Byte数组
        /// </summary>
        public static byte[] ASCIIToHex(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }
    }
}
