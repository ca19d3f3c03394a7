/*
 * Receives the data segments that arrive on a client conversation and sends each one to a handler
 * chosen by its segment type. Async, browse and proxy messages have their headers parsed, and
 * their buffer is handed to the proxy queue found through the conversation's
 * ClientConversationState. Events are turned into listener callbacks. Connection info builds a
 * ConnectionProxy, and schemas go to the WPM CompHandshake. ProcessConnectionInfo stores that
 * ConnectionProxy as the conversation's ISICoreConnection, and OnError and ProcessEvent read it
 * back later to reach the connection listeners.
 */
namespace IBM.XMS.SIB.Comms.Client
{
    using System;
    using IBM.XMS.Core;
    using IBM.XMS.Util;
    using IBM.XMS.SIB.JFAP;
    using IBM.XMS.SIB.Comms.Client.ProxyQueue;
    using IBM.XMS.Formats.MFP;


/**
* This implements the JFAP IReceiveListener interface. It receives the
* messages coming from the ME which are associated with message processing.
* The comm layer will call the receiveListener when a message is received.
*
*/
    internal class ProxyReceiveListener : IConversationReceiveListener
    {
    /** Trace */
        private static readonly TraceComponent tc = Tr.Register(
            typeof(ProxyReceiveListener),
            "XmsSibComms",
            "IBM.XMS.CWSICMessages");

    /** Message Resource Bundle */
        private static readonly NLSHelper nls = tc.NLSHelper;




        /// <summary>
        /// Always returns null, so no reply buffer is supplied when a segment with a bad eye
        /// catcher arrives.
        /// </summary>
        public IByteBuffer OnBadEyeCatcherReceived()
        {
            return null;
        }

        /// <summary>
        /// Entry point for every inbound segment. Message segments hand their buffer on to a proxy
        /// queue. Event, connection info and schema segments are read in place here, and their
        /// buffer is released afterwards only when it came from a pool. An unknown type closes the
        /// conversation. requestNumber, priority, partOfExchange and state are only written to
        /// trace.
        /// </summary>
        public void OnNewData
        (
            IByteBuffer data,
            JFAPSegmentType segmentType,
            ushort requestNumber,
            IoPriority priority,
            IConversation conversation,
            bool pooledBufferHint,
            bool partOfExchange,
            Object state
        )
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "OnNewData() ");
            if (tc.DebugEnabled)
            {

                String s = String.Format("OnNewData() : Params : data = {0}, segmentType = {1}, requestNumber = {2}, priority = {3}, pooledBufferHint = {4}, partOfExchange = {5}, conversation = {6}",
                                                (data == null ? null : data.ToString()), segmentType, requestNumber, priority, pooledBufferHint, partOfExchange, conversation);
                Tr.Debug(tc, s);
            }

            // By default, we will release the IByteBuffer. The only exception to this is when we are browsing.
            bool releaseByteBuffer = true;

            switch (segmentType)
            {
                case JFAPSegmentType.AsyncMessage:
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : Received an Async Message");
                        // ProcessMessage passes this buffer to IProxyQueue.Put, so it is not
                        // released below and the queue side takes it over.
                        releaseByteBuffer = false;
                        // Passing true for asyncMessage makes ProcessMessage read the extra
                        // last-in-batch short. enableReadAhead is only traced there.
                        ProcessMessage(data, true, false, conversation);
                        break;
                    }

