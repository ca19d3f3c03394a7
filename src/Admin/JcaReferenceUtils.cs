using System;
using System.Collections;

namespace IBM.XMS.Admin
{
    /// <summary>
    /// Decodes the string-encoded properties of a JCA reference.
    /// </summary>
    public sealed class JcaReferenceUtils
    {
        private JcaReferenceUtils()
        {
        }

        /// <summary>
        /// The properties of a reference as strings: the lookup service sends them as strings already.
        /// </summary>
        public static Hashtable GetStringDecodedMap(Hashtable encodedMap)
        {
            return encodedMap;
        }
    }
}
