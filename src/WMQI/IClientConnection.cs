/*
 * Client connection with a Connect that takes no parameters, a Close method and a settable core
 * connection.
 */
namespace IBM.XMS.WMQI
{
    internal interface IClientConnection : IBM.XMS.Core.ICommsConnection 
    {
	    void Connect();

	    IBM.XMS.Core.ISICoreConnection CoreConnection {get; set;}
        void Close();
    }
}
