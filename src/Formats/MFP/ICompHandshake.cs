using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// The message format component's part of the connection handshake.
    /// </summary>
    public interface ICompHandshake
    {
        void CompStartHandshake(ICommsConnection connection, int majorVersion);

        void CompClose(ICommsConnection connection);

        void CompData(ICommsConnection connection, int majorVersion, byte[] data);
    }
}
