using System;
using System.Text;

namespace IBM.XMS.Util
{
    public sealed class UTF
    {
        private UTF()
        {
        }

        /// <summary>
        /// Decodes UTF-8 bytes to a string.
        /// </summary>
        public static string UTFToString(byte[] data, int offset, int length)
        {
            // Throws on a null array or an out-of-range offset or length. Invalid byte sequences
            // decode to U+FFFD.
            return Encoding.UTF8.GetString(data, offset, length);
        }
    }
}
