using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
    /// <summary>
    /// The issuers of certificates the server accepts (SecPkgContext_IssuerListInfoEx).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SecPkgContext_IssuerListInfoEx
    {
        /// <summary>
        /// aIssuers points to an unmanaged array of cIssuers entries.
        /// </summary>
        public IntPtr aIssuers;
        public int cIssuers;
    }
}
