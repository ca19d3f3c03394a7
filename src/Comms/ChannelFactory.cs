using IBM.XMS.Comms.Channels;

namespace IBM.XMS.Comms
{
	///<summary>
	/// <p>A ChannelFactory is used to create IChannels. It contains knowledge
	/// about how to create channels supporting a particular transport chain,
	/// and how to select such channels at runtime</p>
	///</summary>
	public abstract class ChannelFactory
	{
		/// <summary>
		/// <p>Creates a channel with the properties held by this factory.</p>
		/// </summary>
		/// <returns>An IChannel that can be used to connect to the specified 
		/// endpoint</returns>
		/// <exception cref="CommsException">Thrown if any problems are 
		/// encountered while creating the channel</exception>
		public abstract IChannel CreateChannel();

		
		/// <summary>
		/// <p>Creates a channel with the specified properties</p>
		/// </summary>
		/// <param name="target">Contains target host parameters to connect to</param>
		/// <param name="localAddress">The local IP address for the network
		/// interface to bind to</param>
		/// <returns>An IChannel that can be used to connect to the specified 
		/// endpoint</returns>
		/// <exception cref="CommsException">Thrown if any problems are 
		/// encountered while creating the channel</exception>
		public static IChannel CreateOutboundChannel(ConnectionTarget target,
													 string localAddress)
		{
		    //Create a channel factory
		    ChannelFactory fac;
		    // Choose a factory for the transport chain. HTTP and HTTPS stack a tunnel factory over
		    // an HTTP factory over a plain or secure socket factory. Any unlisted chain falls back
		    // to plain TCP.
		    switch (target.chain)
		    {
		    case TransportChain.TCP:
			fac = new SocketChannelFactory(target, localAddress);
			break;
		    case TransportChain.HTTP:
			// The HTTP layer creates two socket channels for each tunnel channel, so this chain
			// opens two connections to the target.
			fac = new HttpTunnelChannelFactory(new HttpChannelFactory(new SocketChannelFactory(target, localAddress)));
			break;
		        case TransportChain.SSL:
		            fac = new SecureSocketChannelFactory(target, localAddress);
		            break;
		        case TransportChain.HTTPS:
		            fac = new HttpTunnelChannelFactory(new HttpChannelFactory(new SecureSocketChannelFactory(target, localAddress)));
		            break;
		        default:
	              fac = new SocketChannelFactory(target, localAddress);
		            break;
		    }
			//Create the channel
			return fac.CreateChannel();
		}

		/// <summary>
		/// <p>Wraps an existing socket inside a channel object. The socket should
		/// already be connected and in a valid state before it can be created
		/// given to a channel.</p>
		/// <p>The client would normally call this when it needs to construct a 
		/// server-side channel associated with a passively-opened socket</p>
		/// </summary>
		/// <param name="transport">The transport chain the newly created channel
		/// implements</param>
		/// <param name="socket">The socket to wrap inside the channel. Note that
		/// the channel must take ownership of this socket and be responsible for
		/// it from this point</param>
		/// <returns>A channel object onto which Connections can be mounted for
		/// communicating with a peer that has connected to the socket</returns>
		public static IChannel CreateSocketChannel(TransportChain transport,
												   ISocket socket)
		{
		    // Only TCP and SSL can wrap an accepted socket. Any other chain returns null.
		    IChannel channel = null;
		    if (transport == TransportChain.TCP)
		    {
		        channel = new SocketBasedChannel(socket);
		    }
		    else if (transport == TransportChain.SSL)
		    {
		        channel = new SecureSocketChannel(socket, null);
		    }
		    return channel;
		}
	}
}
