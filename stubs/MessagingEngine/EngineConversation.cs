// Stand-in for a SIB messaging engine: one client conversation. Reads each request the client sends, acts on
// the message store and answers with the reply segment the client waits for (none for one-way requests).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB.TRM;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;

namespace IBM.XMS.Stubs
{
    internal sealed class EngineConversation : IConversationReceiveListener
    {
        private const IoPriority Priority = IoPriority.MsgMedium;
        private const int DefaultPriority = 4;
        private const int MaxFailedDeliveries = 5;

        private readonly MessagingEngine engine_;
        private readonly EngineLink link_;
        private readonly IConversation conversation_;
        private readonly MessageStore store_;
        private readonly HashSet<short> orderingContexts_ = new HashSet<short>();
        private short connectionObjectId_;
        private short nextOrderingContext_;

        public EngineConversation(MessagingEngine engine, EngineLink link, IConversation conversation)
        {
            engine_ = engine;
            link_ = link;
            conversation_ = conversation;
            store_ = engine.Store;
        }

        internal bool Connected
        {
            get { return connectionObjectId_ != 0; }
        }

        public IByteBuffer OnBadEyeCatcherReceived()
        {
            return null;
        }

        public void OnError(SIConnectionLostException exception, JFAPSegmentType segmentType, ushort requestNumber,
                            IoPriority priority, IConversation conversation, object state)
        {
            lock (store_.Lock)
            {
                store_.CloseConversation(this);
                link_.RollbackAll();
                engine_.Forget(link_);
            }
        }

        public void OnNewData(IByteBuffer data, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority,
                              IConversation conversation, bool pooledBufferHint, bool partOfExchange, object state)
        {
            try
            {
                lock (store_.Lock)
                {
                    Dispatch(data, segmentType, requestNumber);
                }
            }
            catch (Exception e)
            {
                if (!OneWay(segmentType))
                {
                    EngineException refusal = e as EngineException;
                    SendException(requestNumber, refusal != null ? e.Message : e.GetType().Name + ": " + e.Message,
                                  refusal != null ? refusal.Code : CompletionCode.IncorrectCallException);
                }
            }
        }

        private static bool OneWay(JFAPSegmentType segmentType)
        {
            switch (segmentType)
            {
                case JFAPSegmentType.SendConnMessageNoReply:
                case JFAPSegmentType.SendSessMsgNoReply:
                case JFAPSegmentType.RequestMsgs:
                case JFAPSegmentType.CreateUCTransaction:
                case JFAPSegmentType.StartSession:
                case JFAPSegmentType.UnlockSetNoReply:
                case JFAPSegmentType.DeleteSetNoReply:
                    return true;
                default:
                    return false;
            }
        }

