using System;

namespace IBM.XMS.Comms
{
	///<summary>
	/// <p>This factory is used to create instances of IConnection from objects of
	/// type IChannel. This is a generic class that can be used to create 
	/// connections in both the client and server cases.</p>
	///</summary>
	public class ConnectionFactory 
	{
		/// <summary>
		/// <p>Creates a new connection object to send requests over a given channel</p>
		/// </summary>
		/// <param name="channel">The channel to use</param>
		/// <returns>An IConnection object that can be used to send and receive
		/// data over the specified channel</returns>
		/// <exception cref="CommsException">Thrown if a problem occurs while creating
		/// the connection</exception>
		public static IConnection NewConnection(IChannel channel)
		{
        // A null channel is rejected here, so the Connection constructor never receives one.
        if (channel == null)
        {
            throw new ArgumentNullException("channel == null");
        }
            // Each call builds a new Connection; nothing is cached or shared between callers.
            return new Connection(channel);
		}
	}
}
