// Stand-in for a SIB messaging engine: the destinations and messages it holds in memory, its durable
// subscriptions, its sessions and its local transactions. A queue delivers each message once; a topic space
// copies each message to every consumer present when it arrives and to every durable subscription on it.
// One lock guards it all.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Match;
using IBM.XMS.Util;

namespace IBM.XMS.Stubs
{
    internal sealed class StoredMessage
    {
        public long Value;
        public IJsMessage Message;
        public string Discriminator;
        public int Redelivered;
        public object Owner;
        public List<StoredMessage> Source;
    }

    internal sealed class Destination
    {
        public string Name;
        public bool IsTopicSpace;
        public string ExceptionDestination;
        public readonly List<StoredMessage> Messages = new List<StoredMessage>();
    }

    internal sealed class Subscription
    {
        public Destination Destination;
        public string Discriminator;
        public readonly List<StoredMessage> Messages = new List<StoredMessage>();
    }

    internal sealed class Transaction
    {
        public readonly List<ThreadStart> OnCommit = new List<ThreadStart>();
        public readonly List<ThreadStart> OnRollback = new List<ThreadStart>();
    }

    internal class Session
    {
        public short Id;
        public EngineConversation Conversation;
        public Destination Destination;
        public string Discriminator;
    }

    internal sealed class ConsumerSession : Session
    {
        public List<StoredMessage> Source;
        public Subscription Subscription;
        public short ProxyQueueId;
        public bool ReadAhead;
        public bool Browser;
        public bool Started;
        public Reliability Unrecoverable;
        public int Window;
        public int SentSinceRequest;
        public short Batch;
        public bool Async;
        public int MaxBatch;
        public bool BatchRequested;
        public long BrowseCursor;
        public string Stream;
        public ISelector Selector;
    }

    internal sealed class BifurcatedSession : Session
    {
        public ConsumerSession Consumer;
    }

    // A request the engine refuses, answered with the exception reply of its completion code.
    internal sealed class EngineException : Exception
    {
        public readonly CompletionCode Code;

        public EngineException(CompletionCode code, string message) : base(message)
        {
            Code = code;
        }
    }

    internal sealed class PendingReceive
    {
        public EngineConversation Conversation;
        public ConsumerSession Session;
        public List<StoredMessage> Source;
        public string Discriminator;
        public ISelector Selector;
        public Transaction Transaction;
        public Action<StoredMessage> Reply;
        public Timer Timer;
    }

    internal sealed partial class MessageStore
    {
        private readonly Dictionary<string, Destination> destinations_ = new Dictionary<string, Destination>();
        private readonly Dictionary<string, Subscription> subscriptions_ = new Dictionary<string, Subscription>();
        private readonly Dictionary<short, Session> sessions_ = new Dictionary<short, Session>();
        private readonly List<PendingReceive> pending_ = new List<PendingReceive>();
        private readonly SIBUuid8 meUuid_;
        private readonly string exceptionDestination_;
        private short nextSessionId_;
        private long nextValue_;
        private int nextTemporary_;

        public MessageStore(SIBUuid8 meUuid, string exceptionDestination)
        {
            meUuid_ = meUuid;
            exceptionDestination_ = exceptionDestination;
            Lookup(exceptionDestination, CoreDestinationType.Queue);
        }

        public object Lock
        {
            get { return this; }
        }

        public SIBUuid8 MeUuid
        {
            get { return meUuid_; }
        }

        public Destination Lookup(string name, CoreDestinationType type)
        {
            Destination destination;
            if (!destinations_.TryGetValue(name, out destination))
            {
                destination = new Destination();
                destination.Name = name;
                destination.IsTopicSpace = type == CoreDestinationType.TopicSpace;
                destination.ExceptionDestination = exceptionDestination_;
                destinations_[name] = destination;
            }
            return destination;
        }

        // A destination the engine holds; an unknown one is refused.
        public Destination Known(string name)
        {
            Destination destination;
            if (!destinations_.TryGetValue(name, out destination))
            {
                throw new EngineException(CompletionCode.NotPossibleInCurrentConfigurationException, "Destination " + name + " not found");
            }
            return destination;
        }

        public void CreateSubscription(string name, Destination destination, string discriminator)
        {
            if (subscriptions_.ContainsKey(name))
            {
                throw new EngineException(CompletionCode.DurableSubscriptionAlreadyExistsException, "Durable subscription " + name + " already exists");
            }
            Subscription subscription = new Subscription();
            subscription.Destination = destination;
            subscription.Discriminator = discriminator;
            subscriptions_[name] = subscription;
        }

        public Subscription FindSubscription(string name)
        {
            Subscription subscription;
            if (!subscriptions_.TryGetValue(name, out subscription))
            {
                throw new EngineException(CompletionCode.DurableSubscriptionNotFoundException, "Durable subscription " + name + " not found");
            }
            return subscription;
        }