        private void Dispatch(IByteBuffer data, JFAPSegmentType segmentType, ushort rn)
        {
            switch (segmentType)
            {
                case JFAPSegmentType.Handshake:
                    Handshake(rn);
                    break;
                case JFAPSegmentType.TopologyInformation:
                    Topology(data, rn);
                    break;
                case JFAPSegmentType.CloseConnection:
                    data.ReadShort();
                    store_.CloseConversation(this);
                    connectionObjectId_ = 0;
                    SendSegment(Buffer(0), JFAPSegmentType.CloseConnectionReply, rn);
                    break;
                case JFAPSegmentType.CreateCloneConnection:
                    data.ReadShort();
                    connectionObjectId_ = engine_.NextConnectionObjectId();
                    SendSegment(Buffer(2).WriteShort(connectionObjectId_), JFAPSegmentType.CreateCloneConnectionReply, rn);
                    break;
                case JFAPSegmentType.GetUniqueId:
                    SendSegment(UniqueId(), JFAPSegmentType.GetUniqueIdReply, rn);
                    break;
                case JFAPSegmentType.CreateProducerSess:
                    CreateProducer(data, rn);
                    break;
                case JFAPSegmentType.CloseProducerSess:
                case JFAPSegmentType.CloseConsumerSess:
                    CloseSession(data, segmentType, rn);
                    break;
                case JFAPSegmentType.SendSessMsg:
                case JFAPSegmentType.SendSessMsgNoReply:
                    SessionSend(data, segmentType, rn);
                    break;
                case JFAPSegmentType.SendConnMessage:
                case JFAPSegmentType.SendConnMessageNoReply:
                    ConnectionSend(data, segmentType, rn);
                    break;
                case JFAPSegmentType.CreateConsumerSess:
                case JFAPSegmentType.CreateBrowserSession:
                case JFAPSegmentType.CreateConsumerForDurableSub:
                    CreateConsumer(data, segmentType, rn);
                    break;
                case JFAPSegmentType.CreateBifurcatedSession:
                    CreateBifurcated(data, rn);
                    break;
                case JFAPSegmentType.ReceiveSessMsg:
                    SessionReceive(data, rn);
                    break;
                case JFAPSegmentType.ReceiveConnMessage:
                    ConnectionReceive(data, rn);
                    break;
                case JFAPSegmentType.StartSession:
                case JFAPSegmentType.StopSession:
                case JFAPSegmentType.FlushSession:
                case JFAPSegmentType.ResetBrowse:
                case JFAPSegmentType.UnlockAll:
                case JFAPSegmentType.DeregisterAsyncConsumer:
                    SessionControl(data, segmentType, rn);
                    break;
                case JFAPSegmentType.RegisterAsyncConsumer:
                    RegisterAsync(data, rn);
                    break;
                case JFAPSegmentType.RequestMsgs:
                    RequestMessages(data);
                    break;
                case JFAPSegmentType.UnlockSet:
                case JFAPSegmentType.UnlockSetNoReply:
                case JFAPSegmentType.DeleteSet:
                case JFAPSegmentType.DeleteSetNoReply:
                case JFAPSegmentType.ReadSet:
                case JFAPSegmentType.ReadAndDeleteSet:
                    HandleSet(data, segmentType, rn);
                    break;
                case JFAPSegmentType.CreateUCTransaction:
                    data.ReadShort();
                    link_.Transaction(data.ReadInt());
                    break;
                case JFAPSegmentType.CommitTransaction:
                case JFAPSegmentType.RollbackTransaction:
                    data.ReadShort();
                    link_.Complete(data.ReadInt(), segmentType == JFAPSegmentType.CommitTransaction);
                    SendSegment(Buffer(0), segmentType == JFAPSegmentType.CommitTransaction
                        ? JFAPSegmentType.CommitTransactionReply : JFAPSegmentType.RollbackTransactionReply, rn);
                    break;
                case JFAPSegmentType.CreateTempDestination:
                    CreateTemporary(data, rn);
                    break;
                case JFAPSegmentType.DeleteTempDestination:
                    data.ReadShort();
                    store_.DeleteDestination(ReadAddress(data));
                    SendSegment(Buffer(0), JFAPSegmentType.DeleteTempDestinationResponse, rn);
                    break;
                case JFAPSegmentType.CreateDurableSub:
                    CreateSubscription(data, rn);
                    break;
                case JFAPSegmentType.DeleteDurableSub:
                    data.ReadShort();
                    store_.DeleteSubscription(new CommsString(data).String);
                    SendSegment(Buffer(0), JFAPSegmentType.DeleteDurableSubResponse, rn);
                    break;
                case JFAPSegmentType.GetDestinationConfig:
                    data.ReadShort();
                    DestinationConfiguration(store_.Known(ReadAddress(data)), rn);
                    break;
                case JFAPSegmentType.SendToExceptionDestination:
                    SendToExceptionDestination(data, rn);
                    break;
                case JFAPSegmentType.CreateOrderContext:
                    data.ReadShort();
                    orderingContexts_.Add(++nextOrderingContext_);
                    SendSegment(Buffer(2).WriteShort(nextOrderingContext_), JFAPSegmentType.CreateOrderContextReply, rn);
                    break;
                case JFAPSegmentType.CloseOrderContext:
                    data.ReadShort();
                    CheckOrderingContext(data.ReadShort(), true);
                    SendSegment(Buffer(0), JFAPSegmentType.CloseOrderContextReply, rn);
                    break;
                default:
                    throw new NotSupportedException("The messaging engine stand-in does not serve segment " + segmentType);
            }
        }

        // CAT handshake: [u8 1 = client] then [i16 id][i16 length][value] fields.
        private void Handshake(ushort rn)
        {
            // In this stub the handshake reply is fixed and ignores the fields the client sent,
            // whereas a real engine settles the FAP level and capabilities from what the client
            // offers.
            IByteBuffer reply = Buffer(32);
            reply.Write(CommsConstants.HANDSHAKE_CLIENT);
            reply.WriteShort((short)HandshakeProperties.ProductVersion).WriteShort(2);
            reply.Write((byte)6);
            reply.Write((byte)0);
            reply.WriteShort((short)HandshakeProperties.FAPLevel).WriteShort(2).WriteShort(VersionDefs.CURRENT_FAP_VERSION);
            reply.WriteShort((short)HandshakeProperties.Capabilities).WriteShort(2).WriteShort(CapabilityDefs.CAPABILITIES_FAP_VERSION_2);
            reply.WriteShort((short)HandshakeProperties.ProductId).WriteShort(2).WriteShort((short)ProductId.Jetstream);
            SendSegment(reply, JFAPSegmentType.Handshake, rn);
        }

