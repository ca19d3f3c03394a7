namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
	using System;
	using System.Diagnostics;
	using IBM.XMS.Core;
	using IBM.XMS.Formats.MFP;
	using IBM.XMS.SIB.JFAP;
	using IBM.XMS.Util;
	using JFAPClientCommunicator = IBM.XMS.SIB.Comms.Client.JFAPClientCommunicator;

	/// <summary>
	/// Sends the per-session JFAP commands for one proxy queue. Every request starts with the
	/// connection object id and the session id, written as two shorts. Request/reply commands then
	/// check the reply against the matching reply segment type.
	/// </summary>
	internal sealed class ConversationHelperImpl : JFAPClientCommunicator, IConversationHelper
	{
		private static readonly TraceComponent tc = Tr.Register(typeof(ConversationHelperImpl),
																	"XmsSibComms",
																	"IBM.XMS.CWSICMessages");

		/// <summary>
		/// Also handed to the base through the Conversation property in the constructor. The two
		/// must refer to the same conversation.
		/// </summary>
		private JFAP.IConversation conversation_;
		/// <summary>
		/// Zero means no session has been assigned yet. The SessionId setter accepts a non-zero
		/// value exactly once.
		/// </summary>
		private short sessionId_;
		private int connectionObjectId_;
		private short proxyQueueId_;

		public ConversationHelperImpl(JFAP.IConversation conversation, short proxyQueueId)
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "ctor()"); }
			if (tc.DebugEnabled) { Tr.Debug(tc, "ctor(): conversation = " + conversation); }
			if (tc.DebugEnabled) { Tr.Debug(tc, "ctor(): proxyQueueId = " + proxyQueueId); }
			if (conversation == null)
			{
				if (tc.DebugEnabled) { Tr.Debug(tc, "ctor(): conversation == null"); }
				throw new ArgumentNullException("conversation");
			}
			// Set the field and the base property before reading the attachment. A bad attachment
			// then fails with both already assigned.
			conversation_ = conversation;
			proxyQueueId_ = proxyQueueId;
			this.Conversation = conversation;
			
			//read the connection object id from the conversation
			ClientConversationState attachment = (ClientConversationState) conversation.Attachment;
			// The cast throws InvalidCastException if the attachment is some other type. A null
			// attachment fails on this member access with NullReferenceException.
			connectionObjectId_ = attachment.ConnectionObjectID;
			if (tc.EntryEnabled) { Tr.Exit(tc, "ctor()"); }
		}

		/// <see cref="IConversationHelper.CloseSession"/>
		public void CloseSession()
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "CloseSession()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "CloseSession(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			//Because we want to reuse this byte buffer we want to be pooling it 
			//we therefore have to release it once we are done using it.
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(4);

			// Fill in the conversation id and new session id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.Flip();

			// Blocks until the CloseConsumerSession reply arrives. The final argument is passed as
			// true for every send in this class.
			ReplyData reply = RequestReplyExchange(sendData,
													JFAPSegmentType.CloseConsumerSession,
													MessagePriority.Medium,
													true);
			try
			{
				CheckCommandCompletionStatus(reply, JFAPSegmentType.CloseConsumerSessReply);
			}
			finally
			{
				// Runs even when the completion check throws, so the reply buffer is released on
				// both normal and error completion.
				reply.data.Release();
				if (tc.EntryEnabled) { Tr.Exit(tc, "CloseSession()"); }
			}
		}

		/// <see cref="IConversationHelper.DeleteMessages"/>
		public void DeleteMessages(SIMessageHandle[] msgHandles,
                                   int tranId,
                                   MessagePriority priority)
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "DeleteMessages()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "DeleteMessages(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			if (msgHandles == null)
			{
				if (tc.DebugEnabled) { Tr.Debug(tc, "DeleteMessages(): msgHandles = null."); }
				throw new ArgumentNullException("msgHandles");
			}

			// Work out the size of the data we will be sending
			var sendDocSize = 12;
			// A 12-byte header (2 + 2 for the ids, 4 for tranId, 4 for the count) plus 16 bytes
			// per handle. For example, 3 handles need 12 + 48 = 60 bytes. An empty array sends a
			// 12-byte request with count 0.
			sendDocSize += 16 * msgHandles.Length;  // Each SIMessageHandle is 16 bytes long

			// Create and initialise the buffer
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(sendDocSize);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.WriteInt(tranId);
			sendData.WriteInt(msgHandles.Length);
			// The foreach casts each element to JsMessageHandle. Any other SIMessageHandle type
			// throws InvalidCastException, and a null element fails on the property access.
			foreach (JsMessageHandle msgHandle in msgHandles)
			{
				//Every Simessage handle must me written as a sequence of Long followed by a 
				//sequence of bytes  64 bit Message, 128 bit uuid
                sendData.WriteLong(msgHandle.SystemMessageValue);
                sendData.Write(msgHandle.SystemMessageSourceUuid.ToByteArray());
			}

			// Flip the buffer
			sendData.Flip();
			// Without a transaction the delete is fire-and-forget, so no completion status is
			// checked here. With a transaction the call waits for DeleteSetReply and throws on a
			// bad completion code.
			if (tranId == 0)
			{
				// We're deleting without a transaction.
				Send(sendData,
						JFAPSegmentType.DeleteSetNoReply,
						priority,
						true);
			}
			else
			{
			    ReplyData reply = RequestReplyExchange(sendData,
														JFAPSegmentType.DeleteSet,
														priority,
														true);
				try
				{
					CheckCommandCompletionStatus(reply, JFAPSegmentType.DeleteSetReply);
				}
				finally
				{
					reply.data.Release();
				}
			}
			if (tc.EntryEnabled) { Tr.Exit(tc, "DeleteMessages()"); }
		}

		/// <see cref="IConversationHelper.FlushConsumer"/>
		public void FlushConsumer()
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "FlushConsumer()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "FlushConsumer(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			IByteBuffer sendData = ByteBufferFactory.Instance.Make(4);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.Flip();

			ReplyData reply = RequestReplyExchange(sendData,
													JFAPSegmentType.FlushSession,
													MessagePriority.Medium,
													true);
			try
			{
				CheckCommandCompletionStatus(reply, JFAPSegmentType.FlushSessionReply);
			}
			finally
			{
				reply.data.Release();
				if (tc.EntryEnabled) { Tr.Exit(tc, "FlushConsumer()"); }
			}
		}

		/// <see cref="IConversationHelper.RequestMoreMessages"/>
		public void RequestMoreMessages(int receivedBytes, int requestedBytes)
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "RequestMoreMessages()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "RequestMoreMessages(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			// 2 + 2 bytes of ids plus two 4-byte ints: receivedBytes, then requestedBytes.
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(12);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.WriteInt(receivedBytes);
			sendData.WriteInt(requestedBytes);
			sendData.Flip();

			// Async send with immediate data flush
			Send(sendData,
					JFAPSegmentType.SendMessagesRequest,
					MessagePriority.Medium,
					true);
			if (tc.EntryEnabled) { Tr.Exit(tc, "RequestMoreMessages()"); }
		}

		/// <see cref="IConversationHelper.SendStart"/>
		public void SendStart()
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "SendStart()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "SendStart(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			IByteBuffer sendData = ByteBufferFactory.Instance.Make(4);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.Flip();

			// Async send with immediate data flush
			Send(sendData,
					JFAPSegmentType.StartSession,
					MessagePriority.Medium,
					true);
			if (tc.EntryEnabled) { Tr.Exit(tc, "SendStart()"); }
		}

		/// <see cref="IConversationHelper.ExchangeStop"/>
		public void ExchangeStop()
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "ExchangeStop()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "ExchangeStop(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			IByteBuffer sendData = ByteBufferFactory.Instance.Make(4);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.Flip();

			ReplyData reply = RequestReplyExchange(sendData,
													JFAPSegmentType.StopSession,
													MessagePriority.Medium,
													true);
			try
			{
				CheckCommandCompletionStatus(reply, JFAPSegmentType.StopSessionReply);
			}
			finally
			{
				reply.data.Release();
				if (tc.EntryEnabled) { Tr.Exit(tc, "ExchangeStop()"); }
			}
		}

		/// <see cref="IConversationHelper.SetAsynchConsumer"/>
		public void SetAsynchConsumer(AsynchConsumeMessagesCallback consumer,
										int maxActiveMessages,
										long messageLockExpiry,
										int maxBatchSize,
										IOrderingContext orderContext)
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "SetAsynchConsumer()"); }
			if (tc.DebugEnabled) { Tr.Debug(tc, "SetAsynchConsumer(): consumer = " + consumer); }
			if (tc.DebugEnabled) { Tr.Debug(tc, "SetAsynchConsumer(): maxActiveMessages = " + maxActiveMessages); }
			if (tc.DebugEnabled) { Tr.Debug(tc, "SetAsynchConsumer(): messageLockExpiry = " + messageLockExpiry); }
			if (tc.DebugEnabled) { Tr.Debug(tc, "SetAsynchConsumer(): maxBatchSize = " + maxBatchSize); }
			if (tc.DebugEnabled) { Tr.Debug(tc, "SetAsynchConsumer(): orderContext = " + orderContext); }

			//check if the session handle has alread been set
			//synchConsumeMessages adn asynchConsumeMessages share a session handle but one should have set it
			//unless the command completed either normally or with an exception
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "SetAsynchConsumer(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			// 24 bytes: four shorts (connection id, session id, ordering context, proxy queue id)
			// = 8, plus maxActiveMessages 4, messageLockExpiry 8 and maxBatchSize 4.
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(24);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			// A non-null ordering context must be an OrderingContextProxy or the cast throws. Null
			// is sent as CommsConstants.NO_ORDER_CONTEXT so the field is always present.
			if (orderContext != null)
            {
                sendData.WriteShort(((OrderingContextProxy)orderContext).Id);
            }
            else
            {
                sendData.WriteShort(CommsConstants.NO_ORDER_CONTEXT);
            }
            // The proxy queue id fixed at construction, so replies for this consumer can be tied
            // back to this queue.
            sendData.WriteShort(proxyQueueId_);
			sendData.WriteInt(maxActiveMessages);
			sendData.WriteLong(messageLockExpiry);
			sendData.WriteInt(maxBatchSize);

			sendData.Flip();

			ReplyData reply = RequestReplyExchange(sendData,
													JFAPSegmentType.RegisterAsyncConsumer,
													MessagePriority.Medium,
													true);
			//throws exception if completion code is not normal
			try
			{
				CheckCommandCompletionStatus(reply, JFAPSegmentType.RegisterAsyncConsumerReply);
			}
			finally
			{
				reply.data.Release();
				if (tc.EntryEnabled) { Tr.Exit(tc, "SetAsynchConsumer()"); }
			}
		}

		/// <see cref="IConversationHelper.SessionId"/>
		public short SessionId
		{
			set
			{
				if (tc.EntryEnabled) { Tr.Entry(tc, "SessionId.set()"); }
				// Accepted only on the first assignment of a non-zero value. Zero throws
				// ArgumentOutOfRangeException. Any later non-zero value throws
				// InvalidOperationException and leaves the first id in place.
				if (value != 0 && sessionId_ == 0)
				{
					sessionId_ = value;
				}
				else
				{
					if (value == 0)
					{
						throw new ArgumentOutOfRangeException("value", value, null);
					}
					else
					{
						InvalidOperationException toThrow = new InvalidOperationException();
						throw toThrow;
					}
				}
				if (tc.EntryEnabled) { Tr.Exit(tc, "SessionId.set()"); }
			}
		}

		/// <see cref="IConversationHelper.UnlockAll"/>
		public void UnlockAll()
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "UnlockAll()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "UnlockAlll(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			// Because we want to reuse this byte buffer we want to be pooling it
			// we therefore have to release it once we are done using it.
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(4);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.Flip();

			ReplyData reply = RequestReplyExchange(sendData,
													JFAPSegmentType.UnlockAll,
													MessagePriority.Medium,
													true);
			try
			{
				CheckCommandCompletionStatus(reply, JFAPSegmentType.UnlockAllReply);
			}
			finally
			{
				reply.data.Release();
				if (tc.EntryEnabled) { Tr.Exit(tc, "UnlockAll()"); }
			}
		}

		/// <see cref="IConversationHelper.UnsetAsynchConsumer"/>
		public void UnsetAsynchConsumer()
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "UnsetSynchConsumer()"); }

			//user must first get consumer messages with a
			//combination call to synchConsumeMessage or asynchConsumeMessage
			if (sessionId_ == 0)
			{
				if (tc.DebugEnabled) { Tr.Debug(tc, "UnsetAsynchConsumer(): sessionId_ == 0, Illegal State!"); }
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			// Because we want to reuse this byte buffer we want to be pooling it
			// we therefore have to release it once we are done using it.
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(4);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.Flip();

			ReplyData reply = RequestReplyExchange(sendData,
													JFAPSegmentType.DeregisterAsyncConsumer,
													MessagePriority.Medium,
													true);
			try
			{
				CheckCommandCompletionStatus(reply, JFAPSegmentType.DeregisterAsyncConsumerReply);
			}
			finally
			{
				reply.data.Release();
				if (tc.EntryEnabled) { Tr.Exit(tc, "UnsetAsynchConsumer()"); }
			}
		}

		/// <see cref="IConversationHelper.UnlockSet"/>
		public void UnlockSet(SIMessageHandle[] msgHandles)
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "UnlockSet()"); }
			if (sessionId_ == 0 && tc.DebugEnabled)
			{
				Tr.Debug(tc, "UnlockSet(): sessionId_ = 0.  Invalid state!");
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			if (msgHandles == null)
			{
				if (tc.DebugEnabled) { Tr.Debug(tc, "DeleteMessages(): msgHandles = null."); }
				throw new ArgumentNullException("msgHandles");
			}

			//The size of the data we will be sending is length = session id size + number of msgHandles he user wishes to
			// add to their transaction * handle size
			int sendDocSize = 8;
			// An 8-byte header (2 + 2 for the ids, 4 for the count) plus 16 bytes per handle. For
			// example, 2 handles need 8 + 32 = 40 bytes. Unlike DeleteMessages there is no
			// transaction id.
			sendDocSize += 16 * msgHandles.Length;  // Each SIMessageHandle is 16 bytes long

			// Because we want to reuse this byte buffer we want to be pooling it
			// we therefore have to release it once we are done using it.
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(sendDocSize);

			// Fill in theconversation id, session id and number of messages in tran
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.WriteInt(msgHandles.Length);

			//cycle through the messages adding their long and byte data to the send buffer
			foreach (JsMessageHandle msgHandle in msgHandles)
			{
                //Every Simessage handle must me written as a sequence of Long followed by a 
                //sequence of bytes  64 bit Message, 128 bit uuid
                sendData.WriteLong(msgHandle.SystemMessageValue);
                sendData.Write(msgHandle.SystemMessageSourceUuid.ToByteArray());
			}

			// Flip the buffer
			sendData.Flip();

			// We're unlocking as a subsequence within a transaction, so we don't need
			// to wait for a reply.
			Send(sendData,
					JFAPSegmentType.UnlockSetNoReply,
					MessagePriority.Medium,
					true);
			if (tc.EntryEnabled) { Tr.Exit(tc, "UnlockSet()"); }
		}

		/// <see cref="IConversationHelper.ExchangeResetBrowse"/>
		public void ExchangeResetBrowse()
		{
			if (tc.EntryEnabled) { Tr.Entry(tc, "ExchangeResetBrowse()"); }
			//There  must be an acive session to use this session actually use this 
			// sessionhelper to send reset command
			if (sessionId_ == 0)
			{
				if (tc.DebugEnabled) { Tr.Debug(tc, "ExchangeResetBrowse(): sessionId_ == 0, Illegal State!"); }
				InvalidOperationException toThrow = new InvalidOperationException();
				throw toThrow;
			}

			// Because we want to reuse this byte buffer we want to be pooling it
			// we therefore have to release it once we are done using it.
			IByteBuffer sendData = ByteBufferFactory.Instance.Make(4);

			// Fill in the conversation id and session Id
			sendData.WriteShort((short)connectionObjectId_);
			sendData.WriteShort(sessionId_);
			sendData.Flip();
			//Send The ResetBrowse command and wait for a reply 
			ReplyData reply = RequestReplyExchange(sendData,
													JFAPSegmentType.ResetBrowse,
													MessagePriority.Medium,
													true);
			try
			{
				CheckCommandCompletionStatus(reply, JFAPSegmentType.ResetBrowseReply);
			}
			finally
			{
				reply.data.Release();
				if (tc.EntryEnabled) { Tr.Exit(tc, "ExchangeResetBrowse()"); }
			}
		}
        #region IConversationHelper Members

        /// <summary>
        /// The obsolete SendMessagesRequest message did also act as an implicit browse start, so this had to be used
        /// first to start the browse, then it would be acceptable to send another
        /// SendMessagesRequest, this time as the browse Next. Whereas the new JFAP 8.x Start Session message has
        /// simplified things by embedding a destination address for each start and allowing you to start it as many
        /// times as you like, this helper method could be removed.
        /// The name is now a bit misleading as SendMessagesRequest can be used ar the browse nest, it was a mistake to
        /// use the name Start and also to not fix that mistake asfter the first deleveopmnet prototype was built.
        /// </summary>
        public void RequestNextMessageBatch()
        {
            if (tc.EntryEnabled) { Tr.Debug(tc, "RequestNextMessageBatch"); }
            try
            {
                // Delegates entirely to SendStart, so the same session id requirement applies and
                // no reply is awaited.
                SendStart();
            }
            finally
            {
                if (tc.EntryEnabled) { Tr.Debug(tc, "RequestNextMessageBatch"); }
            }
        }

        #endregion
    }
}
