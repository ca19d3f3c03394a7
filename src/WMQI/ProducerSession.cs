using System;
using System.Collections;

using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// Holds the connection, destination and discriminator for sending; after Close every Send
	/// throws.
	/// </summary>
	internal class ProducerSession : IProducerSession
	{
		private static readonly TraceComponent tc = Tr.Register(typeof(ProducerSession), "XmsWmqi", "IBM.XMS.CWSWIMessages");
		private static readonly NLSHelper nls = tc.NLSHelper;
		private CoreConnection connection;
		private ISIDestinationAddress destinationAddr;
		private String discriminator;
		private bool closed = false;

		/// <summary>
		/// Constructor
		/// </summary>
		internal ProducerSession(CoreConnection connection,
								 ISIDestinationAddress destAddr,
								 String discriminator)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "ProducerSession", discriminator);
			this.connection = connection;
			this.destinationAddr = destAddr;
			this.discriminator = discriminator;
			if ( tc.EntryEnabled ) Tr.Exit ( tc, "ProducerSession");
		}

		//---------------------------------------------------------------
		//  IProducerSession methods
		//---------------------------------------------------------------

		/// <summary>
		/// Closes this ProducerSession.
		/// </summary>
		public void Close()
		{
			// Only sets the flag and releases nothing. Later Send calls fail in CheckClosed.
			closed = true;
		}

		/// <summary>
		/// Retrieves the Connection for this IProducerSession.
		/// </summary>
		public ISICoreConnection Connection
		{
			get { return connection; }
		}

		/// <summary>
		/// Retrieves the DestinationAddress for this IProducerSession.
		/// </summary>
		public ISIDestinationAddress DestinationAddress
		{
			get { return destinationAddr; }
		}

		/// <summary>
		/// Sends a ISIBusMessage to the broker without using a transaction.
		/// </summary>
		public void Send(ISIBusMessage message, ISITransaction transaction)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "Send");
			CheckClosed();

			// JMS messages are sent non-persistently
			if(message is IJsJmsMessage)
				((IJsJmsMessage) message).JmsDeliveryMode = PersistenceType.NonPersistent;
			// The session's discriminator wins, then the message's own, then the destination name.
			// With a null session discriminator and a null message one, destination "a/b" gives
			// "a/b".
			if(message is IJsJmsMessage)
				((IJsJmsMessage) message).Discriminator = discriminator ?? ((IJsJmsMessage) message).Discriminator ?? destinationAddr.DestinationName;

			// Encode the message into packets for the connection
			IList packets = ((IJsMessage)message).Encode(connection.ClientConnection);

			// Packets go out on the shared client connection. A failure in Encode or Send
			// propagates to the caller.
			connection.ClientConnection.Send(packets);
			if ( tc.EntryEnabled ) Tr.Exit ( tc, "Send");
		}

		/// <summary>
		/// Test if this ProducerSession is closed and throw exception if so.
		/// </summary>
		private void CheckClosed()
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "CheckClosed");
			// A dropped client connection is treated like a closed session, so Send also fails
			// once the connection goes inactive.
			if (closed || !connection.ClientConnection.IsActive)
				throw new SISessionUnavailableException ( nls.FormatResString("CONNECTION_CLOSED_CWSWI0080"));
			if ( tc.EntryEnabled ) Tr.Exit ( tc, "CheckClosed");
		}
	} // End internal class ProducerSession
} // End namespace IBM.XMS.WMQI