        // TRM first contact: a bootstrap or attach request, answered OK (after the ConnectionInfo push),
        // Redirect (to the attach port, which checks the credentials) or NOK; an attach with refused
        // credentials gets an authentication exception.
        private void Topology(IByteBuffer data, ushort rn)
        {
            byte[] bytes = new byte[data.NumberRemaining];
            data.Read(bytes, 0, bytes.Length);
            TrmMessageFactory factory = TrmMessageFactory.Instance;
            ITrmFirstContactMessage request = factory.CreateInboundTrmFirstContactMessage(bytes, 0, bytes.Length);
            byte[] reply;
            if (request.MessageType == TrmFirstContactMessageType.ClientBootstrapRequest)
            {
                ITrmClientBootstrapRequest bootstrap = request.MakeInboundTrmClientBootstrapRequest();
                ITrmClientBootstrapReply answer = factory.CreateNewTrmClientBootstrapReply();
                IList refusal = engine_.Refusal(bootstrap.BusName);
                answer.MessageEngineName = engine_.MEName;
                answer.BusName = engine_.BusName;
                answer.SubnetName = "";
                if (refusal != null)
                {
                    answer.ReturnCode = (int)TrmReturnCode.NOK;
                    answer.FailureReason = refusal;
                }
                else if (engine_.Redirect && link_.Bootstrap)
                {
                    answer.ReturnCode = (int)TrmReturnCode.Redirect;
                    answer.EndPointData = Encoding.UTF8.GetBytes(
                        "<endpoint name=\"" + bootstrap.TargetTransportChain + "\" host=\"127.0.0.1\" port=\"" + engine_.AttachPort + "\">"
                        + "<channel order=\"0\" factory=\"com.ibm.ws.sib.jfapchannel.impl.WSJFapChannelFactory\"/>"
                        + "<channel order=\"1\" factory=\"com.ibm.ws.tcp.channel.impl.WSTCPChannelFactory\"/></endpoint>");
                }
                else if (!engine_.Authenticated(bootstrap.UserId, bootstrap.Password))
                {
                    answer.ReturnCode = (int)TrmReturnCode.NOK;
                    answer.FailureReason = new ArrayList { "AUTHENTICATION_FAILED_CWSIT0016", bootstrap.UserId, bootstrap.BusName };
                }
                else
                {
                    ConnectionInfo(bootstrap.UserId);
                    answer.ReturnCode = (int)TrmReturnCode.OK;
                }
                reply = answer.Encode(null);
            }
            else
            {
                ITrmClientAttachRequest attach = request.MakeInboundTrmClientAttachRequest();
                ITrmClientAttachReply answer = factory.CreateNewTrmClientAttachReply();
                IList refusal = engine_.Refusal(attach.BusName);
                if (refusal == null && !engine_.Authenticated(attach.UserId, attach.Password))
                {
                    SendException(rn, "AUTHENTICATION_FAILED_CWSIT0016: " + attach.UserId, CompletionCode.AuthenticationException);
                    return;
                }
                if (refusal != null)
                {
                    answer.ReturnCode = (int)TrmReturnCode.NOK;
                    answer.FailureReason = refusal;
                }
                else
                {
                    ConnectionInfo(attach.UserId);
                    answer.ReturnCode = (int)TrmReturnCode.OK;
                }
                reply = answer.Encode(null);
            }
            IByteBuffer buffer = ByteBufferFactory.Instance.Make(reply);
            buffer.Position = reply.Length;
            SendSegment(buffer, JFAPSegmentType.TopologyInformation, rn);
        }

        // Makes the client's connection: [i16 connection object id][ME name][i16 uid length][uid][ME uuid][user id].
        private void ConnectionInfo(string userId)
        {
            connectionObjectId_ = engine_.NextConnectionObjectId();
            CommsString meName = new CommsString(engine_.MEName);
            CommsString meUuid = new CommsString(store_.MeUuid.ToString());
            CommsString user = new CommsString(userId);
            byte[] uid = NewUniqueId();
            IByteBuffer push = Buffer(2 + meName.EncodingLength + 2 + uid.Length + meUuid.EncodingLength + user.EncodingLength);
            push.WriteShort(connectionObjectId_);
            meName.Encode(push);
            push.WriteShort((short)uid.Length);
            push.Write(uid);
            meUuid.Encode(push);
            user.Encode(push);
            SendSegment(push, JFAPSegmentType.ConnectionInfo, 0);
        }

        private static byte[] NewUniqueId()
        {
            return Guid.NewGuid().ToByteArray();
        }

