/*
 * The layout is sequential, so the fields follow the native SCHANNEL_CRED in order. Each array is
 * an IntPtr that comes just after its count: cCreds for paCred, cMappers for aphMappers,
 * cSupportedAlgs for palgSupportedAlgs.
 */
using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
    /// <summary>
    /// Schannel credential data (SCHANNEL_CRED).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SCHANNEL_CRED
    {
        public int dwVersion;
        public int cCreds;
        public IntPtr paCred;
        public IntPtr hRootStore;
        public int cMappers;
        public IntPtr aphMappers;
        public int cSupportedAlgs;
        public IntPtr palgSupportedAlgs;
        public int grbitEnabledProtocols;
        public int dwMinimumCipherStrength;
        public int dwMaximumCipherStrength;
        public int dwSessionLifespan;
        public int dwFlags;
        public int dwCredFormat;
    }
}