        public void DeleteSubscription(string name)
        {
            Subscription subscription = FindSubscription(name);
            foreach (Session session in sessions_.Values)
            {
                ConsumerSession consumer = session as ConsumerSession;
                if (consumer != null && consumer.Subscription == subscription)
                {
                    throw new EngineException(CompletionCode.DestinationLockedException, "Durable subscription " + name + " has a consumer");
                }
            }
            subscriptions_.Remove(name);
        }

        public string CreateTemporary(bool topicSpace, string prefix)
        {
            string name = (topicSpace ? "_T" : "_Q") + prefix + "_" + (++nextTemporary_);
            Lookup(name, topicSpace ? CoreDestinationType.TopicSpace : CoreDestinationType.Queue);
            return name;
        }

        public void DeleteDestination(string name)
        {
            destinations_.Remove(name);
        }

        public short AddSession(Session session)
        {
            do
            {
                nextSessionId_++;
            }
            while (nextSessionId_ <= 0 || sessions_.ContainsKey(nextSessionId_));
            session.Id = nextSessionId_;
            sessions_[session.Id] = session;
            return session.Id;
        }

        public T FindSession<T>(short id) where T : Session
        {
            Session session;
            sessions_.TryGetValue(id, out session);
            return session as T;
        }

        // Consumer sessions on a topic space get their own list of messages, those of a durable subscription its list.
        public void AttachConsumer(ConsumerSession session)
        {
            session.Source = session.Subscription != null ? session.Subscription.Messages
                : session.Destination.IsTopicSpace && !session.Browser ? new List<StoredMessage>() : session.Destination.Messages;
        }

        public void CloseSession(Session session)
        {
            sessions_.Remove(session.Id);
            ConsumerSession consumer = session as ConsumerSession;
            if (consumer != null)
            {
                foreach (StoredMessage stored in consumer.Source)
                {
                    if (stored.Owner == consumer)
                    {
                        stored.Owner = null;
                    }
                }
                CancelPending(p => p.Session == consumer);
            }
            Pump();
        }

        public void CloseConversation(EngineConversation conversation)
        {
            List<Session> sessions = new List<Session>();
            foreach (Session session in sessions_.Values)
            {
                if (session.Conversation == conversation)
                {
                    sessions.Add(session);
                }
            }
            foreach (Session session in sessions)
            {
                CloseSession(session);
            }
            CancelPending(p => p.Conversation == conversation);
        }

        // When the engine terminates: each asynchronous consumer is told that its session is dropped.
        public void DropAsynchronousConsumers(string reason)
        {
            foreach (Session session in new List<Session>(sessions_.Values))
            {
                ConsumerSession consumer = session as ConsumerSession;
                if (consumer != null && consumer.Async)
                {
                    consumer.Conversation.SendEvent(EventId.AsyncException, consumer, reason);
                    CloseSession(consumer);
                }
            }
        }

        private void CancelPending(Predicate<PendingReceive> match)
        {
            foreach (PendingReceive pending in pending_.FindAll(match))
            {
                pending_.Remove(pending);
                if (pending.Timer != null)
                {
                    pending.Timer.Dispose();
                }
            }
        }

        // Stores a message sent to a destination, now or when its transaction commits.
        public void Put(Destination destination, IJsMessage message, string discriminator, Transaction transaction)
        {
            if (transaction != null)
            {
                transaction.OnCommit.Add(delegate { Put(destination, message, discriminator, null); });
                return;
            }

            if (destination.IsTopicSpace)
            {
                foreach (Session session in sessions_.Values)
                {
                    ConsumerSession consumer = session as ConsumerSession;
                    if (consumer != null && !consumer.Browser && consumer.Subscription == null && consumer.Destination == destination
                        && Matches(consumer.Discriminator, discriminator) && Selection.Accepts(consumer.Selector, message)
                        && !SentMulticast(consumer, message))
                    {
                        Add(consumer.Source, message, discriminator);
                    }
                }
                foreach (Subscription subscription in subscriptions_.Values)
                {
                    if (subscription.Destination == destination && Matches(subscription.Discriminator, discriminator))
                    {
                        Add(subscription.Messages, message, discriminator);
                    }
                }
            }
            else
            {
                Add(destination.Messages, message, discriminator);
            }
            Pump();
        }

        private void Add(List<StoredMessage> source, IJsMessage message, string discriminator)
        {
            StoredMessage stored = new StoredMessage();
            stored.Value = ++nextValue_;
            stored.Message = message;
            stored.Discriminator = discriminator;
            stored.Source = source;
            source.Add(stored);
        }

        private static bool Matches(string wanted, string discriminator)
        {
            return string.IsNullOrEmpty(wanted) || wanted == discriminator;
        }

        public StoredMessage FirstAvailable(List<StoredMessage> source, string discriminator, ISelector selector)
        {
            foreach (StoredMessage stored in source)
            {
                if (stored.Owner == null && Matches(discriminator, stored.Discriminator) && Selection.Accepts(selector, stored.Message))
                {
                    return stored;
                }
            }
            return null;
        }