        private IByteBuffer UniqueId()
        {
            byte[] uid = NewUniqueId();
            IByteBuffer reply = Buffer(2 + uid.Length);
            reply.WriteShort((short)uid.Length);
            reply.Write(uid);
            return reply;
        }

        // [co][i16 ordering context][i16 destination type][address][discriminator][alternate user]
        private void CreateProducer(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            CheckOrderingContext(data.ReadShort(), false);
            CoreDestinationType type = (CoreDestinationType)data.ReadShort();
            string name = ReadAddress(data);
            Session session = new Session();
            session.Conversation = this;
            session.Destination = store_.Lookup(name, type);
            session.Discriminator = new CommsString(data).String;
            store_.AddSession(session);
            SendSegment(Buffer(2).WriteShort(session.Id), JFAPSegmentType.CreateProducerSessReply, rn);
        }

        // [co][sid]
        private void CloseSession(IByteBuffer data, JFAPSegmentType segmentType, ushort rn)
        {
            data.ReadShort();
            Session session = store_.FindSession<Session>(data.ReadShort());
            if (session != null)
            {
                store_.CloseSession(session);
            }
            SendSegment(Buffer(0), segmentType == JFAPSegmentType.CloseProducerSess
                ? JFAPSegmentType.CloseProducerSessReply : JFAPSegmentType.CloseConsumerSessReply, rn);
        }

        // [co][sid][i32 transaction][i64 length][message]
        private void SessionSend(IByteBuffer data, JFAPSegmentType segmentType, ushort rn)
        {
            data.ReadShort();
            Session session = store_.FindSession<Session>(data.ReadShort());
            Transaction transaction = link_.Transaction(data.ReadInt());
            IJsMessage message = MessageStore.Decode(data, data.ReadLong());
            store_.Put(session.Destination, message, session.Discriminator ?? Discriminator(message), transaction);
            if (segmentType == JFAPSegmentType.SendSessMsg)
            {
                SendSegment(Buffer(0), JFAPSegmentType.SendSessMsgReply, rn);
            }
        }

        // [co][i16 ordering context][i32 transaction][i16 destination type][alternate user][address][i64 length][message]
        private void ConnectionSend(IByteBuffer data, JFAPSegmentType segmentType, ushort rn)
        {
            data.ReadShort();
            CheckOrderingContext(data.ReadShort(), false);
            Transaction transaction = link_.Transaction(data.ReadInt());
            CoreDestinationType type = (CoreDestinationType)data.ReadShort();
            // The alternate user is read and dropped here, unlike a real engine, which checks send
            // access for that user.
            new CommsString(data);
            Destination destination = store_.Lookup(ReadAddress(data), type);
            IJsMessage message = MessageStore.Decode(data, data.ReadLong());
            store_.Put(destination, message, Discriminator(message), transaction);
            if (segmentType == JFAPSegmentType.SendConnMessage)
            {
                SendSegment(Buffer(0), JFAPSegmentType.SendConnMessageResponse, rn);
            }
        }

        private static string Discriminator(IJsMessage message)
        {
            IJsJmsMessage jms = message as IJsJmsMessage;
            return jms == null ? null : jms.Discriminator;
        }

        // Consumer: [co][pq][i16 flags][i16 reliability][i32 high queue bytes][i16 destination type]
        //           [i16 unrecoverable reliability][address][criteria][alternate user]
        // Durable:  [co][pq][i16 flags][i16 reliability][i32 high queue bytes][i16 unrecoverable reliability]
        //           [address][subscription name][home][criteria][alternate user]
        // Browser:  [co][pq][i32 high queue bytes][i16 destination type][address][criteria][alternate user]
        private void CreateConsumer(IByteBuffer data, JFAPSegmentType segmentType, ushort rn)
        {
            bool browser = segmentType == JFAPSegmentType.CreateBrowserSession;
            bool durable = segmentType == JFAPSegmentType.CreateConsumerForDurableSub;
            ConsumerSession session = new ConsumerSession();
            session.Conversation = this;
            session.Browser = browser;
            data.ReadShort();
            session.ProxyQueueId = data.ReadShort();
            short flags = 0;
            if (!browser)
            {
                flags = data.ReadShort();
                data.ReadShort();
            }
            session.Window = data.ReadInt();
            CoreDestinationType type = durable ? CoreDestinationType.TopicSpace : (CoreDestinationType)data.ReadShort();
            session.Unrecoverable = browser ? Reliability.None : (Reliability)data.ReadShort();
            session.Destination = store_.Lookup(ReadAddress(data), type);
            if (durable)
            {
                session.Subscription = store_.FindSubscription(new CommsString(data).String);
                new CommsString(data);
            }
            data.ReadShort();
            session.Discriminator = new CommsString(data).String;
            session.Selector = Selection.Parse(new CommsString(data).String);
            session.ReadAhead = (flags & CommsConstants.CF_READAHEAD) != 0;
            store_.AttachConsumer(session);
            store_.AddSession(session);

            if (browser)
            {
                SendSegment(Buffer(2).WriteShort(session.Id), JFAPSegmentType.CreateBrowserSessionReply, rn);
            }
            else
            {
                IByteBuffer reply;
                if (durable)
                {
                    reply = Buffer(12);
                    reply.WriteLong(session.Id);
                }
                else
                {
                    reply = store_.ConsumerReply(session, flags);
                }
                reply.WriteShort(session.Id);
                SendSegment(reply, durable ? JFAPSegmentType.CreateConsumerForDurableSubReply : JFAPSegmentType.CreateConsumerSessReply, rn);
                store_.Pump();
            }
        }

