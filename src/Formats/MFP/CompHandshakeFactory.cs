using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// Hands out the component handshake for a connection type. The message format used here
    /// is fixed, so no schemas are exchanged and the handshake has nothing to do.
    /// </summary>
    public static class CompHandshakeFactory
    {
        private static readonly ICompHandshake instance_ = new FixedFormatHandshake();

        public static ICompHandshake GetInstance(ConnectionType connectionType)
        {
            return instance_;
        }

        private class FixedFormatHandshake : ICompHandshake
        {
            public void CompStartHandshake(ICommsConnection connection, int majorVersion)
            {
            }

            public void CompClose(ICommsConnection connection)
            {
            }

            public void CompData(ICommsConnection connection, int majorVersion, byte[] data)
            {
            }
        }
    }
}
