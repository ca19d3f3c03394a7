/*
 * Checks connect arguments and passes them to the ClientConnectionTracker owned by the factory, so
 * conversations opened through Instance share connections per target.
 */
using System;
using System.Net;
using IBM.XMS.Comms;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.JFAP
	{
	internal class ClientConversationFactory
	{
		public static ClientConversationFactory Instance
		{
			get { return instance_; }
		}

		public ClientConversationFactory()
		{
		}

		/// <summary>
		/// Convenience overload that passes no connection properties.
		/// </summary>
		public IConversation Connect(EndPoint remoteHost, IConversationReceiveListener conversationReceiveListener, TransportChain transport)
		{
			return Connect(remoteHost, conversationReceiveListener, transport, null /* siProps */ );
		}

		public IConversation Connect(EndPoint remoteHost, 
			IConversationReceiveListener conversationReceiveListener, 
			TransportChain transport, 
			SICoreConnectionProperties siProps)
		{
			if (remoteHost == null)
			{
				throw new ArgumentNullException("remoteHost");
			}
			if (conversationReceiveListener == null)
			{
				throw new ArgumentNullException("conversationReceiveListener");
			}
			// An Unspecified transport, and any EndPoint that is not an IPEndPoint, are rejected
			// before the tracker is reached.
			if (transport == TransportChain.Unspecified)
			{
				throw new ArgumentOutOfRangeException("transport");
			}

			IPEndPoint ipAddr = remoteHost as IPEndPoint;
			if (ipAddr == null)
			{
				throw new ArgumentException("remoteHost must be an IPEndPoint!");
			}

			return tracker_.Connect(ipAddr, conversationReceiveListener, transport, siProps);
		}

		private static ClientConversationFactory instance_ = new ClientConversationFactory();

		/// <summary>
		/// Each factory object has its own tracker, so only callers using the same instance share
		/// connections.
		/// </summary>
		internal ClientConnectionTracker tracker_ = new ClientConnectionTracker();
	}
}