        // [co][sid][i32 transaction][i64 timeout: -1 no wait, 0 wait for ever] -> [co][sid][i64 length, -1 none][message]
        private void SessionReceive(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            ConsumerSession session = store_.FindSession<ConsumerSession>(data.ReadShort());
            PendingReceive pending = new PendingReceive();
            pending.Conversation = this;
            pending.Session = session;
            pending.Source = session.Source;
            pending.Discriminator = session.Discriminator;
            pending.Selector = session.Selector;
            pending.Transaction = link_.Transaction(data.ReadInt());
            pending.Reply = delegate (StoredMessage stored)
            {
                byte[] message = stored == null ? null : store_.Encode(stored);
                IByteBuffer reply = Buffer(12 + (message == null ? 0 : message.Length));
                reply.WriteShort(connectionObjectId_);
                reply.WriteShort(session.Id);
                WriteMessage(reply, message);
                SendSegment(reply, JFAPSegmentType.ReceiveSessMsgReply, rn);
            };
            Receive(pending, data.ReadLong());
        }

        // [co][i32 transaction][i16 reliability][i64 timeout][i16 destination type][i16 unrecoverable reliability]
        // [address][criteria][alternate user] -> [i16][i64 length, -1 none][message]
        private void ConnectionReceive(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            PendingReceive pending = new PendingReceive();
            pending.Conversation = this;
            pending.Transaction = link_.Transaction(data.ReadInt());
            data.ReadShort();
            long timeout = data.ReadLong();
            CoreDestinationType type = (CoreDestinationType)data.ReadShort();
            data.ReadShort();
            pending.Source = store_.Lookup(ReadAddress(data), type).Messages;
            data.ReadShort();
            pending.Discriminator = new CommsString(data).String;
            pending.Selector = Selection.Parse(new CommsString(data).String);
            pending.Reply = delegate (StoredMessage stored)
            {
                byte[] message = stored == null ? null : store_.Encode(stored);
                IByteBuffer reply = Buffer(10 + (message == null ? 0 : message.Length));
                reply.WriteShort(0);
                WriteMessage(reply, message);
                SendSegment(reply, JFAPSegmentType.ReceiveConnMessageReply, rn);
            };
            Receive(pending, timeout);
        }

        private void Receive(PendingReceive pending, long timeout)
        {
            StoredMessage stored = pending.Session == null || pending.Session.Started
                ? store_.FirstAvailable(pending.Source, pending.Discriminator, pending.Selector) : null;
            if (stored != null)
            {
                pending.Reply(stored);
                store_.Take(stored, pending.Transaction);
            }
            else if (timeout == -1)
            {
                pending.Reply(null);
            }
            else
            {
                store_.AddPending(pending, timeout);
            }
        }

        private static void WriteMessage(IByteBuffer buffer, byte[] message)
        {
            if (message == null)
            {
                buffer.WriteLong(-1);
            }
            else
            {
                buffer.WriteLong(message.Length);
                buffer.Write(message);
            }
        }