                case JFAPSegmentType.BrowseMessage:
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : Receive a Browse Message");
                        releaseByteBuffer = false;
                        // Browse messages carry no last-in-batch field, so lastInBatch stays false
                        // and the header is one short shorter than an async one.
                        ProcessMessage(data, false, true, conversation);
                        break;
                    }

                case JFAPSegmentType.ProxyMessage:
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : Received a Proxy message.");
                        releaseByteBuffer = false;
                        // Proxy messages are parsed exactly like browse messages.
                        ProcessMessage(data, false, true, conversation);
                        break;
                    }
                case JFAPSegmentType.EventOccurred:
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : Received an Event message.");
                        // ProcessEvent reads the buffer in place, so releaseByteBuffer stays true
                        // and a pooled buffer is freed after the switch.
                        ProcessEvent(data, conversation);
                        break;
                    }
                case JFAPSegmentType.ConnectionInfo:
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : Received a Connection Info message.");
                        // This sets up the ConnectionProxy that later event and error callbacks
                        // use to find listeners.
                        ProcessConnectionInfo(data, conversation);
                        break;
                    }
                case JFAPSegmentType.SendSchemaNoReply:
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData(): Received a message schema.");
                        ProcessSchema(data, conversation);
                        break;
                    }
                default:
                    {
                        // Any other segment type is treated as a broken protocol and the
                        // conversation is closed. The message names the segment and its hex value,
                        // plus the connection info.
                        String conn = ((ClientConversationState)conversation.Attachment).CommsConnection.ConnectionInfo;
                        String seg = segmentType.ToString() + " (" + segmentType.ToString("X") + ")";
                        String message = nls.FormatResString("UNEXPECTED_MESS_RECVD_CWSCO1010", new Object[]{ seg, conn });
                        SIConnectionLostException exc = new SIConnectionLostException(message);

                        if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : " + message);

                        try
                        {
                            // A connection-lost failure while closing is recorded through FFDC and
                            // then swallowed, so the release check and trace exit below still run.
                            conversation.Close();
                        }
                        catch (SIConnectionLostException e)
                        {
                            FFDCFilter.ProcessException( e,"IBM.XMS.SIB.Comms.Client.ProxyReceiveListener.OnNewData", "XMS_SIBCOMMS_18", this );                            

                            if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : " + e.Message);
                        }
                        break;
                    }
            }

            // A buffer that did not come from a pool is never released here. For message segments
            // the flag was cleared, so the proxy queue keeps ownership.
            if (pooledBufferHint && releaseByteBuffer)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "OnNewData() : Releasing IByteBuffer");
                data.Release();
            }
            if (tc.EntryEnabled) Tr.Exit(tc, "OnNewData() ");
        }

        /// <summary>
        /// Reports a link failure to every listener on the conversation's core connection as a
        /// CommsFailure. Nothing beyond trace happens when the conversation or its attachment is
        /// null. InvokeCallback also does nothing if ProcessConnectionInfo has not yet set the
        /// connection.
        /// </summary>
        public void OnError
        (
            SIConnectionLostException exception,
            JFAPSegmentType segmentType,
            ushort requestNumber,
            IoPriority priority,
            IConversation conversation,
            Object state)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "OnError() ");

            if (tc.DebugEnabled)
            {
                // The segment type is shown three ways: by name, as a decimal value and as a hex
                // value.
                String segTypeStr = String.Format("SegmentType : {0} = {1} (0x{2}", segmentType, segmentType.ToString("d"), segmentType.ToString("X"));

                Tr.Debug(tc, "OnError() : Received an error :");
                String j = String.Format("Params : segmentType = {0}, requestNumber = {1}, priority = {2}, conversation = {3}", segTypeStr, requestNumber, priority, conversation);
                Tr.Debug(tc, j);
                Tr.Debug(tc, "Primary exception " + exception.Message);
            }

            if (conversation != null)
            {
                ClientConversationState ccs = (ClientConversationState) conversation.Attachment;
                if (ccs != null)
                {
                    ISICoreConnection conn = ccs.ISICoreConnection;

                    // Invoke the callback with the JFAPInternalError event id. This will cause any 'listeners'
                    // on this connection to be informed.
                    InvokeCallback(conn, null, exception, EventId.JFAPInternalError);
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "OnError() ");
        }

        /// <summary>
        /// Reads the message header in wire order. For async messages that is connection object id,
        /// client session id, last-in-batch flag, batch number and then a long length. Other
        /// message types omit the flag. Only the session id, flag and batch number are used. The
        /// buffer is left positioned after the header for the queue. A missing group or queue
        /// throws a plain Exception, which leaves OnNewData uncaught. The finally block writes the
        /// trace exit on both the normal and the throwing path.
        /// </summary>
        private void ProcessMessage(IByteBuffer data, bool asyncMessage, bool enableReadAhead, IConversation conversation)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ProcessMessage() ");

            if (tc.DebugEnabled)
            {
                String s = String.Format("ProcessMessage() : Params : data = {0}, asyncMessage = {1}, enableReadAhead = {2}, conversation = {3}",
                                                data, asyncMessage, enableReadAhead, conversation);
                Tr.Debug(tc, s);
            }

            try
            {
                // Read in the down link connectionObjectId
                short connectionObjectId = data.ReadShort();

                if (tc.DebugEnabled) Tr.Debug(tc, "ProcessMessage() : ConnectionObjectId = " + connectionObjectId);

                // Read in the down link client session id
                short targetClientSessionId = data.ReadShort();

                if (tc.DebugEnabled) Tr.Debug(tc, "ProcessMessage() : clientSessionId = " + targetClientSessionId);

                bool lastInBatch = false;

                if (asyncMessage)
                {
                    // Only a value of exactly 1 marks the end of a batch; 0 or any other value
                    // leaves lastInBatch false.
                    short lastInBatchFlag = data.ReadShort();

                    if (tc.DebugEnabled) Tr.Debug(tc, "ProcessMessage() : lastInBatchFlag = " + lastInBatchFlag);

                    if (lastInBatchFlag == 1)
                        lastInBatch = true;
                }

                // Read in the downlink message batch
                short downlinkMessageBatch = data.ReadShort();

                if (tc.DebugEnabled) Tr.Debug(tc, "ProcessMessage() : messageBatch = " + downlinkMessageBatch);

                // Read the message length
                int messageLength = (int)data.ReadLong();

                // The length is narrowed to int and only traced. The queue receives the buffer
                // itself, not this value.
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "ProcessMessage() : messageLength = " + messageLength);
                    Tr.Debug(tc, "buffer position = " + data.Position);
                    Tr.Debug(tc, "buffer limit = " + data.Limit);
                }

                // Get the proxy queue conversation handler
                IProxyQueueConversationGroup queueConversationGroup = ((ClientConversationState)conversation.Attachment).ProxyQueueConversationGroup;

                // Without a group the message cannot be routed to any consumer, so processing
                // stops with an exception.
                if (queueConversationGroup == null)
                {
                    Exception e = new Exception(nls.FormatResString("NO_PROXY_CONV_GROUP_CWSCO1011"));

                    if (tc.DebugEnabled)  Tr.Debug(tc, "ProcessMessage() : No proxy conversation group.");

                    throw e;
                }

                // The downlink client session id is the key the proxy queue is registered under in
                // the group.
                IProxyQueue proxyQueue = queueConversationGroup.Find(targetClientSessionId);

                if (proxyQueue == null)
                {
                    Exception e = new Exception(nls.FormatResString("UNABLE_TO_FIND_PROXY_QUEUE_CWSCO1012"));

                    if (tc.DebugEnabled)  Tr.Debug(tc, "ProcessMessage() : " + e.Message);

                    throw e;
                }

                // The buffer now starts at the message body, and the batch number travels with it
                // so the queue can tell which batch the message belongs to.
                proxyQueue.Put(data, downlinkMessageBatch, lastInBatch);
            }
            finally
            {
                if (tc.EntryEnabled) Tr.Exit(tc, "ProcessMessage() ");
            }
        }

        /// <summary>
        /// Reads and discards the connection object id, then reads the event id as a short. ME
        /// quiescing and terminated events go to every conversation on the same link bound to the
        /// same ME. Async exceptions go to the matching async consumer queue. Other defined event
        /// ids are ignored, and undefined ones are only traced.
        /// </summary>
        private void ProcessEvent(IByteBuffer data, IConversation conversation)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ProcessEvent() ");

            if (tc.DebugEnabled)
            {
                String s = String.Format("ProcessEvent() : Params: data = {0}, conversation = {1}", data, conversation);
                Tr.Debug(tc, s);
            }

            // Strip out the connectionObjecId
            data.ReadShort();

            // The event type
            EventId eventId = (EventId)data.ReadShort();

            try
            {
                // The cast from short to EventId accepts any value, so this check separates real
                // event ids from unknown ones. JFAPInternalError is defined but is not handled in
                // this method.
                if (Enum.IsDefined(typeof(EventId), eventId))
                {
                    // First we check whether this is an event telling us the ME that we're connected to is
                    // shutting down
                    if (eventId == EventId.MEQuiescing | eventId == EventId.METerminated)
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "ProcessEvent() : Received an ME event");

                        // The name is captured first because conn is reassigned inside the loop
                        // below.
                        ISICoreConnection conn =  ((ClientConversationState)conversation.Attachment).ISICoreConnection;

                        // Retain the ME name for use in the following loop
                        String meName = conn.MEName;

                        // Invoke the callback with the appropriate event id. This will cause any 'listeners'
                        // on this connection to be informed.
                        InvokeCallback(conn, null, null, eventId); 
                        

                        // We will now inform any listeners that may be on any other ConnectionProxys
                        // that exist on this connection.
                        IConversation[] conversations = conversation.ConversationsSharingSameLink;
                        // The current conversation was already notified above, so it is skipped.
                        // Others are notified only if their connection reports the same ME name.
                        // Example: a link carries three conversations, two bound to ME A and one
                        // to B. An event on one A conversation then also reaches the other A
                        // conversation but not the B one.
                        for (int i = 0, length = conversations.Length; i < length; i++)
                        {
                            if (conversations[i] != conversation)
                            {
                                // Get the attachment for the conversation and invoke the callback.
                                conn = ((ClientConversationState) conversations[i].Attachment).ISICoreConnection;

                                // Target only ConnectionProxy objects representing the failed ME 
                                if (conn.MEName.Equals(meName))
                                {
                                InvokeCallback(conn, null, null, eventId);
                            }
                        }
                    }
                        // Returning from inside try still runs the finally block, so the trace
                        // exit is written.
                        return;
                    } // We're being informed of an async exception, produce the best error message we can
                    else if (eventId == EventId.AsyncException)
                    {
                        if (tc.DebugEnabled) Tr.Debug(tc, "ProcessEvent() : Received an Async exception event.");

                        // Parse the event to get the exception string.
                        try
                        {
                            // The first short is the proxy queue id. The position is saved, and
                            // the two shorts after it are read to get the completion code from the
                            // second one. The position is then restored so GetException parses
                            // from the start of the exception data. Example: with i = 6, the
                            // shorts at 6 and 8 are read, the code comes from 8, and the position
                            // goes back to 6.
                            short proxyQueueId = data.ReadShort();
                            int i = data.Position;
                            data.ReadShort();
                            CompletionCode s = (CompletionCode)data.ReadShort();
                            data.Position = i;
                            // The completion code that was peeked tells GetException which
                            // exception to rebuild from the data.
                            SIException e = (SIException)JFAPCommunicator.GetException(data, s);
                            IProxyQueueConversationGroup pqcg = ((ClientConversationState)conversation.Attachment).ProxyQueueConversationGroup;

                            if (pqcg == null)
                            {
                                String exceptionMessage = nls.FormatResString("NO_PROXY_CONV_GROUP_CWSCO1011");

                                if (tc.DebugEnabled)
                                    Tr.Debug(tc, "ProcessEvent(): " + exceptionMessage);

                                throw new Exception(exceptionMessage);
                            }

                            IProxyQueue proxyQueue = pqcg.Find(proxyQueueId);

                            if (proxyQueue == null)
                            {
                                Exception ex = new Exception(nls.FormatResString("UNABLE_TO_FIND_PROXYQUEUE_CWSCO1012"));

                                if (tc.DebugEnabled) Tr.Debug(tc, "ProcessEvent() : " + ex);

                                throw ex;
                            }

                            // Only an asynchronous consumer queue can take a delivered exception.
                            // For any other kind of queue the exception is dropped after a trace
                            // line.
                            IAsynchConsumerProxyQueue asynchProxyQueue = proxyQueue as IAsynchConsumerProxyQueue;

                            if (asynchProxyQueue != null)
                            {
                                // deliver the exception down the stack
                                asynchProxyQueue.DeliverException(e);
                            }
                            else if (tc.DebugEnabled)
                            {
                                Tr.Debug(tc, "ProcessEvent() : Unable to deliver exception to proxy queue of type: " + proxyQueue);
                            }

                            return;

                        }
                        catch (SIConnectionLostException e)
                        {
                            // Only a connection-lost failure during parsing is recorded and
                            // swallowed here. The plain Exceptions thrown above for a missing
                            // group or queue pass through this catch and leave the method.
                            FFDCFilter.ProcessException( e, "IBM.XMS.SIB.Comms.Client.ProxyReceiveListener.ProcessEvent", "XMS_SIBCOMMS_19", this );                            

                            if (tc.DebugEnabled) Tr.Debug(tc, "ProcessEvent() : Unable to parse exception details" + e);
                        }

                        return;
                    }
                }
                else
                {
                    // Undefined event ids are traced with their hex value and otherwise ignored.
                    if (tc.DebugEnabled) Tr.Debug(tc, "ProcessEvent(): Unknown exception id: " + eventId + "(" + eventId.ToString("X") + ")");
                }
            }
            finally
            {
                if (tc.EntryEnabled) Tr.Exit(tc, "ProcessEvent() ");
            }
        }

        /// <summary>
        /// Builds a new SIException subtype carrying the given message, choosing the type from the
        /// completion code as listed in the switch. Codes not listed produce a base SIException.
        /// </summary>
        private SIException RecreateException(CompletionCode exceptionId, String message)
        {
            SIException e = null;

            switch (exceptionId)
            {
                case CompletionCode.AuthenticationException:
                    e = new SIAuthenticationException(message);
                    break;
                case CompletionCode.ConnectionDroppedException:
                    e = new SIConnectionDroppedException(message);
                    break;
                case CompletionCode.ConnectionLostException:
                    e = new SIConnectionLostException(message);
                    break;
                case CompletionCode.ConnectionUnavailableException:
                    e = new SIConnectionUnavailableException(message);
                    break;
                case CompletionCode.DestinationLockedException:
                    e = new SIDestinationLockedException(message);
                    break;
                case CompletionCode.DiscriminatorSyntaxException:
                    e = new SIDiscriminatorSyntaxException(message);
                    break;
                case CompletionCode.DurableSubscriptionMismatchException:
                    e = new SIDurableSubscriptionMismatchException(message);
                    break;
                case CompletionCode.DurableSubscriptionAlreadyExistsException:
                    e = new SIDurableSubscriptionAlreadyExistsException(message);
                    break;
                case CompletionCode.DurableSubscriptionNotFoundException:
                    e = new SIDurableSubscriptionNotFoundException(message);
                    break;
                case CompletionCode.InsufficientDataForFactoryTypeException:
                    e = new SIInsufficientDataForFactoryTypeException(message);
                    break;
                case CompletionCode.InvalidDestinationPrefixException:
                    e = new SIInvalidDestinationPrefixException(message);
                    break;
                case CompletionCode.LimitExceededException:
                    e = new SILimitExceededException(message);
                    break;
                case CompletionCode.NotAuthorizedException:
                    e = new SINotAuthorizedException(message);
                    break;
                case CompletionCode.SelectorSyntaxException:
                    e = new SISelectorSyntaxException(message);
                    break;
                case CompletionCode.SessionDroppedException:
                    e = new SISessionDroppedException(message);
                    break;
                case CompletionCode.SessionUnavailableException:
                    e = new SISessionUnavailableException(message);
                    break;
                case CompletionCode.TemporaryDestinationNotFoundException:
                    e = new SITransactionException(message);
                    break;
                case CompletionCode.ResourceException:
                    e = new SIResourceException(message);
                    break;
                default:
                    e = new SIException(message);
                    break;
            }

            return e;
        }

        /// <summary>
        /// Calls the listener method that matches eventId on each listener of conn, in array order.
        /// A null conn means no listener is reachable, and nothing is called. Session is only
        /// passed on for AsyncException. An exception from one listener is not caught, so any later
        /// listeners are skipped. Unknown ids are traced once per listener.
        /// </summary>
        private void InvokeCallback(ISICoreConnection conn, IConsumerSession session, SIException exception, EventId eventId)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "InvokeCallback() ");

            if (conn != null)
            {
                ISICoreConnectionListener[] conList = conn.ConnectionListeners;

                for (int i = 0, length = conList.Length; i < length; i++)
                {
                    switch (eventId)
                    {
                        case EventId.JFAPInternalError:
                            {
                                // OnError always passes an SIConnectionLostException here, so this
                                // cast holds on that path.
                                conList[i].CommsFailure(conn, (SIConnectionLostException)exception);
                                break;
                            }

                        case EventId.MEQuiescing:
                            {
                                conList[i].MeQuiescing(conn); 
                                break;
                            }

                        case EventId.METerminated:
                            {
                                conList[i].MeTerminated(conn);
                                break;
                            }

                        case EventId.AsyncException:
                            {
                                // Any listener that receives this event gets the session and
                                // exception exactly as the caller supplied them.
                                conList[i].AsynchronousException(session, exception);
                                break;
                            }

                        default:
                            {
                                if (tc.DebugEnabled)
                                {
                                    String s = String.Format("InvokeCallback(): Invalid event id: {0} ({1}).", eventId, eventId.ToString("X"));
                                    Tr.Debug(tc, s);
                                }
                                break;
                            }
                    }
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "InvokeCallback() ");
        }

        /// <summary>
        /// Decodes fields in wire order: connection object id, source ME name, length-prefixed
        /// unique id, ME UUID and resolved user id. The reads must stay in this order to match the
        /// layout. A single CommsString borrowed from the conversation state is reused for all
        /// three string decodes. Each value is copied out right after its decode, before the next
        /// decode overwrites it. The string is then handed back through ReleaseCommsString.
        /// </summary>
        private void ProcessConnectionInfo(IByteBuffer data, IConversation conversation)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ProcessConnectionInfo() ");

            if (tc.DebugEnabled)
            {
                String s = String.Format("Params : data = {0}, conversation = {1}", data, conversation);
                Tr.Debug(tc, "ProcessConnectionInfo " + s);
            }

            ClientConversationState cConvState = (ClientConversationState)conversation.Attachment;
            ClientLinkLevelState cLinkState = (ClientLinkLevelState)conversation.LinkLevelAttachment;            
            CommsString commsStr = cConvState.GetCommsString();

            // Read in the Connection object ID
            short connectionObjectId = data.ReadShort();

            // Read in the sourceMeName
            commsStr.Decode(data);

            // Store the connectionObjectId on the Conversation
            cConvState.ConnectionObjectID = connectionObjectId;
            // The source ME name is stored on the link-level handshake properties rather than the
            // conversation state. The proxy is created before the unique id is read, so the id can
            // be set on it.
            cLinkState.HandshakeProperties.SourceMEName = commsStr.String;
            ConnectionProxy connectionProxy = new ConnectionProxy(conversation);
            cConvState.ISICoreConnection = connectionProxy;
            
            // Read in the event specific bit
            short uidLength = data.ReadShort();

            // A length of zero means no unique id was sent, and InitialUniqueId stays unset. A
            // length of 4 reads exactly 4 bytes into uid.
            if (uidLength != 0)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "ProcessConnectionInfo() : Got unique id of length :" + uidLength);

                byte[] uid = new byte[uidLength];

                data.Read(uid);

                if (tc.DebugEnabled) Tr.Debug(tc, "ProcessConnectionInfo() : Unique id :" + uid);

                connectionProxy.InitialUniqueId = uid;
            }
            else
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "ProcessConnectionInfo() : No unique Id was returned");
            }

            // Read out the Me_UUID.
            commsStr.Decode(data);

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "ProcessConnectionInfo(): Uuid: " + commsStr.String);
            }
            // The UUID is copied into the proxy now, because the next Decode reuses commsStr.
            connectionProxy.SetMeUuid(commsStr.String);
            
            // Read out the Resolved user id
            commsStr.Decode(data);

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "ProcessConnectionInfo(): Resolved UserId: " + commsStr.String);
            }
            connectionProxy.SetResolvedUserId(commsStr.String);

            // The borrowed CommsString goes back to the conversation state only after the last
            // decode has been read out.
            cConvState.ReleaseCommsString(commsStr);

            if (tc.EntryEnabled) Tr.Exit(tc, "ProcessConnectionInfo() ");

        }

        /// <summary>
        /// Copies the whole schema payload and passes it, together with the comms connection and
        /// the handshake major version, to the WPM CompHandshake singleton. Any exception from the
        /// version lookup, the factory or CompData is traced and swallowed, so a bad schema does
        /// not close the conversation. Because the bytes are copied, OnNewData can still release a
        /// pooled buffer afterwards.
        /// </summary>
        private void ProcessSchema(IByteBuffer data, IConversation conversation)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ProcessSchema()");

            if (tc.DebugEnabled)
                Tr.Debug(tc, "ProcessSchema(): data = " + data + ", conversation = " + conversation);

            ClientConversationState convState =
                (ClientConversationState)conversation.Attachment;

            // Nothing has been read from this segment yet, so the remaining bytes are the entire
            // schema. For example, 200 remaining bytes give a 200-byte array.
            byte[] schema = new byte[data.NumberRemaining];
            data.Read(schema);
            ICommsConnection comms = convState.CommsConnection;

            // Pass the schema array back to be handled.
            ICompHandshake receiverSingleton;
            try
            {
                // If the link-level handshake properties are not CATHandshakeProperties, the
                // resulting cast failure is caught below like any other error.
                int majorVersion = ((CATHandshakeProperties)(((ClientLinkLevelState)conversation.LinkLevelAttachment).HandshakeProperties)).MajorVersion;

                receiverSingleton =
                CompHandshakeFactory.GetInstance(ConnectionType.WPM);
                receiverSingleton.CompData(comms, majorVersion, schema);
            }
            catch (Exception e)
            {
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "ProcessSchema(): MFP Unable to create CompHandshake Singleton: " + e);
            }
        }
    }
}
