/*
 * Byte codes for which side began a handshake: Client is 1 and MessageEngine is 2.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal enum HandshakeOriginator : byte
    {
        Client = 1,
        MessageEngine = 2
    }
}