        // [co][sid]
        private void SessionControl(IByteBuffer data, JFAPSegmentType segmentType, ushort rn)
        {
            data.ReadShort();
            ConsumerSession session = store_.FindSession<ConsumerSession>(data.ReadShort());
            switch (segmentType)
            {
                case JFAPSegmentType.StartSession:
                    session.Started = true;
                    session.BatchRequested = session.Async;
                    store_.Pump();
                    break;
                case JFAPSegmentType.StopSession:
                    session.Started = false;
                    session.BatchRequested = false;
                    SendSegment(Buffer(0), JFAPSegmentType.StopSessionReply, rn);
                    break;
                case JFAPSegmentType.FlushSession:
                    Flush(session);
                    SendSegment(Buffer(0), JFAPSegmentType.FlushSessionReply, rn);
                    break;
                case JFAPSegmentType.ResetBrowse:
                    session.BrowseCursor = 0;
                    SendSegment(Buffer(0), JFAPSegmentType.ResetBrowseReply, rn);
                    break;
                case JFAPSegmentType.UnlockAll:
                    foreach (StoredMessage stored in session.Source)
                    {
                        if (stored.Owner == session)
                        {
                            store_.Unlock(stored);
                        }
                    }
                    session.Batch++;
                    SendSegment(Buffer(0), JFAPSegmentType.UnlockAllReply, rn);
                    store_.Pump();
                    break;
                case JFAPSegmentType.DeregisterAsyncConsumer:
                    session.Async = false;
                    session.BatchRequested = false;
                    SendSegment(Buffer(0), JFAPSegmentType.DeregisterAsyncConsumerReply, rn);
                    break;
            }
        }

        // A browser gets the next message after its cursor; a read-ahead consumer gets what is available,
        // at least one message whatever its byte window. The pushes go before the reply.
        private void Flush(ConsumerSession session)
        {
            if (session.Browser)
            {
                foreach (StoredMessage stored in session.Source)
                {
                    if (stored.Value > session.BrowseCursor && Selection.Accepts(session.Selector, stored.Message))
                    {
                        session.BrowseCursor = stored.Value;
                        PushMessage(session, stored);
                        break;
                    }
                }
            }
            else
            {
                StoredMessage stored = store_.FirstAvailable(session.Source, session.Discriminator, session.Selector);
                if (stored != null)
                {
                    store_.PushReadAhead(session, stored);
                }
                store_.Pump();
            }
        }

        // [co][sid][i16 ordering context][pq][i32 max active][i64 lock expiry][i32 max batch]
        private void RegisterAsync(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            ConsumerSession session = store_.FindSession<ConsumerSession>(data.ReadShort());
            CheckOrderingContext(data.ReadShort(), false);
            session.ProxyQueueId = data.ReadShort();
            // The maximum active messages and the lock expiry are read and ignored in this stub,
            // whereas a real engine applies both to the asynchronous consumer.
            data.ReadInt();
            data.ReadLong();
            session.MaxBatch = data.ReadInt();
            session.Async = true;
            session.ReadAhead = false;
            SendSegment(Buffer(0), JFAPSegmentType.RegisterAsyncConsumerReply, rn);
        }

        // [co][sid][i32 bytes received][i32 bytes requested]
        private void RequestMessages(IByteBuffer data)
        {
            data.ReadShort();
            ConsumerSession session = store_.FindSession<ConsumerSession>(data.ReadShort());
            int received = data.ReadInt();
            session.Window = data.ReadInt();
            session.SentSinceRequest = Math.Max(0, session.SentSinceRequest - received);
            store_.Pump();
        }

        // Unlock, read: [co][sid][i32 n][n handles]; delete, read and delete: [co][sid][i32 transaction][i32 n][n handles].
        // A handle is [i64 system message value][8 byte ME uuid]. A bifurcated session acts on its consumer's locks.
        // Reads are answered with [i32 n][n x (i64 length + message)].
        private void HandleSet(IByteBuffer data, JFAPSegmentType segmentType, ushort rn)
        {
            bool read = segmentType == JFAPSegmentType.ReadSet || segmentType == JFAPSegmentType.ReadAndDeleteSet;
            bool delete = segmentType == JFAPSegmentType.DeleteSet || segmentType == JFAPSegmentType.DeleteSetNoReply
                || segmentType == JFAPSegmentType.ReadAndDeleteSet;
            data.ReadShort();
            short id = data.ReadShort();
            BifurcatedSession bifurcated = store_.FindSession<BifurcatedSession>(id);
            ConsumerSession session = bifurcated != null ? bifurcated.Consumer : store_.FindSession<ConsumerSession>(id);
            Transaction transaction = delete ? link_.Transaction(data.ReadInt()) : null;
            int count = data.ReadInt();
            List<byte[]> messages = new List<byte[]>();
            int length = 4;
            for (int i = 0; i < count; i++)
            {
                long value = data.ReadLong();
                data.Read(new byte[8], 0, 8);
                StoredMessage stored = session == null ? null : store_.FindLocked(session, value);
                if (stored == null)
                {
                    continue;
                }
                if (read)
                {
                    byte[] message = store_.Encode(stored);
                    messages.Add(message);
                    length += 8 + message.Length;
                }
                if (delete && transaction == null)
                {
                    stored.Source.Remove(stored);
                }
                else if (delete)
                {
                    store_.LockFor(stored, transaction);
                }
                else if (!read)
                {
                    store_.Unlock(stored);
                }
            }
            if (segmentType == JFAPSegmentType.DeleteSet)
            {
                SendSegment(Buffer(0), JFAPSegmentType.DeleteSetReply, rn);
            }
            else if (segmentType == JFAPSegmentType.UnlockSet)
            {
                SendSegment(Buffer(0), JFAPSegmentType.UnlockSetReply, rn);
            }
            else if (read)
            {
                IByteBuffer reply = Buffer(length);
                reply.WriteInt(messages.Count);
                foreach (byte[] message in messages)
                {
                    WriteMessage(reply, message);
                }
                SendSegment(reply, segmentType == JFAPSegmentType.ReadSet ? JFAPSegmentType.ReadSetReply : JFAPSegmentType.ReadAndDeleteSetReply, rn);
            }
            store_.Pump();
        }

