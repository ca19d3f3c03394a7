/*
 * Client connection built on ICommsConnection that connects with connection properties, a
 * handshake callback and core properties, and holds its core connection.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal interface IClientConnection : IBM.XMS.Core.ICommsConnection 
    {
	    void Connect(IBM.XMS.Comms.ConnectionProperties cp, IClientComponentHandshake cch, IBM.XMS.Core.SICoreConnectionProperties siProps);
	    IBM.XMS.Core.ISICoreConnection CoreConnection {get; set;}
        void Close();
    }
}
