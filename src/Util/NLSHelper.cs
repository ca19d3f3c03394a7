using System;
using System.Text;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Formats messages. No message catalogs exist, so a message is its key followed by its inserts.
    /// </summary>
    public sealed class NLSHelper
    {
        internal NLSHelper()
        {
        }

        public string FormatResString(string key, params object[] inserts)
        {
            // With null or no inserts the key is returned with no colon.
            if (inserts == null || inserts.Length == 0)
            {
                return key;
            }

            // Key "K" with inserts 1 and null gives "K: 1, null".
            StringBuilder sb = new StringBuilder(key);
            sb.Append(':');
            for (int i = 0; i < inserts.Length; i++)
            {
                sb.Append(i == 0 ? " " : ", ");
                sb.Append(inserts[i] == null ? "null" : inserts[i].ToString());
            }
            return sb.ToString();
        }
    }
}