        // [co][i64 consumer id] -> [sid]
        private void CreateBifurcated(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            long id = data.ReadLong();
            BifurcatedSession session = new BifurcatedSession();
            session.Conversation = this;
            session.Consumer = store_.FindSession<ConsumerSession>((short)id);
            if (session.Consumer == null)
            {
                throw new EngineException(CompletionCode.SessionUnavailableException, "Consumer session " + id + " not found");
            }
            store_.AddSession(session);
            SendSegment(Buffer(2).WriteShort(session.Id), JFAPSegmentType.CreateBifurcatedSessionReply, rn);
        }

        // [co][i16 flags][address][subscription name][home][criteria][alternate user]
        private void CreateSubscription(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            data.ReadShort();
            Destination destination = store_.Lookup(ReadAddress(data), CoreDestinationType.TopicSpace);
            string name = new CommsString(data).String;
            new CommsString(data);
            data.ReadShort();
            store_.CreateSubscription(name, destination, new CommsString(data).String);
            SendSegment(Buffer(0), JFAPSegmentType.CreateDurableSubResponse, rn);
        }

        // [i32 default priority][i32 max failed deliveries][i16 default reliability][i16 max reliability][i16 type]
        // [i16 flags: 2 receive allowed, 8 send allowed][uuid][description][exception destination][name]
        // [reply address: none][i16 context entries][i16 forward routing path entries]
        private void DestinationConfiguration(Destination destination, ushort rn)
        {
            CommsString uuid = new CommsString(store_.MeUuid.ToString());
            CommsString none = new CommsString();
            CommsString exception = new CommsString(destination.ExceptionDestination);
            CommsString name = new CommsString(destination.Name);
            IByteBuffer reply = Buffer(16 + uuid.EncodingLength + exception.EncodingLength + name.EncodingLength + 3 * none.EncodingLength + 6);
            // Every destination gets the same default priority, failed-delivery limit and
            // reliabilities in this stub, whereas a real engine reports the values set for that
            // destination.
            reply.WriteInt(DefaultPriority);
            reply.WriteInt(MaxFailedDeliveries);
            reply.WriteShort((short)Reliability.AssuredPersistent);
            reply.WriteShort((short)Reliability.AssuredPersistent);
            reply.WriteShort((short)(destination.IsTopicSpace ? CoreDestinationType.TopicSpace : CoreDestinationType.Queue));
            // Receive and send are always reported as allowed here, whatever the destination's own
            // settings, unlike a real engine.
            reply.WriteShort(0x0A);
            uuid.Encode(reply);
            none.Encode(reply);
            exception.Encode(reply);
            name.Encode(reply);
            reply.WriteShort(0);
            none.Encode(reply);
            none.Encode(reply);
            reply.WriteShort(0);
            reply.WriteShort(0);
            SendSegment(reply, JFAPSegmentType.GetDestinationConfigReply, rn);
        }

        // [co][i32 transaction][address][i32 reason][alternate user][i64 length][message][i16 n][n inserts]
        private void SendToExceptionDestination(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            Transaction transaction = link_.Transaction(data.ReadInt());
            Destination destination = store_.Lookup(store_.Known(ReadAddress(data)).ExceptionDestination, CoreDestinationType.Queue);
            data.ReadInt();
            // As in a connection send, the alternate user is skipped and not checked for access.
            new CommsString(data);
            IJsMessage message = MessageStore.Decode(data, data.ReadLong());
            store_.Put(destination, message, Discriminator(message), transaction);
            SendSegment(Buffer(0), JFAPSegmentType.SendToExceptionDestinationReply, rn);
        }

