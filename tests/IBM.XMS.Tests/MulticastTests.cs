/*
 * Tests multicast delivery of topic publications. An SICore connection asks for multicast through
 * its properties, consumers subscribe to topics in a topic space, and publications reach them
 * through a UDP group on the loopback interface rather than over the connection. Within sets the
 * engine's group and the shared DataPort, Connect maps XMS-keyed properties into SI connection
 * properties, and Subscribe and Publish wrap session creation. Further tests drive the stream
 * receiver directly with StreamPacket datagrams and check that bad stream data reaches a
 * connection listener as an asynchronous exception. The subscription checks are then repeated
 * against the WMQI broker.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using com.ibm.rmm.receiver;
using IBM.XMS.Comms.Multicast;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.Impl;
using IBM.XMS.Stubs;
using IBM.XMS.Util;
using Xunit;

namespace IBM.XMS.Tests
{
    // Multicast consumers of a topic space through the SICore API, against the messaging-engine stand-in (SIB) and
    // the RTT broker stand-in (WMQI), which send to a multicast group on the loopback interface.
    public class MulticastTests
    {
        /// <summary>
        /// An administratively scoped IPv4 multicast group. The SIB tests and the stream receiver
        /// test use it; the WMQI delivery test uses a second group.
        /// </summary>
        private const string Group = "239.255.77.1";

        // Like a real engine's, the data port stays the same from engine to engine: the client keeps one RMM
        // receiver per process, on the data port of its first multicast consumer, until its last one closes.
        private static readonly int DataPort = FreePort();

        /// <summary>
        /// Binds a UDP socket to port 0 on loopback so the operating system picks an unused port,
        /// reads the port back and closes the socket. The port is free at that moment, but nothing
        /// holds it afterwards.
        /// </summary>
        private static int FreePort()
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                return ((IPEndPoint)socket.LocalEndPoint).Port;
            }
        }

        /// <summary>
        /// Runs job against a fresh engine whose multicast group and data port are set through the
        /// configure callback of SibJobsTests.Within. A null group gives an engine without
        /// multicast.
        /// </summary>
        private static void Within(string group, Action<MessagingEngine> job)
        {
            SibJobsTests.Within(job, engine =>
            {
                engine.MulticastGroup = group;
                engine.MulticastPort = DataPort;
            });
        }

        /// <summary>
        /// multicast sets the connection's multicast mode: these tests pass 1 for a multicast-only
        /// connection and 2 for one that takes both unicast and multicast.
        /// </summary>
        private static ISICoreConnection Connect(MessagingEngine engine, int multicast)
        {
            Hashtable props = new Hashtable();
            props[XMSC.CONNECTION_TYPE] = XMSC.CT_WPM;
            props["busName"] = "testBus";
            // The provider endpoint is the engine on loopback at its port, with the
            // BootstrapBasicMessaging chain.
            props["XMSC_WPM_PROVIDER_ENDPOINTS"] = "127.0.0.1:" + engine.Port + ":BootstrapBasicMessaging";
            // The group is joined on the loopback interface, the same one the engine sends on.
            props["XMSC_WPM_MULTICAST_INTERFACE"] = "127.0.0.1";
            props["multicast"] = multicast;
            // PropertyMapper turns the XMS-keyed table into SI connection properties, and the WPM
            // factory then connects with the shared test credentials.
            SICoreConnectionProperties siProps = PropertyMapper.XmsToSIConnectionFactoryProperties(props);
            return ConnectionFactoryFactory.GetFactory(XMSC.CT_WPM).CreateConnection(SibJobsTests.User, SibJobsTests.Password, siProps);
        }

        /// <summary>
        /// The topic goes into the criteria with no selector, and reliability is
        /// ExpressNonPersistent. The session is started before it is returned so that receives can
        /// deliver; readAhead defaults to true.
        /// </summary>
        private static IConsumerSession Subscribe(ISICoreConnection conn, ISIDestinationAddress topics, string topic, bool readAhead = true)
        {
            ISelectionCriteria criteria = SelectionCriteriaFactory.Instance.CreateSelectionCriteria(topic, null, SelectorDomain.JMS);
            IConsumerSession consumer = conn.CreateConsumerSession(topics, CoreDestinationType.TopicSpace, criteria, Reliability.ExpressNonPersistent,
                                                                   readAhead, false, Reliability.NotSpecified, false, null);
            consumer.Start(false);
            return consumer;
        }

        private static void Publish(ISICoreConnection conn, ISIDestinationAddress topics, string topic, params string[] texts)
        {
            // One producer per call, bound to the topic. The texts are sent in order, then the
            // producer is closed.
            IProducerSession producer = conn.CreateProducerSession(topics, topic, CoreDestinationType.TopicSpace, null, null);
            foreach (string text in texts)
            {
                producer.Send(JsMessageFactory.Instance.CreateNewJsTextMessage(text), null);
            }
            producer.Close();
        }

        private static string Text(ISIBusMessage message)
        {
            // Returns null for a receive that timed out, so Assert.Null can check for no message.
            return message == null ? null : ((IJsJmsMessage)message).Text;
        }

        [Fact]
        public void MulticastConsumerReceivesWhatIsPublishedToItsTopic()
        {
            Within(Group, engine =>
            {
                ISICoreConnection conn = Connect(engine, 1);
                ISIDestinationAddress topics = SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("Default.Topic.Space", false);
                IConsumerSession consumer = Subscribe(conn, topics, "sport/football");
                // MulticastEnabled shows that this consumer was set up to take its messages from
                // the group.
                Assert.True(consumer.MulticastEnabled);

                Publish(conn, topics, "sport/football", "kick-off", "goal");
                // Published to another topic. The 300 ms receive below must come back empty, which
                // shows the consumer gets only its own topic.
                Publish(conn, topics, "sport/tennis", "ace");
                Assert.Equal("kick-off", Text(consumer.ReceiveWithWait(null, 5000)));
                Assert.Equal("goal", Text(consumer.ReceiveWithWait(null, 5000)));
                Assert.Null(consumer.ReceiveWithWait(null, 300));
                consumer.Close();
                conn.Close();
            });
        }

        // The XMS API asks for no read-ahead; a multicast consumer gets it all the same.
        [Fact]
        public void MulticastConsumerWithoutReadAheadReceives()
        {
            Within(Group, engine =>
            {
                ISICoreConnection conn = Connect(engine, 1);
                ISIDestinationAddress topics = SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("Default.Topic.Space", false);
                IConsumerSession consumer = Subscribe(conn, topics, "news", false);
                // The consumer is still multicast even though readAhead is false.
                Assert.True(consumer.MulticastEnabled);
                Publish(conn, topics, "news", "hello");
                Assert.Equal("hello", Text(consumer.ReceiveWithWait(null, 5000)));
                consumer.Close();
                conn.Close();
            });
        }

        // Messages a callback leaves unseen are unlocked and come back once.
        [Fact]
        public void MulticastMessagesLeftUnseenAreDeliveredAgain()
        {
            Within(Group, engine =>
            {
                ISICoreConnection conn = Connect(engine, 1);
                Listener listener = new Listener();
                conn.AddConnectionListener(listener);
                ISIDestinationAddress topics = SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("Default.Topic.Space", false);
                IConsumerSession consumer = Subscribe(conn, topics, "news");
                BlockingCollection<string> seen = new BlockingCollection<string>();
                // Counts callback invocations, which can come from another thread, hence
                // Interlocked.
                int calls = 0;
                // The consumer is stopped while the callback is registered and started again
                // afterwards.
                consumer.Stop();
                consumer.RegisterAsynchConsumerCallback(locked =>
                {
                    // The first two invocations return without reading, so their locked messages
                    // stay unseen. From the third on, the callback drains what is locked into seen
                    // and deletes it.
                    if (Interlocked.Increment(ref calls) <= 2)
                    {
                        return;
                    }
                    ISIBusMessage message;
                    while ((message = locked.NextLocked()) != null)
                    {
                        seen.Add(Text(message));
                    }
                    locked.DeleteSeen(null);
                }, 0, 0, 4, null);
                consumer.Start(false);
                Publish(conn, topics, "news", "again");
                string got;
                // If nothing arrives within 5 s, the failure message includes any asynchronous
                // exception the listener caught.
                Assert.True(seen.TryTake(out got, 5000), "not delivered again: " + listener.Exception);
                Assert.Equal("again", got);
                // Redelivery must not have raised an asynchronous exception.
                Assert.Null(listener.Exception);
                consumer.Close();
                conn.Close();
            });
        }

        [Fact]
        public void MulticastNeedsATopicSpaceAndAnEngineThatOffersIt()
        {
            // A queue consumer of a connection that takes unicast and multicast gets its messages over the connection.
            Within(Group, engine =>
            {
                // Mode 2 takes unicast and multicast. A queue is not a topic space, so the
                // consumer is not multicast and gets its message over the connection.
                ISICoreConnection conn = Connect(engine, 2);
                ISIDestinationAddress queue = SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("Q.MC", false);
                IConsumerSession consumer = conn.CreateConsumerSession(queue, CoreDestinationType.Queue, null, Reliability.ExpressNonPersistent,
                                                                       true, false, Reliability.NotSpecified, false, null);
                consumer.Start(false);
                Assert.False(consumer.MulticastEnabled);
                IProducerSession producer = conn.CreateProducerSession(queue, CoreDestinationType.Queue, null, null);
                producer.Send(JsMessageFactory.Instance.CreateNewJsTextMessage("unicast"), null);
                Assert.Equal("unicast", Text(consumer.ReceiveWithWait(null, 5000)));
                conn.Close();
            });
            // A multicast-only connection to an engine without multicast cannot consume from a topic space.
            Within(null, engine =>
            {
                // Mode 1 is multicast only, and this engine was started with a null group.
                ISICoreConnection conn = Connect(engine, 1);
                ISIDestinationAddress topics = SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("Default.Topic.Space", false);
                SIException e = Assert.Throws<SIException>(() => Subscribe(conn, topics, "news"));
                // The refusal is identified by the start of the exception message.
                Assert.StartsWith("MULTICAST_NOT_AVAILABLE_SICO2031", e.Message);
                conn.Close();
            });
        }

        /// <summary>
        /// Keeps the last asynchronous exception and its consumer and then sets Told; the other
        /// connection events are ignored.
        /// </summary>
        private sealed class Listener : ISICoreConnectionListener
        {
            public readonly ManualResetEvent Told = new ManualResetEvent(false);
            public IConsumerSession Consumer;
            public Exception Exception;

            public void CommsFailure(ISICoreConnection conn, SIConnectionLostException exception)
            {
            }

            public void MeQuiescing(ISICoreConnection conn)
            {
            }

            public void MeTerminated(ISICoreConnection conn)
            {
            }

            public void AsynchronousException(IConsumerSession consumer, Exception exception)
            {
                Consumer = consumer;
                Exception = exception;
                Told.Set();
            }
        }

        /// <summary>
        /// Sends one packet out on the loopback interface to the group at port, encoded by
        /// StreamPacket from the stream name, the number 1 and the raw payload.
        /// </summary>
        private static void SendDatagram(int port, string stream, byte[] payload)
        {
            using (Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                // The MulticastInterface option makes the datagram leave on loopback, where the
                // receivers joined the group.
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                socket.SendTo(StreamPacket.Encode(stream, 1, payload), new IPEndPoint(IPAddress.Parse(Group), port));
            }
        }

        /// <summary>
        /// Collects each delivered message as topic=text, with the bytes decoded as UTF-8, in a
        /// collection the test can wait on with a timeout.
        /// </summary>
        private sealed class StreamListener : IMulticastStreamReceiveListener
        {
            public readonly BlockingCollection<string> Received = new BlockingCollection<string>();

            public void OnMessage(string topic, IByteBuffer message)
            {
                Received.Add(topic + "=" + Encoding.UTF8.GetString(message.ByteArray));
            }

            public void Closed(IMulticastReceiver multicastReceiver)
            {
            }
        }

        // The receiver of the WMQI multicast subscriptions: it takes the stream of a registered topic from the
        // broker's address only, and a closed receiver is not handed out again.
        [Fact]
        public void StreamReceiverTakesItsTopicStreamAgainAfterItWasClosed()
        {
            // This socket plays the broker: its bound port serves as the data port, and its
            // loopback address is the source the receiver registers.
            using (Socket broker = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
            {
                broker.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                broker.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                int port = ((IPEndPoint)broker.LocalEndPoint).Port;
                IPEndPoint group = new IPEndPoint(IPAddress.Parse(Group), port);
                NameValueCollection props = new NameValueCollection();
                props["DataPort"] = port.ToString();
                props["MulticastInterface"] = "127.0.0.1";
                // One enabled topic on the shared group; the same object is registered in both
                // rounds.
                MulticastTopic topic = new MulticastTopic();
                topic.Topic = "prices/ibm";
                topic.GroupAddress = Group;
                topic.Enabled = true;
                // In each of the two rounds a receiver is taken from the factory, registered,
                // read, deregistered and closed. Round 2 passes only if the factory hands out a
                // working receiver after the first one was closed.
                for (int round = 1; round <= 2; round++)
                {
                    IMulticastStreamReceiver receiver = MulticastFactory.Instance.GetStreamReceiver(props);
                    StreamListener listener = new StreamListener();
                    Assert.True(receiver.RegisterTopic(topic, IPAddress.Loopback, listener, false, false));
                    // A packet for an unregistered topic goes out first. The listener must skip
                    // it, so the first item taken is the one for prices/ibm.
                    broker.SendTo(StreamPacket.Encode("prices/hp", round, Encoding.UTF8.GetBytes("other")), group);
                    broker.SendTo(StreamPacket.Encode("prices/ibm", round, Encoding.UTF8.GetBytes("round " + round)), group);
                    string got;
                    Assert.True(listener.Received.TryTake(out got, 5000));
                    Assert.Equal("prices/ibm=round " + round, got);
                    // Deregistration must report success before the receiver is closed.
                    Assert.True(receiver.DeregisterTopic(listener, IPAddress.Loopback, topic, false));
                    receiver.Close();
                }
            }
        }

        [Fact]
        public void BadDataOnTheStreamClosesTheConsumerWithAnAsynchronousException()
        {
            Within(Group, engine =>
            {
                ISICoreConnection conn = Connect(engine, 1);
                Listener listener = new Listener();
                conn.AddConnectionListener(listener);
                ISIDestinationAddress topics = SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("Default.Topic.Space", false);
                IConsumerSession consumer = Subscribe(conn, topics, "news");

                // The engine names a consumer's stream <topic space>:<consumer id>.
                SendDatagram(engine.MulticastPort, "Default.Topic.Space:" + consumer.Id, new byte[] { 0xBE, 0xEF, 0, 0 });
                // Four bytes that the test treats as bad data are sent under this consumer's
                // stream name. Within 5 s the listener must report an SIConnectionLostException
                // for this very consumer.
                Assert.True(listener.Told.WaitOne(5000));
                Assert.Same(consumer, listener.Consumer);
                Assert.IsType<SIConnectionLostException>(listener.Exception);
                // After the failure the consumer no longer delivers, so a later publication does
                // not reach it.
                Publish(conn, topics, "news", "late");
                Assert.Null(consumer.ReceiveWithWait(null, 300));
                conn.Close();
            });
        }

        /// <summary>
        /// Runs job on a connection to a fresh WMQI broker configured with group, where null means
        /// no multicast, and closes the connection after job returns.
        /// </summary>
        private static void WithinBroker(string group, Action<ISICoreConnection> job)
        {
            WmqiTests.Within(broker =>
            {
                ISICoreConnection conn = WmqiTests.Connect(broker.Port);
                job(conn);
                conn.Close();
            }, broker => broker.MulticastGroup = group);
        }

        /// <summary>
        /// The address is cast to its implementation type to set MulticastEnabled, which decides
        /// whether the subscription is multicast. Reliability is best-effort non-persistent and
        /// there is no read-ahead.
        /// </summary>
        private static IConsumerSession WmqiSubscribe(ISICoreConnection conn, string topic, bool multicast)
        {
            ISelectionCriteria criteria = SelectionCriteriaFactory.Instance.CreateSelectionCriteria(topic, null, SelectorDomain.JMS);
            JsDestinationAddressImpl topics = (JsDestinationAddressImpl)SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("topics", false);
            topics.MulticastEnabled = multicast;
            IConsumerSession consumer = conn.CreateConsumerSession(topics, CoreDestinationType.TopicSpace, criteria,
                                                                   Reliability.BestEffortNonPersistent, false, false, Reliability.BestEffortNonPersistent, false, null);
            consumer.Start(false);
            return consumer;
        }

        /// <summary>
        /// The topic goes in the message's discriminator, and the message is sent directly on the
        /// connection to the topics space, with no producer session.
        /// </summary>
        private static void WmqiPublish(ISICoreConnection conn, string topic, string text)
        {
            IJsJmsMessage message = JsMessageFactory.Instance.CreateNewJsTextMessage(text);
            message.Discriminator = topic;
            conn.Send(message, null, SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("topics", false), CoreDestinationType.TopicSpace, null, null);
        }

        [Fact]
        public void WmqiMulticastSubscriptionReceivesPublicationsFromTheGroup()
        {
            // This test uses its own group, separate from the one the SIB tests use.
            WithinBroker("239.255.77.2", conn =>
            {
                // + matches one level, so prices/+ covers prices/ibm. news/ibm matches neither
                // subscription.
                IConsumerSession multicast = WmqiSubscribe(conn, "prices/+", true);
                IConsumerSession unicast = WmqiSubscribe(conn, "prices/ibm", false);
                WmqiPublish(conn, "prices/ibm", "101");
                WmqiPublish(conn, "news/ibm", "merger");
                Assert.Equal("101", Text(multicast.ReceiveWithWait(null, 5000)));
                Assert.Equal("101", Text(unicast.ReceiveWithWait(null, 5000)));
                // The multicast subscriber gets exactly one copy, and news/ibm is not delivered to
                // it.
                Assert.Null(multicast.ReceiveWithWait(null, 300));
            });
        }

        // A broker without the MULTICAST feature refuses multicast subscriptions; the connection still serves the others.
        [Fact]
        public void WmqiMulticastSubscriptionNeedsABrokerThatOffersMulticast()
        {
            WithinBroker(null, conn =>
            {
                SIException e = Assert.Throws<SIException>(() => WmqiSubscribe(conn, "prices/ibm", true));
                // The refusal message must contain this code.
                Assert.Contains("CWSWI0103", e.Message);
                IConsumerSession unicast = WmqiSubscribe(conn, "prices/ibm", false);
                WmqiPublish(conn, "prices/ibm", "99");
                Assert.Equal("99", Text(unicast.ReceiveWithWait(null, 5000)));
            });
        }
    }
}
