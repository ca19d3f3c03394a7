/*
 * Implements the core connection for a topic-only transport on top of a ClientConnectionImpl,
 * which it links back to itself when constructed. It builds producer and consumer sessions,
 * ordering contexts and temporary topic addresses. It tracks the consumers and ordering contexts
 * it creates so that Close can stop and close them before closing the client connection. Durable
 * subscriptions, transactions, browsing and point-to-point destinations raise
 * NotSupportedException or NotImplementedException with localized text from nls. Listener
 * registration is guarded by a lock on the listener list, and a listener snapshot is handed to
 * callers such as MessageQueue.Enqueue.
 */
using System;
using System.Collections;

using IBM.XMS.Core;

using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
	internal class CoreConnection : ISICoreConnection
	{
		private ClientConnectionImpl clientConnection;

		//
		// Are we closed?
		//
		private bool isClosed = false;

		/// <summary>
		/// Created on first use by CreateTemporaryDestination and then reused, so every temporary
		/// topic from this connection shares the same middle segment.
		/// </summary>
		private string unlikelyString;

		//
		// Any listeners that have been registered on this connection
		//
		ArrayList listeners = new ArrayList();

		//
		// Unique Stuff
		//
		private int clientUniqueId = 1;

		//
		// Are there any ordering contexts?
		//
		ArrayList orderingContexts = new ArrayList();

		//
		// Consumers
		//

		ArrayList consumers = new ArrayList();

		//
		// Topic Strings
		//
		private int topicCounter = 1;

		private BaseConfig baseConfig;

		internal CoreConnection(ClientConnectionImpl connection, BaseConfig baseConfig)
		{
			clientConnection = connection;
			this.baseConfig = baseConfig;
			// Back-link so the client connection can reach this core connection.
			connection.CoreConnection = this;
		}

		internal ClientConnectionImpl ClientConnection
		{
			get { return clientConnection; }
		}

		public ISIXAResource SIXAResource
		{
			get { return null; }
		}

		public string MEName
		{
			get { return null; }
		}

		public string MEUuid
		{
			get { return null; }
		}

		public ISICoreConnectionListener[] ConnectionListeners
		{
			get
			{
				// The copy is made under the same lock as Add/RemoveConnectionListener, so callers
				// iterate a snapshot that later registrations cannot change.
				lock (listeners)
				{
					ISICoreConnectionListener[] array =
						new ISICoreConnectionListener[listeners.Count];

					for (int i = 0; i < listeners.Count; i++)
					{
						array[i] = (ISICoreConnectionListener)listeners[i];
					}

					return array;
				}
			}
		}

		public string ApiLevelDescription
		{
			get
			{
				// For example, major 2 and minor 1 give "2.1".
				return baseConfig.majorVersion.ToString() + "." + baseConfig.minorVersion.ToString();
			}
		}

		public long ApiMajorVersion
		{
			get { return (baseConfig.majorVersion); }
		}

		public long ApiMinorVersion
		{
			get { return (baseConfig.minorVersion); }
		}
		public String ResolvedUserId
		{
			get { return clientConnection.Credentials.UserId; }
		}

		//
		// Setter
		//
		internal int ClientUniqueId
		{
			// Changing this after ids were issued makes IsLocalMid stop matching ids made with the
			// old value.
			set
			{
				clientUniqueId = value;
			}
		}

		//
		// Unique Stuff
		//
		public byte[] CreateUniqueId()
		{
			// Every byte is zero except the four at offset 16, which hold clientUniqueId;
			// IsLocalMid reads the same offset back.
			byte[] mid = new byte[24];
			
			ArrayUtil.WriteInt(mid, 16, clientUniqueId);

			return mid;
		}

		public ISIDestinationAddress CreateTemporaryDestination(
		   Distribution distribution,
		   String destinationPrefix)
		{
			// The caller's prefix is discarded and the client connection's temporary topic prefix
			// is used instead.
			destinationPrefix = clientConnection.TemporaryTopicPrefix;
			
			if (unlikelyString == null)
			{
				unlikelyString = RTTUtil.CreateUnlikelyString();
			}

			// With prefix P, unlikely string U and topicCounter 3, this yields "P/U/3" and leaves
			// the counter at 4, so successive calls give distinct topics.
			String noHierTopic = unlikelyString + "/" + topicCounter++;
			String topicString = destinationPrefix + "/" + noHierTopic;

			//
			// Create a destination address to return
			//
			return SIDestinationAddressFactory.Instance.CreateSIDestinationAddress(topicString, true);
		}

		public void DeleteTemporaryDestination(ISIDestinationAddress destAddr)
		{
		}

		public void CreateDurableSubscription(String subscriptionName,
		   String durableSubscriptionHome,
		   ISIDestinationAddress destinationAddress,
		   ISelectionCriteria criteria,
		   bool supportsMultipleConsumers,
		   bool nolocal,
		   String alternateUser)
		{
			throw new System.NotSupportedException(nls.FormatResString("DS_RTT_NOT_SUPPORTED_CWSWI0040"));
		}

		public IConsumerSession CreateConsumerSessionForDurableSubscription(String subscriptionName,
		   String durableSubscriptionHome,
		   ISIDestinationAddress destinationAddress,
		   ISelectionCriteria criteria,
		   bool supportsMultipleConsumers,
		   bool nolocal,
		   Reliability reliability,
		   bool enableReadAhead,
		   Reliability unrecoverableReliability,
		   bool bifurcatable,
		   String alternateUser)
		{
			throw new System.NotSupportedException(nls.FormatResString("CS_RTT_NOT_SUPPORTED_CWSWI0041"));
		}

		public void DeleteDurableSubscription(String subscriptionName,
		   String durableSubscriptionHome)
		{
			throw new System.NotSupportedException(nls.FormatResString("DS_RTT_NOT_SUPPORTED_CWSWI0042"));
		}

		public void Close()
		{
			lock (this)
			{
				// The isClosed check makes repeated calls do nothing.
				if (!isClosed)
				{
					// Ordering contexts are stopped and closed before consumers and the client
					// connection, and the list is cleared so they are not closed again.
					foreach (SessionDispatcher p in orderingContexts)
					{
						p.Stop();

						p.Close(null, true);
					}

					orderingContexts.Clear();
					
					// The loop only ends when each Close call leads to that consumer's removal
					// from consumers, which ConsumerClosed performs.
					while (consumers.Count > 0)
					{
						((ConsumerSession)consumers[0]).Close();
					}

					if (clientConnection.IsActive)
					{
						clientConnection.Close();
					}

					isClosed = true;
				}
			}
		}

		public ISIUncoordinatedTransaction CreateUncoordinatedTransaction()
		{
			throw new System.NotSupportedException(nls.FormatResString("TRANS_RTT_NOT_SUPPORTED_CWSWI0043"));
		}
		
		public IProducerSession CreateProducerSession(ISIDestinationAddress destAddr,
		   CoreDestinationType destType,
		   IOrderingContext extendedMessageOrderingContext,
		   String alternateUser)
		{
			// Delegates with a null discriminator.
			return CreateProducerSession(destAddr, (String)null, destType, extendedMessageOrderingContext, alternateUser);
		}
		
		public IProducerSession CreateProducerSession(ISIDestinationAddress destAddr,
		   String discriminator, CoreDestinationType destType,
		   IOrderingContext extendedMessageOrderingContext,
		   String alternateUser)
		{
			// Only topic spaces are accepted; the ordering context and alternate user are not
			// used.
			if (destType != CoreDestinationType.TopicSpace)
			{
				throw new System.NotSupportedException(nls.FormatResString("P2P_RTT_NOT_SUPPORTED_CWSWI0044"));
			}
			else
			{
				return new ProducerSession(this, destAddr, discriminator);
			}
		}

		public IConsumerSession CreateConsumerSession(ISIDestinationAddress destAddr,
		   CoreDestinationType destType,
		   ISelectionCriteria criteria,
		   Reliability reliability,
		   bool enableReadAhead,
		   bool nolocal,
		   Reliability unrecoverableReliability,
		   bool bifurcatable,
		   String alternateUser)
		{
			//
			// RTT only implements Topic Spaces, not Queue Point to Point
			//
			if (destType != CoreDestinationType.TopicSpace)
			{
				throw new System.NotSupportedException(nls.FormatResString("P2P_RTT_NOT_SUPPORTED_CWSWI0044"));
			}

			//
			// JMS is the only supported selector domain.
			//
			if (criteria.SelectorDomain != SelectorDomain.JMS)
			{
				throw new System.NotSupportedException(nls.FormatResString("SD_INVALID_CWSWI0045",
					new Object[]{criteria.SelectorDomain}));
			}

			//
			// Create a new Consumer Session object
			//
			ConsumerSession consSession = new ConsumerSession(this, destAddr,
				criteria.Discriminator ?? destAddr.DestinationName,
				criteria.SelectorString,
				nolocal,
				destAddr.MulticastEnabled,
				destAddr.ReliableMulticast,
				baseConfig.enableClientFlowControl);

			// Tracked so Close can shut the session down; ConsumerClosed removes it again.
			consumers.Add(consSession);

			return consSession;
		}

		public void Send(ISIBusMessage msg,
		   ISITransaction tran,
		   ISIDestinationAddress destAddr,
		   CoreDestinationType destType,
		   IOrderingContext extendedMessageOrderingContext,
		   String alternateUser)
		{
			// A new producer session is created for every send.
			CreateProducerSession(destAddr, destType, extendedMessageOrderingContext, alternateUser).Send(msg, tran);
		}

		public ISIBusMessage ReceiveNoWait(ISITransaction tran,
		   Reliability unrecoverableReliability,
		   ISIDestinationAddress destAddr,
		   CoreDestinationType destType,
		   ISelectionCriteria criteria,
		   Reliability reliability,
		   String alternateUser)
		{
			// A short-lived consumer is created, added to consumers, and closed in the finally
			// block even if the receive throws.
			IConsumerSession session = CreateConsumerSession(destAddr, destType, criteria, reliability, false,
				   false, unrecoverableReliability, false, alternateUser);
			try
			{
				return session.ReceiveNoWait(tran);
			}
			finally
			{
				((ConsumerSession)session).Close();
			}
		}

		public ISIBusMessage ReceiveWithWait(ISITransaction tran,
		   Reliability unrecoverableReliability,
		   ISIDestinationAddress destAddr,
		   CoreDestinationType destType,
		   ISelectionCriteria criteria,
		   Reliability reliability,
		   int timeout,
		   String alternateUser)
		{
			// Same pattern as ReceiveNoWait, with the timeout passed to the session.
			IConsumerSession session = CreateConsumerSession(destAddr, destType, criteria,
				reliability, false, false, unrecoverableReliability, false,
				alternateUser);
			try
			{
				return session.ReceiveWithWait(tran, timeout);
			}
			finally
			{
				((ConsumerSession)session).Close();
			}
		}

		public IBrowserSession CreateBrowserSession(ISIDestinationAddress destinationAddress,
		   CoreDestinationType destType,
		   ISelectionCriteria criteria,
		   String alternateUser)
		{
			throw new System.NotImplementedException(nls.FormatResString("QB_NOT_SUPPORTED_CWSWI0046"));
		}

		public ISICoreConnection CloneConnection()
		{
			throw new System.NotImplementedException(nls.FormatResString("CLONE_NOT_SUPPORTED__CWSWI0047"));
		}

		public bool IsEquivalentTo(ISICoreConnection rhs)
		{
			throw new System.NotImplementedException(nls.FormatResString("COMPARE_NOT_SUPPORTED__CWSWI0048"));
		}

		/// <summary>
		/// Adds a connection listener to the connection.
		/// </summary>
		/// <param name="listener">The connection listener to be added.</param>
		public void AddConnectionListener(ISICoreConnectionListener listener)
		{
			lock (listeners)
			{
				// Duplicates are kept, so a listener added twice appears twice in the snapshot.
				listeners.Add(listener);
			}
		}

		/// <summary>
		/// Removes a connection listener from the connection.
		/// </summary>
		/// <param name="listener">The connection listener to be removed.</param>
		public void RemoveConnectionListener(ISICoreConnectionListener listener)
		{
			lock (listeners)
			{
				// ArrayList.Remove drops only the first matching entry.
				listeners.Remove(listener);
			}
		}

		public IDestinationConfiguration GetDestinationConfiguration(ISIDestinationAddress destAddr)
		{
			// A new wrapper is returned each call; it reports a topic space and takes its name
			// from the address.
			return new DestinationConfiguration(destAddr);
		}

		public IOrderingContext CreateOrderingContext()
		{
			//
			// Return a new ordering context
			//
			SessionDispatcher oc = new SessionDispatcher(baseConfig.enableClientFlowControl);

			// Registered so Close stops and closes it.
			orderingContexts.Add(oc);

			return oc;
		}

		public IBifurcatedConsumerSession CreateBifurcatedConsumerSession(long id)
		{
			throw new System.NotImplementedException(nls.FormatResString("BIF_CONSUMER_NOT_SUPPORTED_CWSWI0049"));
		}

		public void SendToExceptionDestination(ISIDestinationAddress address,
		   ISIBusMessage message,
		   int reason,
		   String[] inserts,
		   ISITransaction tran,
		   String alternateUser)
		{
			throw new System.NotImplementedException(nls.FormatResString("OPERATION_NOT_SUPPORTED_CWSWI0050"));
		}

		internal bool IsLocalMid(byte[] mid)
		{
			if (mid == null)
			{
				// A missing id is treated as local.
				return true;
			}
			return ArrayUtil.ReadInt(mid, 16) == clientUniqueId;
		}

		internal void ConsumerClosed(ConsumerSession consumer)
		{
			consumers.Remove(consumer);
		}

		private static readonly IBM.XMS.Util.TraceComponent tc =
			 IBM.XMS.Util.Tr.Register(typeof(CoreConnection),
				  "XmsWmqi",
				  "IBM.XMS.CWSWIMessages");

		/// <summary>
		/// Derived from tc, so tc must stay declared above it; static initializers run in textual
		/// order.
		/// </summary>
		private static readonly NLSHelper nls = tc.NLSHelper;
	}
}
