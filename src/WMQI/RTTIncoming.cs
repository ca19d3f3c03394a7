using System;
using System.Collections;

using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.WMQI;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// Asynchronous receiver for new packets arriving over an established 
	/// WMQI connection.
	/// </summary>
	internal class RTTIncoming : IReceiveListener
	{
		private static readonly TraceComponent tc = Tr.Register(typeof(RTTIncoming), "XmsWmqi", "IBM.XMS.CWSWIMessages");
		private static readonly NLSHelper nls = tc.NLSHelper;

		// Connection this dispatcher is tied to
		private ClientConnectionImpl connection;

		// For sending any messages
		private RTTOutgoing messageSender;       

		// For matching incoming messages to any listeners
		private MinimalMatchMaker match;

		// For constructing incoming messages, such as pings
		private WmqiMessageFactory messageFactory = WmqiMessageFactory.Instance;

		// Handler for one kind of incoming message
		private delegate void MessageHandler(IJsMessage message);

		// Hashtable of the message handlers to invoke, indexed by class name
		private readonly Hashtable handlerMethods = new Hashtable();

		/// <summary>
		/// Begin processing messages for the specified connection.
		/// </summary>
		/// <param name="connection">The connection whose messages will be processed</param>
		/// <param name="messageSender">Used to send replies</param>
		/// <param name="match">A MinimalMatchMaker to perform message routing</param>
		internal RTTIncoming(ClientConnectionImpl connection,
							 RTTOutgoing messageSender,
							 MinimalMatchMaker match)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "RTTIncoming"); 
			this.connection = connection;
			this.messageSender = messageSender;
			this.match = match;

			// initialize the incoming message handlers
			InitializeMessageHandlers();

			if ( tc.EntryEnabled ) Tr.Exit ( tc, "RTTIncoming");
		}

		/// <summary>
		/// Constructs the dispatch table of IWmqiMessage->handler methods
		/// </summary>
		private void InitializeMessageHandlers()
		{
			// Initialize the hashtable of message handlers
			handlerMethods.Add("WmqiConnGrantMessageImpl", 
				new MessageHandler (
					this.HandleConnGrantMessage
				));

			// Keys must equal the simple runtime class names that HandleMessage looks up.
			// Hashtable.Add throws on a duplicate key, so each name may be added only once or the
			// constructor fails.
			handlerMethods.Add("WmqiStartDeliveryReplyImpl", 
				new MessageHandler (
					this.HandleStartDeliveryReply
				));

			handlerMethods.Add("WmqiStopDeliveryReplyImpl", 
				new MessageHandler (
					this.HandleStopDeliveryReply
				));

			handlerMethods.Add("WmqiFeatureExchangeMessageImpl", 
				new MessageHandler (
					this.HandleFeatureExchangeMessage
				));

			handlerMethods.Add("WmqiPingRequestImpl", 
				new MessageHandler (
					this.HandlePingRequest
				));

			handlerMethods.Add("WmqiPingReplyImpl", 
				new MessageHandler (
					this.HandlePingReply
				));

			// Handle subscribe reply
			handlerMethods.Add("WmqiSubscribeReplyImpl", 
				new MessageHandler (
					this.HandleSubscribeReply
				       ));

			// Handle publish reply
			handlerMethods.Add("WmqiPublishReplyImpl",
				new MessageHandler (
					this.HandlePublishReply
				));

			// Handle unsubscribe reply
			handlerMethods.Add("WmqiUnsubscribeReplyImpl", 
				new MessageHandler (
					this.HandleUnsubscribeReply
				));

			// Handle control release reply
			handlerMethods.Add("WmqiControlReleaseReplyImpl", 
				new MessageHandler (
					this.HandleControlReleaseReply
				));

			// Handle disconnect reply
			handlerMethods.Add("WmqiDisconnectReplyImpl", 
				new MessageHandler (
					this.HandleDisconnectReply
				));

			// Handle Qop update
			handlerMethods.Add("WmqiQopUpdateMessageImpl", 
				new MessageHandler (
					this.HandleQopUpdate
				));

			// Handle multicast control request
			handlerMethods.Add("WmqiMulticastControlRequestImpl", 
				new MessageHandler (
					this.HandleMulticastControlRequest
				));

			// Handle multicast control reply
			handlerMethods.Add("WmqiMulticastControlReplyImpl", 
				new MessageHandler (
					this.HandleMulticastControlReply
				));

			// Handle multicast topics update
			handlerMethods.Add("WmqiMulticastTopicsUpdateMessageImpl", 
				new MessageHandler (
					this.HandleMulticastTopicsUpdate
				));

			// Handle topic query reply
			handlerMethods.Add("WmqiTopicQueryReplyImpl", 
				new MessageHandler (
					this.HandleTopicQueryReply
				));

			// Handle Error                       
			handlerMethods.Add("WmqiErrorMessageImpl", 
				new MessageHandler (
					this.HandleError
				));

			// Handle ConnFailMessage                       
			handlerMethods.Add("WmqiConnFailMessageImpl", 
				new MessageHandler (
					this.HandleConnFailMessage
				));
		}


		/// <summary>
		/// Packet has been received on the wire.  Resets the connection
		/// monitor and hands the data off to HandleMessage.
		/// </summary>
		/// <param name="data">New data has arrived - this param is the buffer.</param>
		/// <param name="conversation">this param represents which conversation</param>
		/// <param name="state">this param represents any relevant state information</param>
		public void OnNewData(IByteBuffer data, IConversation conversation, Object state)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "OnNewData"); 
			if ( tc.DebugEnabled ) Tr.Bytes ( tc, data.ByteArray, 0, data.NumberRemaining, "Message from broker");

			try
			{
				// The monitor is reset before decoding, so any packet from the broker counts as
				// activity, even one that later fails to decode or dispatch.
				connection.ResetConnectionMonitor();
				HandleMessage(data);
			}
			catch(System.Threading.ThreadAbortException) {}

			if ( tc.EntryEnabled ) Tr.Exit ( tc, "OnNewData");
		} // end OnNewData()
		
		public void OnError(SIConnectionLostException exception, IConversation conversation, Object state)
		{
			if ( tc.EntryEnabled ) Tr.Entry ( tc, "OnError");
			// A lost connection is recorded on the connection rather than thrown on the receive
			// thread.
			connection.SetException(exception);
			if ( tc.EntryEnabled ) Tr.Exit ( tc, "OnError");
		}

		/// <summary>
		/// This routine builds a message from the input buffer and passes it
		/// onto an appropriate handler such as HandleJmsMessage().
		/// </summary>
		/// <param name="buffer">The buffer containing the encoded message.</param>
		internal void HandleMessage(IByteBuffer buffer)
		{
			try 
			{
				if ( tc.EntryEnabled ) Tr.Entry ( tc, "HandleMessage"); 

				// Decoding starts at the buffer's current position and covers only the remaining
				// bytes.
				IJsMessage msg = messageFactory.CreateInboundWmqiMessage(buffer.ByteArray, buffer.Position, buffer.NumberRemaining);
				if ( tc.DebugEnabled ) Tr.Debug ( tc, "HandleMessage ", msg);

				// get the class name of the message so we can dispatch to an approprite handler
				String className = msg.GetType().Name;
				// GetType().Name has no namespace. A missing key gives null from the Hashtable,
				// which leads to the not-understood reply below.
				MessageHandler handler = (MessageHandler) handlerMethods[className];

				// Handle JMS messages
				if (msg is IJsJmsMessage)
				{
					// JMS messages are tested first, so they never reach the handler table even if
					// their class name is registered.
					HandleJmsMessage((IJsJmsMessage)msg);
				}

				// ..or dispatch to a message handler in the hashtable
				else if(handler != null)
				{
					handler(msg);
				}

				// Anything else that we can't understand...
				else
				{
					// Any decoded message type without a handler is answered with a not-understood
					// reply, not dropped silently.
					messageSender.SendNotUnderstood();
				}

				if ( tc.EntryEnabled ) Tr.Exit ( tc, "HandleMessage");
			} 
			catch(System.Threading.ThreadAbortException) 
			{
				// The runtime re-raises ThreadAbortException at the end of this catch, so it still
				// propagates; catching it here keeps it out of the FFDC handler below.
				return;
			}
			catch(Exception exception) 
			{
				// Every other failure, including cast errors and the NotSupportedException from
				// HandleQopUpdate, is logged via FFDC and swallowed, so one bad packet does not
				// stop the receiver.
				FFDCFilter.ProcessException(exception, 
					"IBM.XMS.WMQI.RTTIncoming.HandleMessage",
					"XMS_WMQI_6", this, new Object[] { buffer });
			}
		}


		/// <summary>
		/// Hand an IWmqiConnGrantMessage to the connection.
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleConnGrantMessage(IJsMessage message)
		{
			connection.GotConnection((IWmqiConnGrantMessage)message);
		}


		/// <summary>
		/// Hand an IWmqiConnFailMessage to the connection to deliver to the app
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleConnFailMessage(IJsMessage message)
		{
			IWmqiConnFailMessage wmqiMessage = (IWmqiConnFailMessage)message;
			String exceptionMessage = nls.FormatResString("CONNECTION_FAILED_CWSWI0090",
				new Object[] { wmqiMessage.Code, wmqiMessage.Version } );
			// The failure is stored on the connection for the application instead of being thrown
			// on the receive thread.
			connection.SetException(new SIException(exceptionMessage));
		}


		/// <summary>
		/// Post the start delivery reply's track to the connection
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleStartDeliveryReply(IJsMessage message)
		{
			IWmqiStartDeliveryReply startDeliveryReply = (IWmqiStartDeliveryReply)message;
			connection.PostTrack(startDeliveryReply.Track, 0);
		}


		/// <summary>
		/// HandleFeatureExchange
		/// </summary>
		/// <param name="message">The message.</param>

		public void HandleFeatureExchangeMessage(IJsMessage message)
		{
			IWmqiFeatureExchangeMessage featureExch = (IWmqiFeatureExchangeMessage)message;
			// Query false means the broker is announcing its features, which are stored. Query
			// true is answered with a reply whose Query is false, so this side's own check treats
			// it as an answer.
			if (!featureExch.Query)
			{
				// Start of exchange - record broker's features
				connection.Features = featureExch.Features;
			}
			else
			{
				// Answer the broker's query
				IWmqiFeatureExchangeMessage reply = messageFactory.CreateFeatureExchangeMessage();
				reply.Query = false;
				connection.Send(reply.Encode(connection));
			}
		}


		/// <summary>
		/// Ping requested from broker to see we're responding... so reply pong.
		/// </summary>
		/// <param name="message">The message.</param>

		public void HandlePingRequest(IJsMessage message)
		{
			messageSender.SendPingReply();
		}


		/// <summary>
		/// A ping reply needs no handling.
		/// </summary>
		/// <param name="message">The message.</param>

		public void HandlePingReply(IJsMessage message)
		{
			// Nothing to do
		}


		/// <summary>
		/// Handle an Stop_Delivery_Reply
		/// </summary>
		/// <param name="message">The message.</param>

		public void HandleStopDeliveryReply(IJsMessage message)
		{
			IWmqiStopDeliveryReply stopDeliveryReply = (IWmqiStopDeliveryReply)message;
			connection.PostTrack(stopDeliveryReply.Track, 1);
		}


		/// <summary>
		/// Handle a Disconnect_Reply.
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleDisconnectReply(IJsMessage message)
		{
			try
			{
				IWmqiDisconnectReply disconnectReply = (IWmqiDisconnectReply)message;
				connection.PostTrack(disconnectReply.Track, 1);
			}
			catch(Exception) {} // an exception while performing a disconnect can be safely ignored
		}


		/// <summary>
		/// Handle and Subscribe_Reply.
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleSubscribeReply(IJsMessage message)
		{
			// The subscription id is taken from the reply's id.
			IWmqiSubscribeReply subscribeReply = (IWmqiSubscribeReply)message;
			int subId = subscribeReply.Id;
			// The subscription is completed before the track is posted, so it is recorded on the
			// connection by the time the track carrying its id is posted.
			connection.CompleteSubscribe(subId, subscribeReply, false);

			connection.PostTrack(subscribeReply.Track, subId);
		}


		/// <summary>
		/// Handle a QopUpdate message
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleQopUpdate(IJsMessage message)
		{
			IWmqiQopUpdateMessage qopUpdate = (IWmqiQopUpdateMessage)message;
			// Only QopCode 1 is accepted. Any other code throws; HandleMessage catches it and logs
			// it via FFDC, so the connection keeps running.
			if (qopUpdate.QopCode != 1)
			{
				throw new NotSupportedException(nls.FormatResString("QOP_NOT_SUPPORTED_CWSWI0091",
					new Object[] { qopUpdate.QopCode }));
			}
		}


		/// <summary>
		/// Handle a MulticastControlRequest message
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleMulticastControlRequest(IJsMessage message)
		{
			// A request arriving from the broker is only traced and gets no reply.
			if ( tc.DebugEnabled ) Tr.Debug(tc, "Unexpected multicast control request.");
		}


		/// <summary>
		/// Handle a MulticastControlReply message
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleMulticastControlReply(IJsMessage message)
		{
			IWmqiMulticastControlRequest request = messageFactory.CreateMulticastControlRequest();
			// The reply's payload is copied into a new request and sent back through the sender.
			request.Message = ((IWmqiMulticastControlReply)message).Message;
			messageSender.Send(request);
		}


		/// <summary>
		/// Handle a MulticastTopicsUpdate
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleMulticastTopicsUpdate(IJsMessage message)
		{
			IWmqiMulticastTopicsUpdateMessage update = 
				(IWmqiMulticastTopicsUpdateMessage)message;
			connection.UpdateTopics(update.TopicsTable);
		}


		/// <summary>
		/// Handle and Unsubscribe_Reply.
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleUnsubscribeReply(IJsMessage message)
		{
			IWmqiUnsubscribeReply unsubscribeReply = (IWmqiUnsubscribeReply)message;
			// Unlike start or stop delivery, the posted value comes from the reply's own status.
			connection.PostTrack(unsubscribeReply.Track, unsubscribeReply.URStatus);
		}


		/// <summary>
		/// Handle and Publish_Reply.
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandlePublishReply(IJsMessage message)
		{
			IWmqiPublishReply publishReply = (IWmqiPublishReply)message;
			connection.PostTrack(publishReply.Track, publishReply.Status);
		}


		/// <summary>
		/// Handle and Control_Release_Reply.
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleControlReleaseReply(IJsMessage message)
		{
			IWmqiControlReleaseReply controlReleaseReply = (IWmqiControlReleaseReply)message;
			connection.PostTrack(controlReleaseReply.Track, controlReleaseReply.Status);
		}


		/// <summary>
		/// Handle and TopicQueryReply.
		/// </summary>
		/// <param name="message">The message.</param>
		public void HandleTopicQueryReply(IJsMessage message)
		{
			IWmqiTopicQueryReply topicQueryReply = (IWmqiTopicQueryReply)message;
			connection.PostTrack(topicQueryReply.Track, 1);
		}

		/**
		 * Handle a Error.
		 * at this time, this means the broker had an error processing a request
		 * @param message the message
		 */
		public void HandleError(IJsMessage message)
		{
			IWmqiErrorMessage wmqiMessage = (IWmqiErrorMessage) message;
			String exceptionMessage = nls.FormatResString("CONNECTION_FAILED_CWSWI0092",
				new Object[] { wmqiMessage.Code, wmqiMessage.Id } );
			// A broker error is stored on the connection for the application, like a connection
			// failure.
			connection.SetException(new SIException(exceptionMessage));
		}


		/// <summary>
		/// Message comes in via the handleMessage routine. This routine will take it one step further
		/// higher in the stack: a targeted message goes to its subscription, any other
		/// message is matched against all subscriptions.
		/// </summary>
		/// <param name="message">The JMS message.</param>
		public void HandleJmsMessage(IJsJmsMessage message)
		{
			IWmqiNormalMessage jsJmsMessage = (IWmqiNormalMessage)message;
			long pubendId = 0;
			long timestamp = 0;
			bool persistent = jsJmsMessage.Persistent;

			// PubendId and Timestamp are read only for persistent messages; non-persistent ones
			// pass 0 for both.
			if (persistent)
			{
				pubendId = jsJmsMessage.PubendId;
				timestamp = jsJmsMessage.Timestamp;
			}

			// A negative Tid means the message is not targeted and is matched against all
			// subscriptions below.
			int targetId = jsJmsMessage.Tid;
            // If the message is targeted, check the client id to see whether we 
			// handle this subscription, and then run the selector match if we do.
			if (targetId >= 0)
			{
				// Try and get the subscription from the connection.
				SubscriptionInfo subInfo = (SubscriptionInfo) connection.AllSubs[targetId];
				if (subInfo == null)
				{
					// I don't handle this subscriber.
					return;
				}

				RTTMessage rttMessage = new RTTMessage(jsJmsMessage);
				// Even a targeted message must still pass the selector match, or it is dropped.
				if (match.DoesThisMatch(connection, subInfo, rttMessage))
				{
					// For a durable subscription, a targeted message is refused while GetCatchup
					// is true for this pubend. The exception reaches HandleMessage's FFDC handler.
					if (subInfo.subMode == SubscriptionMode.Durable && subInfo.GetCatchup(pubendId))
					{
						// Highly unlikely
						throw new SILimitExceededException ( nls.FormatResString("UNKNOWN_ERR_CWSWI0093",
							new Object[] { "ERR_MIN_TARGET_AFTER_CATCHUP" } ));
					}
					// The subscription and targeted flag are set before handing over, so the
					// client receives an already-matched message.
					rttMessage.subInfo = subInfo;
					rttMessage.targetted = true;
					connection.NewMessageForClient(subInfo, rttMessage);
				}
			}
			else
			{
				// Match this message against subscriptions
				RTTMessage rttMessage = new RTTMessage(jsJmsMessage);
				// Untargeted messages carry their persistence data into matching; for
				// non-persistent messages pubendId and timestamp are 0.
				match.MatchAndDeliver(connection, persistent, pubendId, timestamp, rttMessage);
			}
		}
			
	} // End of internal class RTTIncoming
} // End of namespace IBM.XMS.WMQI
