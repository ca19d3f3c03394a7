/*
 * Exercises engine-side features of an SICore connection. Each test starts a fresh engine with
 * Within and connects with the statically imported SibJobsTests helpers (Connect, EndPoint, Queue,
 * Send, Consumer, Text and ME). Most checks use synchronous receives. Listen registers an
 * asynchronous callback whose messages flow into a BlockingCollection, and Next takes from it with
 * a timeout. Engine refusals are checked as typed exceptions, and the last test takes the engine
 * through quiesce, terminate and stop to hear the listener events in order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.SIB.Comms.Client;
using Xunit;
using static IBM.XMS.Tests.SibJobsTests;

namespace IBM.XMS.Tests
{
    // Durable subscriptions, destination configuration, unique ids, clone connection, bifurcated consumers,
    // exception destination, ordering contexts and connection events, against the messaging-engine stand-in.
    public class SibFeaturesTests
    {
        /// <summary>
        /// Sends directly on the connection to the topic space, with no producer session.
        /// </summary>
        private static void Publish(ISICoreConnection conn, ISIDestinationAddress topicSpace, string text)
        {
            conn.Send(JsMessageFactory.Instance.CreateNewJsTextMessage(text), null, topicSpace, CoreDestinationType.TopicSpace, null, null);
        }

        /// <summary>
        /// Attaches to the named durable subscription on ME and starts it. The subscription must
        /// already exist; otherwise SIDurableSubscriptionNotFoundException is thrown, as
        /// EngineRefusalsBecomeTheirExceptions checks.
        /// </summary>
        private static IConsumerSession Subscriber(ISICoreConnection conn, string name, ISIDestinationAddress topicSpace)
        {
            IConsumerSession consumer = conn.CreateConsumerSessionForDurableSubscription(name, ME, topicSpace, null, false, false,
                                                                                         Reliability.AssuredPersistent, false,
                                                                                         Reliability.NotSpecified, false, null);
            consumer.Start(false);
            return consumer;
        }

        // Registers a callback that hands each batch's messages to seen, deleting them when delete is set.
        private static void Listen(IConsumerSession consumer, BlockingCollection<ISIBusMessage> seen, bool delete, IOrderingContext context)
        {
            // Each invocation drains the locked batch into seen. Without delete, the messages stay
            // locked to the consumer, which the bifurcated test needs.
            consumer.RegisterAsynchConsumerCallback(locked =>
            {
                ISIBusMessage message;
                while ((message = locked.NextLocked()) != null)
                {
                    seen.Add(message);
                }
                if (delete)
                {
                    locked.DeleteSeen(null);
                }
            }, 0, 0, 4, context);
            consumer.Start(false);
        }

        /// <summary>
        /// Waits up to 10 s for the next message from the callback and returns its text.
        /// </summary>
        private static string Next(BlockingCollection<ISIBusMessage> seen)
        {
            ISIBusMessage message;
            Assert.True(seen.TryTake(out message, 10000), "no message arrived");
            return Text(message);
        }

        [Fact]
        public void DurableSubscriptionKeepsMessagesForTheNextConsumer()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                ISIDestinationAddress news = Queue("TS.NEWS");
                // The subscription exists before any consumer attaches, so the publication made
                // next is kept for it.
                conn.CreateDurableSubscription("sub", ME, news, null, false, false, null);
                Publish(conn, news, "while away");
                IConsumerSession consumer = Subscriber(conn, "sub", news);
                Assert.Equal("while away", Text(consumer.ReceiveWithWait(null, 5000)));
                consumer.Close();

                // Published while no consumer is attached. The reattached consumer must get it and
                // nothing older.
                Publish(conn, news, "again away");
                consumer = Subscriber(conn, "sub", news);
                Assert.Equal("again away", Text(consumer.ReceiveWithWait(null, 5000)));
                Assert.Null(consumer.ReceiveNoWait(null));
                consumer.Close();
                conn.DeleteDurableSubscription("sub", ME);
                conn.Close();
            });
        }

        [Fact]
        public void EngineRefusalsBecomeTheirExceptions()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                ISIDestinationAddress news = Queue("TS.NEWS");
                conn.CreateDurableSubscription("sub", ME, news, null, false, false, null);
                // Creating the same subscription name twice is refused.
                Assert.Throws<SIDurableSubscriptionAlreadyExistsException>(() => conn.CreateDurableSubscription("sub", ME, news, null, false, false, null));
                IConsumerSession consumer = Subscriber(conn, "sub", news);
                // An attached consumer locks the subscription, so delete is refused until that
                // consumer closes.
                Assert.Throws<SIDestinationLockedException>(() => conn.DeleteDurableSubscription("sub", ME));
                consumer.Close();
                conn.DeleteDurableSubscription("sub", ME);
                // Once the subscription is deleted, another delete and an attempt to attach a
                // consumer both report not found.
                Assert.Throws<SIDurableSubscriptionNotFoundException>(() => conn.DeleteDurableSubscription("sub", ME));
                Assert.Throws<SIDurableSubscriptionNotFoundException>(() => Subscriber(conn, "sub", news));

                // Asking for the configuration of a destination nothing was ever sent to is
                // refused.
                Assert.Throws<SINotPossibleInCurrentConfigurationException>(() => conn.GetDestinationConfiguration(Queue("Q.NEVER")));
                conn.Close();
            });
        }

        [Fact]
        public void DestinationConfigurationComesFromTheEngine()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                // Sending first makes Q.CONF known before its configuration is asked for.
                Send(conn, Queue("Q.CONF"), null, "x");
                IDestinationConfiguration config = conn.GetDestinationConfiguration(Queue("Q.CONF"));
                Assert.Equal(CoreDestinationType.Queue, config.DestinationType);
                Assert.Equal("Q.CONF", config.Name);
                Assert.Equal(conn.MEUuid, config.UUID);
                // The exception destination name is the fixed prefix followed by ME.
                Assert.Equal("_SYSTEM.Exception.Destination." + ME, config.ExceptionDestination);
                conn.Close();
            });
        }

        [Fact]
        public void EachUniqueIdDiffers()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                HashSet<string> ids = new HashSet<string>();
                for (int i = 0; i < 3; i++)
                {
                    // Ids are byte arrays. Base64 gives them value equality in the HashSet, so Add
                    // returns false on a repeat.
                    Assert.True(ids.Add(Convert.ToBase64String(conn.CreateUniqueId())));
                }
                conn.Close();
            });
        }

        [Fact]
        public void CloneSendsAndReceivesLikeTheOriginal()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                // A message sent on one connection is received on the other, in both directions.
                ISICoreConnection clone = conn.CloneConnection();
                Send(clone, Queue("Q.CLONE"), null, "from clone");
                Assert.Equal("from clone", Text(Consumer(conn, Queue("Q.CLONE"), false).ReceiveWithWait(null, 5000)));
                Send(conn, Queue("Q.CLONE"), null, "from original");
                Assert.Equal("from original", Text(Consumer(clone, Queue("Q.CLONE"), false).ReceiveWithWait(null, 5000)));
                clone.Close();
                conn.Close();
            });
        }

        [Fact]
        public void BifurcatedSessionActsOnTheConsumersLockedMessages()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Send(conn, Queue("Q.BIF"), null, "read", "read and delete", "delete", "unlock");
                // This consumer, unlike the others, passes true as its last flag; the bifurcated
                // session below is created from its id.
                IConsumerSession consumer = conn.CreateConsumerSession(Queue("Q.BIF"), CoreDestinationType.Queue, null,
                                                                       Reliability.AssuredPersistent, false, false,
                                                                       Reliability.NotSpecified, true, null);
                BlockingCollection<ISIBusMessage> seen = new BlockingCollection<ISIBusMessage>();
                // delete is false, so all four messages stay locked to the consumer after the
                // callback.
                Listen(consumer, seen, false, null);
                SIMessageHandle[] handles = new SIMessageHandle[4];
                for (int i = 0; i < 4; i++)
                {
                    // These handles name the locked messages for the bifurcated session.
                    handles[i] = ((IJsMessage)seen.Take()).MessageHandle;
                }
                consumer.Stop();

                IBifurcatedConsumerSession bifurcated = conn.CreateBifurcatedConsumerSession(consumer.Id);
                // ReadSet returns a message and keeps it, ReadAndDeleteSet returns it and deletes
                // it, DeleteSet deletes without reading, and UnlockSet releases the lock.
                Assert.Equal("read", Text(Assert.Single(bifurcated.ReadSet(new[] { handles[0] }))));
                Assert.Equal("read and delete", Text(Assert.Single(bifurcated.ReadAndDeleteSet(new[] { handles[1] }, null))));
                bifurcated.DeleteSet(new[] { handles[2] }, null);
                bifurcated.UnlockSet(new[] { handles[3] });
                // Reading all four handles again returns only read: two are deleted, and unlock is
                // no longer locked to this consumer.
                Assert.Equal(new[] { "read" }, Array.ConvertAll(bifurcated.ReadSet(handles), Text));
                bifurcated.Close();
                consumer.Close();

                // After the consumer closes, read (still locked until then) and unlock come back
                // in send order, and the deleted two are gone.
                IConsumerSession other = Consumer(conn, Queue("Q.BIF"), false);
                Assert.Equal("read", Text(other.ReceiveNoWait(null)));
                Assert.Equal("unlock", Text(other.ReceiveNoWait(null)));
                Assert.Null(other.ReceiveNoWait(null));
                conn.Close();
            });
        }

        [Fact]
        public void MessageSentToTheExceptionDestinationCanBeReceivedThere()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Send(conn, Queue("Q.POISON"), null, "poison");
                ISIBusMessage message = Consumer(conn, Queue("Q.POISON"), false).ReceiveNoWait(null);
                // The received message is sent on to the queue's exception destination. That
                // destination's name comes from the queue's configuration, and the consumer below
                // reads from it.
                conn.SendToExceptionDestination(Queue("Q.POISON"), message, 1, new[] { "Q.POISON" }, null, null);
                string exceptionDestination = conn.GetDestinationConfiguration(Queue("Q.POISON")).ExceptionDestination;
                Assert.Equal("poison", Text(Consumer(conn, Queue(exceptionDestination), false).ReceiveWithWait(null, 5000)));
                conn.Close();
            });
        }

        [Fact]
        public void OrderingContextServesAProducerAndAnAsynchronousConsumer()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                // Cast to the proxy to read Id, the number the engine gave the context.
                OrderingContextProxy context = (OrderingContextProxy)conn.CreateOrderingContext();
                short first = context.Id;
                IProducerSession producer = conn.CreateProducerSession(Queue("Q.ORDERED"), CoreDestinationType.Queue, context, null);
                IConsumerSession consumer = conn.CreateConsumerSession(Queue("Q.ORDERED"), CoreDestinationType.Queue, null,
                                                                       Reliability.AssuredPersistent, false, false,
                                                                       Reliability.NotSpecified, false, null);
                BlockingCollection<ISIBusMessage> seen = new BlockingCollection<ISIBusMessage>();
                // The producer and the callback consumer share the context, and the callback
                // deletes each batch it sees.
                Listen(consumer, seen, true, context);
                for (int i = 1; i <= 5; i++)
                {
                    producer.Send(JsMessageFactory.Instance.CreateNewJsTextMessage("o" + i), null);
                }
                // The five messages must arrive in send order.
                for (int i = 1; i <= 5; i++)
                {
                    Assert.Equal("o" + i, Next(seen));
                }
                consumer.Stop();
                consumer.Close();
                producer.Close();

                // Its last user gone, the context was closed; a new user opens it again on the engine.
                conn.CreateProducerSession(Queue("Q.ORDERED"), CoreDestinationType.Queue, context, null).Close();
                Assert.NotEqual(first, context.Id);
                conn.Close();
            });
        }

        /// <summary>
        /// Turns every connection event into a string in Heard so the test can wait for the events
        /// in order. Asynchronous exceptions are recorded by their type name.
        /// </summary>
        private sealed class Listener : ISICoreConnectionListener
        {
            public readonly BlockingCollection<string> Heard = new BlockingCollection<string>();

            public void CommsFailure(ISICoreConnection conn, SIConnectionLostException exception)
            {
                Heard.Add("comms failure");
            }

            public void MeQuiescing(ISICoreConnection conn)
            {
                Heard.Add("quiescing");
            }

            public void MeTerminated(ISICoreConnection conn)
            {
                Heard.Add("terminated");
            }

            public void AsynchronousException(IConsumerSession consumer, Exception exception)
            {
                Heard.Add(exception.GetType().Name);
            }

            /// <summary>
            /// Waits up to 10 s for the next event.
            /// </summary>
            public string Next()
            {
                string heard;
                Assert.True(Heard.TryTake(out heard, 10000), "no event arrived");
                return heard;
            }
        }

        [Fact]
        public void ListenersHearTheEnginesEventsAndTheLinksLoss()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Listener listener = new Listener();
                conn.AddConnectionListener(listener);
                IConsumerSession consumer = conn.CreateConsumerSession(Queue("Q.EVENTS"), CoreDestinationType.Queue, null,
                                                                       Reliability.AssuredPersistent, false, false,
                                                                       Reliability.NotSpecified, false, null);
                Listen(consumer, new BlockingCollection<ISIBusMessage>(), true, null);

                // Quiesce yields MeQuiescing. Terminate first drops the session, heard as an
                // asynchronous SISessionDroppedException, and then MeTerminated. Stopping the
                // engine breaks the link, which is reported as a comms failure.
                engine.Quiesce();
                Assert.Equal("quiescing", listener.Next());
                engine.Terminate();
                Assert.Equal("SISessionDroppedException", listener.Next());
                Assert.Equal("terminated", listener.Next());
                engine.Stop();
                Assert.Equal("comms failure", listener.Next());
            });
        }
    }
}
