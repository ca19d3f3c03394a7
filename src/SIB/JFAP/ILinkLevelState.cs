/*
 * Link-level state that exposes the handshake properties held for that link.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal interface ILinkLevelState
    {
        IHandshakeProperties HandshakeProperties { get; }
    }
}
