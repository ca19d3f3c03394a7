/*
 * Forms the client side of a JFAP conversation. It stamps outgoing requests with a fresh request
 * number and an I/O priority, hands them to the attached conversation, and turns reply segments
 * into completion codes or chained exceptions. Every send or exchange goes through
 * NextRequestNumber, which calls ValidateConversationState. So Conversation must be set, and its
 * Attachment must hold an IConversationState, before any traffic; that state is fetched once and
 * then cached. InitiateCommsHandshaking builds a fixed 51-byte proposal, exchanges it as a
 * Handshake segment and then overwrites the link-level handshake properties with the server's
 * answers. Buffers come from one static factory shared by all instances.
 */
namespace IBM.XMS.SIB.Comms.Client {
    using IBM.XMS.Core;
    using IBM.XMS.SIB.JFAP;
    using IBM.XMS.Util;
    using System;

    /// <summary>
    /// This is the JFAP implementation of a client.
    /// </summary>
    internal abstract class JFAPCommunicator
    {
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        public JFAPCommunicator()
        {
            // do nothing
        }

        #endregion

        #region Constants

        /// <summary>
        /// Max message size.
        /// </summary>
        private const int MAX_MESSAGE_SIZE = 10000;

        /// <summary>
        /// Heartbeat interval
        /// </summary>
        private const short HEARTBEAT_INTERVAL = 300;

        /// <summary>
        /// Max data that can be sent as part of Handshake Transmission
        /// </summary>
        private const int MAX_TRANSMISSION_SIZE = 10000;

        /// <summary>
        /// The major version of this API which we are trying to talk to
        /// </summary>
        protected const long API_MAJOR_VERSION = 6;

        /// <summary>
        /// The minor version of this API which we are trying to talk to
        /// </summary>
        protected const long API_MINOR_VERSION = 0;

        /// <summary>
        /// Client type flag
        /// </summary>
        private const int HANDSHAKE_CLIENT = 1;

        #endregion

        #region Member Variables

        /// <summary>
        /// Trace
        /// </summary>
        private static readonly TraceComponent tc = Tr.Register(typeof(JFAPCommunicator), "XmsSibComms", "IBM.XMS.CWSICMessages");

        /// <summary>
        /// NLS helper
        /// </summary>
        private static readonly NLSHelper nls = tc.NLSHelper;

        /// <summary>
        /// Byte buffer creation factory for data
        /// </summary>
        private static IByteBufferFactory bufferFactory_ = ByteBufferFactory.Instance;

        /// <summary>
        /// Conversation connection state
        /// </summary>
        private IConversationState convState_;

        /// <summary>
        /// The connection's conversation
        /// </summary>
        private IConversation conv_;

        #endregion

        #region Properties

        /// <summary>
        /// Gets / Sets the conversation.
        /// </summary>
        public IConversation Conversation
        {
            // Returns the conversation exactly as set, with no validation, so it is null until a
            // caller assigns it.
            get { return conv_; }
            // Replacing the conversation does not clear convState_, so state already cached by
            // ValidateConversationState from an earlier conversation stays in use.
            set { conv_ = value; }
        }

        /// <summary>
        /// Gets/sets the connection object ID.
        /// </summary>
        protected int ConnectionObjectId
        {
            get
            {
                // Validation may lazily load convState_ from the conversation's Attachment and
                // throws if either is missing, so this getter fails until the conversation is
                // wired up.
                ValidateConversationState();
                return convState_.ConnectionObjectID;
            }
            set 
            {
                ValidateConversationState();
                // The id is kept on the conversation state object, not on this instance.
                convState_.ConnectionObjectID = value;
            } 
        }

        /// <summary>
        /// Gets / sets the associated comms connection.
        /// </summary>
        protected ICommsConnection CommsConnection
        {
            get
            {
                ValidateConversationState();
                // Same lazy validation as ConnectionObjectId; the connection is held on the
                // conversation state.
                return convState_.CommsConnection;
            }
            set
            {
                ValidateConversationState();
                convState_.CommsConnection = value;
            }
        }

        /// <summary>
        /// Sets the associated SICore connection.
        /// </summary>
        protected ISICoreConnection ISICoreConnection
        {
            set
            {
                ValidateConversationState();
                // Write-only; validation runs first, so setting it before the conversation has an
                // attachment throws InvalidOperationException.
                convState_.ISICoreConnection = value;
            }
        }