        // An ordering context that a producer or consumer names, or that is closed, must be open on this connection (0 is none).
        private void CheckOrderingContext(short id, bool close)
        {
            if (id != CommsConstants.NO_ORDER_CONTEXT && !(close ? orderingContexts_.Remove(id) : orderingContexts_.Contains(id)))
            {
                throw new EngineException(CompletionCode.IncorrectCallException, "Ordering context " + id + " is not open");
            }
        }

        // [co][i16 distribution][prefix] -> [i16 uuid length][uuid][name][bus name]
        private void CreateTemporary(IByteBuffer data, ushort rn)
        {
            data.ReadShort();
            bool topicSpace = (Distribution)data.ReadShort() == Distribution.All;
            string prefix = new CommsString(data).String;
            CommsString name = new CommsString(store_.CreateTemporary(topicSpace, prefix));
            CommsString bus = new CommsString(engine_.BusName);
            byte[] uuid = store_.MeUuid.ToByteArray();
            IByteBuffer reply = Buffer(2 + uuid.Length + name.EncodingLength + bus.EncodingLength);
            reply.WriteShort((short)uuid.Length);
            reply.Write(uuid);
            name.Encode(reply);
            bus.Encode(reply);
            SendSegment(reply, JFAPSegmentType.CreateTempDestinationResponse, rn);
        }

        // Pushes: read-ahead [co][pq][i16 batch][i64 length][message] (browse alike); returns the message length.
        internal int PushMessage(ConsumerSession session, StoredMessage stored)
        {
            byte[] message = store_.Encode(stored);
            IByteBuffer push = Buffer(14 + message.Length);
            push.WriteShort(connectionObjectId_);
            push.WriteShort(session.ProxyQueueId);
            push.WriteShort(session.Browser ? (short)0 : session.Batch);
            WriteMessage(push, message);
            SendSegment(push, session.Browser ? JFAPSegmentType.BrowseMessage : JFAPSegmentType.ProxyMessage, 0);
            return message.Length;
        }

        // Asynchronous: [co][pq][i16 last in batch][i16 batch][i64 length][message]
        internal void PushAsync(ConsumerSession session, StoredMessage stored, bool lastInBatch)
        {
            byte[] message = store_.Encode(stored);
            IByteBuffer push = Buffer(16 + message.Length);
            push.WriteShort(connectionObjectId_);
            push.WriteShort(session.ProxyQueueId);
            push.WriteShort((short)(lastInBatch ? 1 : 0));
            push.WriteShort(session.Batch);
            WriteMessage(push, message);
            SendSegment(push, JFAPSegmentType.AsyncMessage, 0);
        }

        // Event: [co][i16 event id]; an asynchronous exception adds [pq][exception block].
        internal void SendEvent(EventId eventId, ConsumerSession session, string text)
        {
            CommsString message = new CommsString(text);
            IByteBuffer push = Buffer(14 + message.EncodingLength);
            push.WriteShort(connectionObjectId_);
            push.WriteShort((short)eventId);
            if (session != null)
            {
                push.WriteShort(session.ProxyQueueId);
                WriteException(push, message, CompletionCode.SessionDroppedException);
            }
            try
            {
                SendSegment(push, JFAPSegmentType.EventOccurred, 0);
            }
            catch (Exception)
            {
            }
        }

        // Address: [i16 uuid length][uuid][destination name][bus name]; the name is all the engine keys on.
        private static string ReadAddress(IByteBuffer data)
        {
            short uuidLength = data.ReadShort();
            data.Read(new byte[uuidLength], 0, uuidLength);
            string name = new CommsString(data).String;
            new CommsString(data);
            return name;
        }

        // Exception block: [i16 1][i16 completion code][i16 1 field][i16 Message][message]
        private static void WriteException(IByteBuffer buffer, CommsString message, CompletionCode code)
        {
            buffer.WriteShort(1);
            buffer.WriteShort((short)code);
            buffer.WriteShort(1);
            buffer.WriteShort((short)DataId.Message);
            message.Encode(buffer);
        }

        private void SendException(ushort rn, string text, CompletionCode code)
        {
            CommsString message = new CommsString(text.Length > 4000 ? text.Substring(0, 4000) : text);
            IByteBuffer reply = Buffer(8 + message.EncodingLength);
            WriteException(reply, message, code);
            try
            {
                SendSegment(reply, JFAPSegmentType.Exception, rn);
            }
            catch (Exception)
            {
            }
        }

        private static IByteBuffer Buffer(int size)
        {
            return ByteBufferFactory.Instance.Make(Math.Max(size, 1));
        }

        private void SendSegment(IByteBuffer buffer, JFAPSegmentType segmentType, ushort rn)
        {
            buffer.Flip();
            link_.Send(() => conversation_.Send(buffer, segmentType, rn, Priority, false, null, null, null));
        }
    }
}