        // A destructive receive: the message goes now, or when its transaction commits.
        public void Take(StoredMessage stored, Transaction transaction)
        {
            if (transaction == null)
            {
                stored.Source.Remove(stored);
            }
            else
            {
                LockFor(stored, transaction);
            }
        }

        public void LockFor(StoredMessage stored, Transaction transaction)
        {
            stored.Owner = transaction;
            transaction.OnCommit.Add(delegate { stored.Source.Remove(stored); });
            transaction.OnRollback.Add(delegate { Unlock(stored); });
        }

        public void Unlock(StoredMessage stored)
        {
            stored.Owner = null;
            stored.Redelivered++;
        }

        public StoredMessage FindLocked(ConsumerSession session, long value)
        {
            foreach (StoredMessage stored in session.Source)
            {
                if (stored.Value == value && stored.Owner == session)
                {
                    return stored;
                }
            }
            return null;
        }

        public void Complete(Transaction transaction, bool commit)
        {
            foreach (ThreadStart work in commit ? transaction.OnCommit : transaction.OnRollback)
            {
                work();
            }
            Pump();
        }

        // The message as the client reads it: stamped with its handle and redelivery count.
        public byte[] Encode(StoredMessage stored)
        {
            stored.Message.MessageHandle = new JsMessageHandle(stored.Value, meUuid_);
            stored.Message.RedeliveredCount = stored.Redelivered;
            IList parts = stored.Message.Encode(null);
            int length = 0;
            foreach (byte[] part in parts)
            {
                length += part.Length;
            }
            byte[] bytes = new byte[length];
            int offset = 0;
            foreach (byte[] part in parts)
            {
                Buffer.BlockCopy(part, 0, bytes, offset, part.Length);
                offset += part.Length;
            }
            return bytes;
        }

        public static IJsMessage Decode(IByteBuffer data, long length)
        {
            return JsMessageFactory.Instance.CreateInboundJsMessage(data.ByteArray, data.Position, (int)length);
        }

        public void AddPending(PendingReceive pending, long timeout)
        {
            pending_.Add(pending);
            if (timeout > 0)
            {
                pending.Timer = new Timer(delegate
                {
                    lock (Lock)
                    {
                        if (pending_.Remove(pending))
                        {
                            pending.Reply(null);
                        }
                    }
                }, null, timeout, Timeout.Infinite);
            }
            Pump();
        }

        // Hands available messages to whoever waits for them: synchronous receives, read-ahead
        // consumers with room in their byte window and asynchronous consumers that asked for a batch.
        public void Pump()
        {
            foreach (PendingReceive pending in pending_.ToArray())
            {
                if (pending.Session != null && !pending.Session.Started)
                {
                    continue;
                }
                StoredMessage stored = FirstAvailable(pending.Source, pending.Discriminator, pending.Selector);
                if (stored != null)
                {
                    pending_.Remove(pending);
                    if (pending.Timer != null)
                    {
                        pending.Timer.Dispose();
                    }
                    pending.Reply(stored);
                    Take(stored, pending.Transaction);
                }
            }

            foreach (Session session in new List<Session>(sessions_.Values))
            {
                ConsumerSession consumer = session as ConsumerSession;
                if (consumer == null || consumer.Browser)
                {
                    continue;
                }
                if (consumer.Async)
                {
                    if (consumer.Started && consumer.BatchRequested)
                    {
                        List<StoredMessage> batch = new List<StoredMessage>();
                        StoredMessage stored;
                        while (batch.Count < Math.Max(1, consumer.MaxBatch)
                               && (stored = FirstAvailable(consumer.Source, consumer.Discriminator, consumer.Selector)) != null)
                        {
                            stored.Owner = consumer;
                            batch.Add(stored);
                        }
                        for (int i = 0; i < batch.Count; i++)
                        {
                            consumer.Conversation.PushAsync(consumer, batch[i], i == batch.Count - 1);
                        }
                        if (batch.Count > 0)
                        {
                            consumer.BatchRequested = false;
                        }
                    }
                }
                else if (consumer.ReadAhead)
                {
                    StoredMessage stored;
                    while (consumer.SentSinceRequest < consumer.Window
                           && (stored = FirstAvailable(consumer.Source, consumer.Discriminator, consumer.Selector)) != null)
                    {
                        PushReadAhead(consumer, stored);
                    }
                }
            }
        }

        public void PushReadAhead(ConsumerSession consumer, StoredMessage stored)
        {
            if (stored.Message.Reliability > consumer.Unrecoverable)
            {
                stored.Owner = consumer;
            }
            else
            {
                stored.Source.Remove(stored);
            }
            consumer.SentSinceRequest += consumer.Conversation.PushMessage(consumer, stored);
        }
    }
}