        #endregion

        #region Abstract methods

        /// <summary>
        /// Creates conversation state.
        /// </summary>
        protected abstract void CreateConversationState();

        #endregion

        /// <summary>
        /// Sends data and waits for the reply.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="sendSegType">The segment type.</param>
        /// <param name="priority">The request priority.</param>
        /// <param name="canPoolOnReceive">If it can pool on receive.</param>
        /// <returns>Reply data.</returns>
        protected ReplyData RequestReplyExchange(IByteBuffer data, JFAPSegmentType sendSegType, MessagePriority priority, bool canPoolOnReceive)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RequestReplyExchange() ");

            // A null buffer is rejected before a request number is taken, so a failed call
            // consumes no number.
            if (data == null)
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "RequestReplyExchange(): data is null.");

                throw new ArgumentNullException("data", "data is null.");
            }

            // Taking the number validates the conversation state first; this is where a missing
            // conversation or attachment surfaces as an exception.
            ushort requestNumber = NextRequestNumber();

            if (tc.DebugEnabled)
                Tr.Debug(tc, "RequestReplyExchange segment conversation id: " + conv_.Id + " " + sendSegType.ToString() + " - " + sendSegType.ToString("D") + " (0x" + sendSegType.ToString("X") + ") using request number " + requestNumber);

            // The priority reaches the conversation as a plain numeric cast to IoPriority. Callers
            // check the returned segment type with GetCommandCompletionCode or
            // CheckCommandCompletionStatus.
            ReplyData reply = conv_.RequestReplyExchange(data, sendSegType, requestNumber, MapMessagePriorityToIoPriority(priority), canPoolOnReceive);

            // The reply is only inspected here for tracing; this method does not check its segment
            // type.
            if (tc.DebugEnabled)
                Tr.Debug(tc, "RequestReplyExchange completed successfully. Segment returned " + reply.segmentType.ToString() + " - " + reply.segmentType.ToString("D") + " (0x" + reply.segmentType.ToString("X") + ")");

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RequestReplyExchange() ");

            return reply;
        }

        /// <summary>
        /// Sends data and waits for the reply.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="sendSegType">The segment type.</param>
        /// <param name="priority">The request priority.</param>
        /// <param name="canPoolOnReceive">If it can pool on receive.</param>
        /// <returns>Reply data.</returns>
        protected ReplyData RequestReplyExchange(IByteBuffer[] data, JFAPSegmentType sendSegType, MessagePriority priority, bool canPoolOnReceive)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RequestReplyExchange() ");

            // data is null
            if (data == null)
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "RequestReplyExchange(): data is null.");

                throw new ArgumentNullException("data", "data is null.");
            }

            // Array overload with the same flow as the single-buffer version: one request number
            // covers the whole array of buffers.
            ushort requestNumber = NextRequestNumber();

            if (tc.DebugEnabled)
                Tr.Debug(tc, "RequestReplyExchange segment conversation id: " + conv_.Id + " " + sendSegType.ToString() + " - " + sendSegType.ToString("D") + " (0x" + sendSegType.ToString("X") + ") using request number " + requestNumber);

            // The whole array goes to the conversation in one exchange, so the reply answers all
            // the buffers together.
            ReplyData reply = conv_.RequestReplyExchange(data, sendSegType, requestNumber, MapMessagePriorityToIoPriority(priority), canPoolOnReceive);

            if (tc.DebugEnabled)
                Tr.Debug(tc, "RequestReplyExchange completed successfully. Segment returned " + reply.segmentType.ToString() + " - " + reply.segmentType.ToString("D") + " (0x" + reply.segmentType.ToString("X") + ")");

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RequestReplyExchange() ");

            return reply;
        }

        /// <summary>
        /// Sends data without waiting for a reply.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="segmentType">The segment type.</param>
        /// <param name="priority">The request priority.</param>
        /// <param name="canPoolOnReceive">If it can pool on receive.</param>
        protected void Send(IByteBuffer data, JFAPSegmentType segmentType, MessagePriority priority, bool canPoolOnReceive)
        {          

            if (tc.EntryEnabled)
                Tr.Entry(tc, "Send() ");

            // Checked before a request number is consumed.
            if (data == null)
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Send(): data is null.");

                throw new ArgumentNullException("data", "data is null.");
            }


            // One-way sends also draw from the conversation state's request-number sequence, so
            // sends and exchanges share one numbering.
            ushort requestNumber = NextRequestNumber();

            if (tc.DebugEnabled)
                Tr.Debug(tc, "Send segment conversation id: " + conv_.Id + " " + segmentType.ToString() + " - " + segmentType.ToString("D") + " (0x" + segmentType.ToString("X") + ") using request number " + requestNumber);

            // The last three arguments are passed as null; the method returns once the
            // conversation's Send returns, and there is no reply to check.
            conv_.Send(data, segmentType, requestNumber, MapMessagePriorityToIoPriority(priority), canPoolOnReceive, null, null, null);

            if (tc.DebugEnabled)
                Tr.Debug(tc, "Send completed successfully. ");


            if (tc.EntryEnabled)
                Tr.Exit(tc, "Send() ");
        }

        /// <summary>
        /// Sends data without waiting for a reply.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="segmentType">The segment type.</param>
        /// <param name="priority">The request priority.</param>
        /// <param name="canPoolOnReceive">If it can pool on receive.</param>
        protected void Send(IByteBuffer[] data, JFAPSegmentType segmentType, MessagePriority priority, bool canPoolOnReceive)
        {           

            if (tc.EntryEnabled)
                Tr.Entry(tc, "Send() ");

            // data is null
            if (data == null)
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Send(): data is null.");

                throw new ArgumentNullException("data", "data is null.");
            }

            // Array overload: one request number covers every buffer in the array.
            ushort requestNumber = NextRequestNumber();

            if (tc.DebugEnabled)
                Tr.Debug(tc, "Send segment conversation id: " + conv_.Id + " " + segmentType.ToString() + " - " + segmentType.ToString("D") + " (0x" + segmentType.ToString("X") + ") using request number " + requestNumber);

            // Same one-way call as the single-buffer overload, with the last three arguments null.
            conv_.Send(data, segmentType, requestNumber, MapMessagePriorityToIoPriority(priority), canPoolOnReceive, null, null, null);

            if (tc.DebugEnabled)
                Tr.Debug(tc, "Send completed successfully. ");


            if (tc.EntryEnabled)
                Tr.Exit(tc, "Send() ");
        }

        /// <summary>
        /// Gets command completion code.
        /// </summary>
        /// <param name="segmentType">Expected segment type.</param>
        /// <param name="replyData">Reply data.</param>
        /// <returns>Command completion code.</returns>
        protected CompletionCode GetCommandCompletionCode(JFAPSegmentType segmentType, ReplyData replyData)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "GetCommandCompletionCode() ");

            CompletionCode completionCode;
            // Three outcomes: a matching type means success, an Exception segment carries its code
            // in the payload, and any other type is treated as a broken connection.
            JFAPSegmentType receivedType = replyData.segmentType;
            if (receivedType == segmentType)
            {
                completionCode = CompletionCode.NoException;
            }
            else if (receivedType == JFAPSegmentType.Exception)
            {
                // The position is saved and restored so that GetException can later parse the same
                // payload from its start. Without the restore, it would begin two shorts in and
                // misread the exception count.
                int positionbefore = replyData.data.Position;
                // The first short (the count GetException reads) is skipped and the second is
                // taken as the completion code. GetException later skips this same short as the
                // first entry's leading value.
                replyData.data.ReadShort();
                completionCode = (CompletionCode)replyData.data.ReadShort();
                replyData.data.Position = positionbefore;
            }
            else
            {
                string expected = segmentType.ToString("D") + " (0x" + segmentType.ToString("X") + ")";
                string received = receivedType.ToString("D") + "(0x" + receivedType.ToString("X") + ")";
                // A mismatched segment is reported as a lost connection rather than as a command
                // failure.
                throw new SIConnectionLostException("JFAP Segment mismatch exception, expected: " + expected + "received: " + received);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "GetCommandCompletionCode() ");

            return completionCode;
        }

        /// <summary>
        /// Checks the command completion status from flowed data.
        /// </summary>
        /// <param name="reply">Reply.</param>
        /// <param name="expected">Expected segment type.</param>
        protected void CheckCommandCompletionStatus(ReplyData reply, JFAPSegmentType expected)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "CheckCommandCompletionStatus()");

            // A segment mismatch throws from inside GetCommandCompletionCode, so only an Exception
            // segment can reach the branch below.
            CompletionCode completionCode = GetCommandCompletionCode(expected, reply);
            if (completionCode != CompletionCode.NoException)
            {
                // The payload position was restored, so GetException reads from its first short.
                // Releasing the reply buffer is left to the caller.
                throw GetException(reply.data, completionCode);
            }
            else
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "CheckCommandCompletionStatus(): No exception.");
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "CheckCommandCompletionStatus()");
        }

        #region Exception handling

        /// <summary>
        /// Parses a single exception.
        /// </summary>
        /// <param name="bytes">The bytes containing the exception.</param>
        /// <param name="exceptionType">The type of exception.</param>
        /// <returns>The parsed exception.</returns>
        private static Exception ParseSingleException(IByteBuffer bytes, CompletionCode exceptionType)
        {
            DataId fieldId = (DataId)0;
            int reason = 0;
            string probeId = null;
            string message = null;
            CommsString cstring = null;

            // Layout: a field count, then for each field a short id followed by that field's own
            // encoding.
            short nFields = bytes.ReadShort();
            Exception exception = null;

            // Only Message, ProbeId and Reason are decoded; a repeated id overwrites the earlier
            // value.
            for (int j = 0; j < nFields; j++)
            {
                fieldId = (DataId)bytes.ReadShort();

                switch (fieldId)
                {
                    case DataId.Message:
                        // One CommsString is created on first need and reused for both string
                        // fields; its String is read into message or probeId right after each
                        // decode.
                        if (cstring == null)
                            cstring = new CommsString();

                        cstring.Decode(bytes);
                        message = cstring.String;
                        break;
                    case DataId.ProbeId:
                        if (cstring == null)
                            cstring = new CommsString();

                        cstring.Decode(bytes);
                        probeId = cstring.String;
                        break;
                    case DataId.Reason:
                        // A short precedes the int reason and is skipped.
                        bytes.ReadShort();
                        reason = bytes.ReadInt();
                        break;
                }
            }

            // With a probe id, the message is rebuilt from a resource string holding both message
            // and probe id; without one, the raw message is kept.
            if (probeId != null)
            {
                message = nls.FormatResString("CORE_EXCEPTION_CWSCO8007", message, probeId);
            }

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, string.Format("GetException(): Exception Id, Message, ProbeId, Reason = ({0}, {1}, {2}, {3})", exceptionType, message, probeId, reason));
            }

            // The type comes from the completion code passed in, not from the bytes, so every
            // exception in one reply gets the same type.
            switch (exceptionType)
            {
                case CompletionCode.AuthenticationException:
                    exception = new SIAuthenticationException(message);
                    break;
                case CompletionCode.ConnectionDroppedException:
                    exception = new SIConnectionDroppedException(message);
                    break;
                case CompletionCode.ConnectionLostException:
                    exception = new SIConnectionLostException(message);
                    break;
                case CompletionCode.ConnectionUnavailableException:
                    exception = new SIConnectionUnavailableException(message);
                    break;
                case CompletionCode.DestinationLockedException:
                    exception = new SIDestinationLockedException(message);
                    break;
                case CompletionCode.DiscriminatorSyntaxException:
                    exception = new SIDiscriminatorSyntaxException(message);
                    break;
                case CompletionCode.DurableSubscriptionAlreadyExistsException:
                    exception = new SIDurableSubscriptionAlreadyExistsException(message);
                    break;
                case CompletionCode.DurableSubscriptionMismatchException:
                    exception = new SIDurableSubscriptionMismatchException(message);
                    break;
                case CompletionCode.DurableSubscriptionNotFoundException:
                    exception = new SIDurableSubscriptionNotFoundException(message);
                    break;
                case CompletionCode.InsufficientDataForFactoryTypeException:
                    exception = new SIInsufficientDataForFactoryTypeException(message);
                    break;
                case CompletionCode.InvalidDestinationPrefixException:
                    exception = new SIInvalidDestinationPrefixException(message);
                    break;
                case CompletionCode.LimitExceededException:
                    exception = new SILimitExceededException(message);
                    break;
                case CompletionCode.NotAuthorizedException:
                    exception = new SINotAuthorizedException(message);
                    break;
                case CompletionCode.SelectorSyntaxException:
                    exception = new SISelectorSyntaxException(message);
                    break;
                case CompletionCode.SessionDroppedException:
                    exception = new SISessionDroppedException(message);
                    break;
                case CompletionCode.SessionUnavailableException:
                    exception = new SISessionUnavailableException(message);
                    break;
                case CompletionCode.TemporaryDestinationNotFoundException:
                    exception = new SITemporaryDestinationNotFoundException(message);
                    break;
                case CompletionCode.RollbackException:
                    exception = new SIRollbackException(message);
                    break;
                case CompletionCode.ResourceException:
                    exception = new SIResourceException(message);
                    break;
                case CompletionCode.NotPossibleInCurrentConfigurationException:
                    exception = new SINotPossibleInCurrentConfigurationException(message);
                    break;
                case CompletionCode.IncorrectCallException:
                    exception = new SIIncorrectCallException(message);
                    break;
                case CompletionCode.ErrorException:
                    exception = new SIErrorException(message);
                    break;
                // Unknown codes become a plain SIException, with the message wrapped in a resource
                // string.
                default:
                    message = nls.FormatResString("UNKNOWN_CORE_EXCP_SICO8002", message);
                    exception = new SIException(message);
                    break;
            }

            return exception;
        }

        /// <summary>
        /// Parses flowed data to create an exception.
        /// </summary>
        /// <param name="bytes">Flowed data.</param>
        /// <param name="exceptionType">Exception type.</param>
        /// <returns>The exception.</returns>
        public static Exception GetException(IByteBuffer bytes, CompletionCode exceptionType)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "GetException()");

            // The payload starts with the exception count. Each entry then begins with one short
            // that is skipped before its fields.
            int noOfExceptions = bytes.ReadShort();

            // With a count of zero the array is empty, and returning exceptions[0] raises
            // IndexOutOfRangeException.
            Exception[] exceptions = new Exception[noOfExceptions];

            for (int i = 0; i < noOfExceptions; i++)
            {
                bytes.ReadShort(); // skip the length
                // ParseSingleException leaves the buffer after the fields it decoded, where the
                // next entry's leading short is expected.
                exceptions[i] = ParseSingleException(bytes, exceptionType);
            }

            // chain all the exceptions as linked list before returning
            for (int i = noOfExceptions - 2; i >= 0; i--)
            {
                // Create a new exception with the same message and of the same type.
                exceptions[i] = (Exception)Activator.CreateInstance(exceptions[i].GetType(), exceptions[i].Message, exceptions[i + 1]);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "GetException()");

            // exceptions[0] heads the chain. With three entries, index 1 is rebuilt with index 2
            // as its inner exception, then index 0 with the rebuilt index 1, giving 0→1→2. The
            // rebuild uses Activator with (message, inner), so each exception type here needs that
            // constructor.
            return exceptions[0];
        }

        #endregion

        public static MessagePriority MapSIBusMsgPriorityToJFapMessagePriority(int siBusMsgPriority)
        {
            MessagePriority requestedPriority;
            // Values 2 to 11 are cast straight to MessagePriority; larger values clamp to High and
            // smaller ones to Low. For example, 7 stays 7, 15 becomes High and 0 becomes Low.
            if (siBusMsgPriority >= 2 && siBusMsgPriority <= 11)
            {
                requestedPriority = (MessagePriority)siBusMsgPriority;
            }
            else
            {
                if (siBusMsgPriority > 11)
                    requestedPriority = MessagePriority.High;
                else
                    requestedPriority = MessagePriority.Low;
            }

            return requestedPriority;
        }

        /// <summary>
        /// Maps a MessagePriority to an Io priority
        /// </summary>
        /// <param name="msgPriority">Message Priority</param>
        /// <returns>IO Priority</returns>
        public static IoPriority MapMessagePriorityToIoPriority(MessagePriority msgPriority)
        {
            // A direct numeric cast: a MessagePriority of value n becomes the IoPriority of value
            // n.
            return (IoPriority)msgPriority;
        }

        /// <summary>
        /// Byte buffer allocation helper.
        /// </summary>
        /// <param name="size">Size.</param>
        /// <returns>Newly created buffer containing specified amount of memory.</returns>
        protected IByteBuffer GetByteBuffer(int size)
        {
            // Allocates from the static factory shared by every instance.
            return bufferFactory_.Make(size);
        }

        /// <summary>
        /// Wraps an existing buffer.
        /// </summary>
        /// <param name="data">Data to buffer.</param>
        /// <returns>Buffer</returns>
        protected IByteBuffer WrapInByteBuffer(byte[] data)
        {
            // Builds a buffer around an existing byte array through the same shared factory.
            return bufferFactory_.Make(data);
        }

        /// <summary>
        /// Returns a buffer to the pool manager.
        /// </summary>
        /// <param name="buf">Buffer.</param>
        protected void ReturnBuffer(IByteBuffer buf)
        {
            // InitiateCommsHandshaking calls this in its finally block to hand the reply buffer
            // back to the factory.
            bufferFactory_.Release(buf);
        }

        /// <summary>
        /// Gets the next request number.
        /// </summary>
        /// <returns>Request number.</returns>
        private ushort NextRequestNumber()
        {
            // Every send path comes through here, so validation runs before each request.
            ValidateConversationState();
            // The sequence lives on the conversation state, so numbering continues across calls
            // that share the same state.
            return convState_.NextRequestNumber();
        }

        /// <summary>
        /// Validates the conversation state.
        /// </summary>
        private void ValidateConversationState()
        {
            // A missing conversation is reported as NullReferenceException with a resource
            // message.
            if (conv_ == null)
            {
                throw new NullReferenceException(nls.FormatResString("NO_CONVERSATION_SICO1008"));
            }
            // The state is looked up only once; after that the cached value is used without
            // re-reading the Attachment.
            if (convState_ == null)
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "No conversation state found, get one.");

                // The attachment is cast directly, so an attachment of another type raises
                // InvalidCastException.
                convState_ = (IConversationState)conv_.Attachment;
                if (convState_ == null)
                {
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "No conversation state found.");

                    throw new InvalidOperationException(nls.FormatResString("NO_CONVERSATION_STATE_SICO1009"));
                }
            }
        }

        /// <summary>
        /// Performs comms handshaking.
        /// </summary>
        protected void InitiateCommsHandshaking()
        {
            if (tc.DebugEnabled)
                Tr.Entry(tc, "InitiateCommsHandshaking");

            // Both attachments are read and cast directly here, not through
            // ValidateConversationState, so this line does not fill convState_. The request
            // exchange below still validates.
            IHandshakeProperties handshakeProperties = ((ILinkLevelState)Conversation.LinkLevelAttachment).HandshakeProperties;
            ICommsConnection commsConnection = ((IConversationState)Conversation.Attachment).CommsConnection;
            // connectionInfo is used only in the FAP level error message.
            string connectionInfo = "Unknown";
            if (commsConnection != null)
                connectionInfo = commsConnection.ConnectionInfo;

            // 51 is exactly the bytes written below: 1 for the client type, 6 for product version,
            // 6 for FAP level, 12 for message size (an 8-byte long), 8 for transmission size, and
            // 6 each for heartbeat, capabilities and product id. 1+6+6+12+8+6+6+6 = 51, so a field
            // size change needs this updated.
            int dataLength = 51;
            IByteBuffer data = GetByteBuffer(dataLength);

            //1. Client Type
            data.Write((byte)HANDSHAKE_CLIENT);

            //2. Product Version
            byte majorVersion = (byte)API_MAJOR_VERSION;
            byte minorVersion = (byte)API_MINOR_VERSION;
            // Each property is written as a short id, then a short length equal to the value's
            // byte count, then the value.
            data.WriteShort((short)HandshakeProperties.ProductVersion);
            data.WriteShort(2);
            data.Write(majorVersion);
            data.Write(minorVersion);
            // The proposed values are stored locally first; the server's reply below overwrites
            // them field by field.
            handshakeProperties.MajorVersion = majorVersion;
            handshakeProperties.MinorVersion = minorVersion;

            //3. FAP Level - use version 2.
            data.WriteShort((short)HandshakeProperties.FAPLevel);
            data.WriteShort(2);
            data.WriteShort(VersionDefs.CURRENT_FAP_VERSION);
            // The client proposes its current FAP version; the reply may accept it or a lower one.
            handshakeProperties.FAPLevel = VersionDefs.CURRENT_FAP_VERSION;

            //4. Message size - use 10K.
            data.WriteShort((short)HandshakeProperties.MaxMessageSize);
            data.WriteShort(8);
            // Sent as an 8-byte long, although the constant is an int; the reply is read back with
            // ReadLong.
            data.WriteLong(MAX_MESSAGE_SIZE);
            handshakeProperties.MaxMessageSize = MAX_MESSAGE_SIZE;

            //5. Transmission size - use 10K.
            data.WriteShort((short)HandshakeProperties.MaxTransmissionSize);
            data.WriteShort(4);
            data.WriteInt(MAX_TRANSMISSION_SIZE);
            handshakeProperties.MaxTransmissionSize = MAX_TRANSMISSION_SIZE;

            //6. Heartbeat interval - use value in worker properties file (default set to 300 secs).
            data.WriteShort((short)HandshakeProperties.HeartbeatInterval);
            data.WriteShort(2);
            // The interval is looked up from configuration with HEARTBEAT_INTERVAL passed as the
            // fallback.
            short hbInt = ConfigFileDefs.GetHeartBeatInterval(HEARTBEAT_INTERVAL);

            if (tc.DebugEnabled)
                Tr.Debug(tc, "InitiateCommsHandshaking(): Heartbeat interval = " + hbInt);

            data.WriteShort(hbInt);
            handshakeProperties.HeartbeatInterval = hbInt;

            //7. Capabilities - use valid cap set.
            data.WriteShort((short)HandshakeProperties.Capabilities);
            data.WriteShort(2);
            // The proposed capability set is stored too, and is later replaced by the server's
            // set.
            data.WriteShort(CapabilityDefs.CAPABILITIES_FAP_VERSION_2);

            handshakeProperties.Capabilities = CapabilityDefs.CAPABILITIES_FAP_VERSION_2;

            //8. ProductId.
            data.WriteShort((short)HandshakeProperties.ProductId);
            data.WriteShort(2);
            data.WriteShort((short)ProductId.DotNet);
            // Marks this client as the .NET product in the proposal; the server's id replaces it
            // on reply.
            handshakeProperties.ProductId = ProductId.DotNet;

            // Flip ends writing so that the exchange sends the 51 bytes just written.
            data.Flip();

            // The exchange happens before the try, so if it throws, no reply buffer exists for the
            // finally block to release.
            ReplyData reply = RequestReplyExchange(data, JFAPSegmentType.Handshake, MessagePriority.Medium, true);
            try
            {
                // Throws for an Exception segment or a mismatched segment; any SIException from
                // here on is rewrapped by the catch below.
                CheckCommandCompletionStatus(reply, JFAPSegmentType.Handshake);

                data = reply.data;
                // The first reply byte must echo the client type 1.
                byte connectionType = data.Read();
                if (connectionType != HANDSHAKE_CLIENT)
                {
                    if (tc.EntryEnabled)
                        Tr.Debug(tc, "Unexpected connection type returned - " + connectionType);

                    throw new SIConnectionLostException(nls.FormatResString("UNABLE_TO_NEGOTIATE_CONNECTION_SICO1023"));
                }

                // Parse the message
                // This just enumerates through and decodes the handshaking send by the server
                while (data.Remaining)
                {
                    // The reply is parsed as id, length, value triples until no bytes remain, and
                    // any unknown id throws.
                    HandshakeProperties fieldId = (HandshakeProperties)data.ReadShort();
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "fieldId = " + fieldId);
                    switch (fieldId)
                    {
                        case HandshakeProperties.ProductVersion:
                            data.ReadShort(); // skip length
                            majorVersion = (byte)data.Read();
                            minorVersion = (byte)data.Read();

                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "Server Product versions " + majorVersion + minorVersion);

                            handshakeProperties.MajorVersion = majorVersion;
                            handshakeProperties.MinorVersion = minorVersion;
                            break;
                        case HandshakeProperties.FAPLevel:
                            data.ReadShort(); // skip  length
                            short fapVersion = data.ReadShort();
                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "Negotiated FAP Level " + fapVersion);

                            // A server FAP level above the client's current one is refused; an
                            // equal or lower level is accepted and stored.
                            if (fapVersion > VersionDefs.CURRENT_FAP_VERSION)
                            {
                                // This is the only error message here that carries the connection
                                // info.
                                throw new SIConnectionLostException(nls.FormatResString("UNABLE_TO_NEGOTIATE_CONNECTION_SICO1023", connectionInfo));
                            }
                            handshakeProperties.FAPLevel = fapVersion;
                            break;
                        case HandshakeProperties.MaxMessageSize:
                            data.ReadShort(); // skip length
                            long msgSize = data.ReadLong();
                            // The smaller of the two sizes is kept: a server offering 65536 leaves
                            // 10000, and one offering 4096 gives 4096.
                            handshakeProperties.MaxMessageSize = Math.Min(msgSize, MAX_MESSAGE_SIZE);

                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "Negotiated Message Size " + msgSize);

                            break;
                        case HandshakeProperties.MaxTransmissionSize:
                            data.ReadShort(); // skip length
                            int transmissionSize = data.ReadInt();
                            // Same clamp as the message size; for example, a server offering 32768
                            // leaves 10000.
                            handshakeProperties.MaxTransmissionSize = Math.Min(transmissionSize, MAX_TRANSMISSION_SIZE);

                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "Negotiated Transmission Size " + transmissionSize);

                            break;
                        case HandshakeProperties.HeartbeatInterval:
                            data.ReadShort(); // skip length
                            // The server's heartbeat value is read only to move past it; the
                            // stored interval comes from the configured hbInt. A non-zero hbInt is
                            // raised to at least 300, so a configured 120 becomes 300, while 0
                            // leaves the earlier value. The conversation receives hbInt unchanged.
                            data.ReadShort();
                            if (hbInt != 0)
                            {
                                handshakeProperties.HeartbeatInterval = Math.Max(hbInt, HEARTBEAT_INTERVAL);
                            }

                            Conversation.HeartbeatInterval = hbInt;
                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "Negotiated Heartbeat Interval " + hbInt);
                            break;
                        case HandshakeProperties.Capabilities:
                            data.ReadShort();
                            short caps = data.ReadShort();
                            // The server's capabilities replace the proposed set; the FAP level 1
                            // masking after the try then acts on these.
                            handshakeProperties.Capabilities = caps;

                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "Negotiated Capabilitiy Info. " + caps);
                            break;
                        case HandshakeProperties.ProductId:
                            data.ReadShort(); // skip length
                            // The server's product id replaces the DotNet value stored with the
                            // proposal.
                            ProductId productId = (ProductId)data.ReadShort();
                            if (tc.DebugEnabled)
                            {
                                string debugMsg = string.Format("InitiateCommsHandshaking(): Server product id {0} = {1}", productId, productId.ToString("D"));
                                Tr.Debug(tc, debugMsg);
                            }

                            handshakeProperties.ProductId = productId;
                            handshakeProperties.ProductId = productId;
                            break;
                        default:
                            if (tc.DebugEnabled)
                                Tr.Debug(tc, "Unrecognized handshake property!");

                            // An unrecognized id is reported as a lost connection and then passes
                            // through the catch below.
                            throw new SIConnectionLostException(nls.FormatResString("INVALID_PROP_SICO8009", fieldId));
                    }
                }
            }
            catch (SIException e)
            {
                // Any SIException raised in the try is passed to FFDC and replaced by a new
                // SIConnectionLostException whose message includes it.
                FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.JFAPCommunicator.InitiateCommsHandshaking", "XMS_JFAP_10", this);
                throw new SIConnectionLostException(nls.FormatResString("UNKNOWN_CORE_EXCP_SICO8002", e));
            }
            finally
            {
                // Releases the reply buffer whether parsing succeeds or throws.
                ReturnBuffer(reply.data);
            }

            // Applied after parsing, so it acts on the capabilities the server returned; at other
            // FAP levels they are kept as received.
            if (handshakeProperties.FAPLevel == 1)
            {
                // Clear the capability bits not available at FAP level 1.
                handshakeProperties.Capabilities &= ~0x38;
            }

            // Traces the final negotiated values.
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "InitiateCommsHandshaking(): MajorVersion = " + handshakeProperties.MajorVersion);
                Tr.Debug(tc, "InitiateCommsHandshaking(): MinorVersion = " + handshakeProperties.MinorVersion);
                Tr.Debug(tc, "InitiateCommsHandshaking(): FAPLevel = " + handshakeProperties.FAPLevel);
                Tr.Debug(tc, "InitiateCommsHandshaking(): MaxMessageSize = " + handshakeProperties.MaxMessageSize);
                Tr.Debug(tc, "InitiateCommsHandshaking(): MaxTransmissionSize = " + handshakeProperties.MaxTransmissionSize);
                Tr.Debug(tc, "InitiateCommsHandshaking(): HeartbeatInterval = " + handshakeProperties.HeartbeatInterval);
                Tr.Debug(tc, "InitiateCommsHandshaking(): Capabilities = " + handshakeProperties.Capabilities);
                Tr.Debug(tc, "InitiateCommsHandshaking(): ProductId = " + handshakeProperties.ProductId);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "InitiateCommsHandshaking");
        }
    }
}
