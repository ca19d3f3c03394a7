using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
    /// <summary>
    /// Extra parameters of the SSL certificate chain policy (SSL_EXTRA_CERT_CHAIN_POLICY_PARA).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SSL_EXTRA_CERT_CHAIN_POLICY_PARA
    {
        /// <summary>
        /// Field order must match the native structure; pwszServerName holds an unmanaged pointer,
        /// not a managed string.
        /// </summary>
        public int cbSize;
        public int dwAuthType;
        public int fdwChecks;
        public IntPtr pwszServerName;
    }
}
