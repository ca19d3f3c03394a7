using System.Net;

using IBM.XMS.Util;

namespace IBM.XMS. 
Comms
{
	/// <summary>
	/// <p>This object specifies all of the required properties for connecting with a 
	/// server. The same properties are required when connecting to the client-side
	/// host, and when connecting to the server-side host (normally every server
	/// listens on a specific port, and uses a different transport chain to talk to
	/// different clients)</p>
	
	/// <p>These properties define the necessary information to set up a client 
	/// channel and provide a local TCP/IP binding address for connections existing
	/// over the channel</p>
	/// </summary>
	public class ConnectionProperties
	{
		/// <summary>
		/// All three fields are set only in the constructors and are exposed through getters alone,
		/// so the values given at construction hold for the object's lifetime.
		/// </summary>
		private EndPoint endPoint_;
		
		private TransportChain transport_;
		
		/// <summary>
		/// Stays null when the two-argument constructor is used.
		/// </summary>
		private string localAddress_;
	    /// <summary>
	    /// Create a new ConnectionProperties object for a particular endPoint and
	    /// transport profile
	    /// </summary>
	    /// <param name="endPoint">The endpoint to connect to. Specify a remote host
	    /// address here</param>
	    /// <param name="transport">Specify the transport profile for connecting to
	    /// endPoint</param>
	    public ConnectionProperties(EndPoint endPoint,
	                                TransportChain transport)
	    {
	        // Neither constructor checks its arguments; null endpoints or transports are stored as
	        // given.
	        this.endPoint_ = endPoint;
	        this.transport_ = transport;
	    }

	     /// <summary>
	    /// Create a new ConnectionProperties object for a particular endPoint and
	    /// transport profile and local address to bind to
	    /// </summary>
	    /// <param name="endPoint">The endpoint to connect to. Specify a remote host
	    /// address here</param>
	    /// <param name="transport">Specify the transport profile for connecting to
	    /// endPoint</param>
	    /// <param name="localAddress">Specifies a local IP address interface to bind to
	    /// when creating channels of this time</param>
	    public ConnectionProperties(EndPoint endPoint,
	                                TransportChain transport,
			    string localAddress)
	    {
	        // Same as the two-argument form, plus the local bind address.
	        this.endPoint_ = endPoint;
	        this.transport_ = transport;
		this.localAddress_ = localAddress;
	    }

	    /// <summary>
	    /// Return the parameters of the endPoint that we want to connect to
	    /// </summary>
	    /// <returns>The endpoint to connect to. This details a remote host
	    /// address and port to connect to</returns>
	    public EndPoint EndPoint
	    {
	        get
	        {
	            return this.endPoint_;
	        }
	    }

	    /// <summary>
	    /// Returns the transport chain the client should use to communicate with the
	    /// remote host and port
	    /// </summary>
	    /// <returns>The transport chain to use</returns>
	    public TransportChain Transport
	    {
	        get
	        {
	            return this.transport_;
	        }
	    }

	    /// <summary>
	    /// Returns the local IP address this host should use to bind connections
	    /// for this endpoint
	    /// </summary>
	    /// <returns>The local IP address interface to bind to when communicating
	    /// with this endPoint</returns>
	    public string LocalAddress
	    {
	        // Returns null for objects built with the two-argument constructor, so callers must
	        // check before using it as a bind address.
	        get
	        {
	            return this.localAddress_;
	        }
	    }
	}
}
