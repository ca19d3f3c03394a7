/*
 * Tests the RTT connection type, through SICore connections and the XMS API, against an RttBroker
 * run in the test process. One test also round-trips the WMQI message formats with no broker at
 * all. Within starts a broker for each job and runs the job on a pool thread with a 30-second
 * limit. A job that throws fails the test through the timed Wait. Until polls broker counters,
 * because they change on other threads. Properties feeds the SICore Connect, and XmsConnect sets
 * the same values through the factory API. Subscribe and Publish all use the one topic-space
 * address Topics, and the topic goes in the selection criteria or the message discriminator.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Impl;
using IBM.XMS.Stubs;
using Xunit;

namespace IBM.XMS.Tests
{
    // The WMQI jobs (connection type 2) against the RTT broker stand-in on a loopback port.
    public class WmqiTests
    {
        private const string User = "user";
        private const string Password = "secret";

        internal static void Within(Action<RttBroker> job, Action<RttBroker> configure = null)
        {
            RttBroker broker = new RttBroker(User, Password);
            configure?.Invoke(broker);
            broker.Start(0);
            try
            {
                Task task = Task.Run(() => job(broker));
                Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "the job did not finish in time");
                task.GetAwaiter().GetResult();
            }
            finally
            {
                broker.Stop();
            }
        }

        /// <summary>
        /// Checks the condition up to 500 times, 20 ms apart, which is about ten seconds, and stops
        /// early once it holds. It is evaluated once more after the loop, so the failure is
        /// reported by the assertion, and the condition must have no side effects.
        /// </summary>
        private static void Until(Func<bool> condition)
        {
            for (int i = 0; i < 500 && !condition(); i++)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), "the condition was not met in time");
        }

        /// <summary>
        /// Builds the RTT properties: TCP protocol, loopback host, the given port and a ping
        /// interval. Most tests use the default interval of 0, and PingsAreAnsweredBothWays passes
        /// 200.
        /// </summary>
        private static Hashtable Properties(int port, int pingInterval = 0)
        {
            Hashtable props = new Hashtable();
            props[XMSC.CONNECTION_TYPE] = XMSC.CT_RTT;
            props[XMSC.RTT_CONNECTION_PROTOCOL] = XMSC.RTT_CP_TCP;
            props[XMSC.RTT_HOST_NAME] = "127.0.0.1";
            props[XMSC.RTT_PORT] = port;
            props[XMSC.RTT_BROKER_PING_INTERVAL] = pingInterval;
            return props;
        }

        /// <summary>
        /// Follows the same path as the SIB Connect: PropertyMapper turns the table into SICore
        /// properties for the RTT factory, and the factory connects as User.
        /// </summary>
        internal static ISICoreConnection Connect(int port, string password = Password, int pingInterval = 0)
        {
            SICoreConnectionProperties siProps = PropertyMapper.XmsToSIConnectionFactoryProperties(Properties(port, pingInterval));
            return ConnectionFactoryFactory.GetFactory(XMSC.CT_RTT).CreateConnection(User, password, siProps);
        }

        /// <summary>
        /// Sets the same values through the public XMS factory instead of PropertyMapper, so the
        /// broker is reached through both layers.
        /// </summary>
        private static IConnection XmsConnect(int port, string password = Password)
        {
            IConnectionFactory factory = XMSFactoryFactory.GetInstance(XMSC.CT_RTT).CreateConnectionFactory();
            factory.SetIntProperty(XMSC.RTT_CONNECTION_PROTOCOL, XMSC.RTT_CP_TCP);
            factory.SetStringProperty(XMSC.RTT_HOST_NAME, "127.0.0.1");
            factory.SetIntProperty(XMSC.RTT_PORT, port);
            factory.SetStringProperty(XMSC.USERID, User);
            factory.SetStringProperty(XMSC.PASSWORD, password);
            return factory.CreateConnection();
        }

        /// <summary>
        /// One shared topic-space address. The topic is not part of it; subscribers carry the topic
        /// in the selection criteria and publishers in the message discriminator.
        /// </summary>
        private static readonly ISIDestinationAddress Topics = SIDestinationAddressFactory.Instance.CreateSIDestinationAddress("topics", false);

        /// <summary>
        /// The subscription is BestEffortNonPersistent, not read-ahead and not started, so callers
        /// must call Start. With noLocal true, the subscription must not get messages published on
        /// its own connection.
        /// </summary>
        private static IConsumerSession Subscribe(ISICoreConnection conn, string topic, string selector = null, bool noLocal = false)
        {
            ISelectionCriteria criteria = SelectionCriteriaFactory.Instance.CreateSelectionCriteria(topic, selector, SelectorDomain.JMS);
            return conn.CreateConsumerSession(Topics, CoreDestinationType.TopicSpace, criteria, Reliability.BestEffortNonPersistent,
                                              false, noLocal, Reliability.BestEffortNonPersistent, false, null);
        }

        /// <summary>
        /// Priority defaults to 4 and the user property count to 0. The selector test filters on
        /// count.
        /// </summary>
        private static IJsJmsMessage Message(string topic, string text, int priority = 4, int count = 0)
        {
            IJsJmsMessage message = JsMessageFactory.Instance.CreateNewJsTextMessage(text);
            message.Discriminator = topic;
            message.Priority = priority;
            message.SetUserProperty("count", count);
            return message;
        }

        /// <summary>
        /// Publishes through the connection without a producer session and outside any transaction.
        /// </summary>
        private static void Publish(ISICoreConnection conn, IJsJmsMessage message)
        {
            conn.Send(message, null, Topics, CoreDestinationType.TopicSpace, null, null);
        }

        private static string Next(IConsumerSession consumer)
        {
            // Waits up to ten seconds for the next message and returns its text, so a message that
            // never comes fails the test with an exception.
            return ((IJsJmsMessage)consumer.ReceiveWithWait(null, 10000)).Text;
        }

        /// <summary>
        /// Counts asynchronous exceptions with Interlocked, because the test reads the count from
        /// its own thread. Any exception that is not an SILimitExceededException fails the
        /// assertion inside the callback. The other three callbacks do nothing.
        /// </summary>
        private class Listener : ISICoreConnectionListener
        {
            internal int asynchronousExceptions;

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
                Assert.IsType<SILimitExceededException>(exception);
                Interlocked.Increment(ref asynchronousExceptions);
            }
        }

        [Fact]
        public void ConnectThenCloseWithTheDisconnectExchange()
        {
            Within(broker =>
            {
                ISICoreConnection conn = Connect(broker.Port);
                // The connection reports API level 1.2 and echoes the user. broker.Connections
                // counts the client connections open on the broker.
                Assert.Equal("1.2", conn.ApiLevelDescription);
                Assert.Equal(User, conn.ResolvedUserId);
                Assert.Equal(1, broker.Connections);
                conn.Close();
                // Close can return before the broker has handled the disconnect, so the count is
                // polled instead of checked at once.
                Until(() => broker.Connections == 0);

                IConnection xms = XmsConnect(broker.Port);
                // The XMS connection is polled as well, because the count can change after
                // CreateConnection returns.
                Until(() => broker.Connections == 1);
                xms.Close();
                Until(() => broker.Connections == 0);
            });
        }

        [Fact]
        public void RefusedPasswordAndClosedPortFailTheConnect()
        {
            Within(broker =>
            {
                // A wrong password is refused with SINotAuthorizedException at the SICore level,
                // and with an XMSException through the XMS layer.
                SIException refused = Assert.Throws<SINotAuthorizedException>(() => Connect(broker.Port, "wrong"));
                Assert.StartsWith("NOT_AUTH_CWSWI0070", refused.Message);
                Assert.IsAssignableFrom<XMSException>(Record.Exception(() => XmsConnect(broker.Port, "wrong")));

                // Gets a loopback port with no listener, by binding to port 0 and stopping at
                // once. The connection to it must fail as unavailable.
                TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
                closed.Stop();
                Assert.Throws<SIConnectionUnavailableException>(() => Connect(closedPort));
                // Neither refused connection is left open on the broker.
                Assert.Equal(0, broker.Connections);

                // A broker that accepts the credentials, then goes away before it grants the connection.
                TcpListener leaving = new TcpListener(IPAddress.Loopback, 0);
                leaving.Start();
                // The hand-written listener reads a request, writes a reply, reads the next
                // request and writes a second reply and some text. It then disposes the client,
                // closing the socket. The connection must then fail with some SIException rather
                // than hang.
                Task.Run(() =>
                {
                    using (TcpClient client = leaving.AcceptTcpClient())
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] request = new byte[1024];
                        stream.Read(request, 0, 12);
                        stream.Write(new byte[] { 0x00, 0x01, 0xde, 0xed, 0, 0x63 }, 0, 6);
                        stream.Read(request, 0, request.Length);
                        byte[] accepted = { 0x00, 0x01, 0xde, 0xed, 0, 0x6f, 0, 1, (byte)'B', 0, 13 };
                        stream.Write(accepted, 0, accepted.Length);
                        stream.Write(System.Text.Encoding.ASCII.GetBytes("[release=1.2]"), 0, 13);
                    }
                    leaving.Stop();
                });
                Assert.ThrowsAny<SIException>(() => Connect(((IPEndPoint)leaving.LocalEndpoint).Port));
            });
        }

        [Fact]
        public void PingsAreAnsweredBothWays()
        {
            Within(broker =>
            {
                // With a 200 ms ping interval, the client pings and the broker must answer at
                // least twice within the Until limit. broker.Ping then checks the other direction:
                // the client must reply to a ping from the broker.
                ISICoreConnection conn = Connect(broker.Port, Password, 200);
                Until(() => broker.PingsAnswered >= 2);
                broker.Ping();
                Until(() => broker.PingRepliesReceived == 1);
                conn.Close();
            });
        }

        [Fact]
        public void ALostConnectionClosesWithoutHanging()
        {
            Within(broker =>
            {
                ISICoreConnection conn = Connect(broker.Port);
                // Stops the broker under a live connection. After a 200 ms pause for the loss to
                // happen, Close must still return within the 30-second limit of Within.
                broker.Stop();
                Thread.Sleep(200);
                conn.Close();
            });
        }

        [Fact]
        public void PublishedMessagesReachTheSubscriberInPriorityOrder()
        {
            Within(broker =>
            {
                ISICoreConnection subscriber = Connect(broker.Port);
                ISICoreConnection publisher = Connect(broker.Port);
                // Both subscriptions are on the subscriber connection. The publisher sends one
                // message through a producer session and one through the connection, so both
                // publish paths are covered.
                IConsumerSession news = Subscribe(subscriber, "news/sport");
                IConsumerSession marker = Subscribe(subscriber, "marker");
                news.Start(false);
                marker.Start(false);

                IProducerSession producer = publisher.CreateProducerSession(Topics, CoreDestinationType.TopicSpace, null, null);
                producer.Send(Message("news/sport", "first"), null);
                Publish(publisher, Message("news/sport", "second"));
                Assert.Equal("first", Next(news));
                Assert.Equal("second", Next(news));
                // A wait of -1 must return null when nothing is left.
                Assert.Null(news.ReceiveWithWait(null, -1));

                // While news is stopped, a low and a high priority message are published for it.
                // The marker, published after both on the same connection, shows they reached the
                // client before the test checks that the stopped consumer returns nothing.
                news.Stop();
                Publish(subscriber, Message("news/sport", "low", 1));
                Publish(subscriber, Message("news/sport", "high", 9));
                Publish(subscriber, Message("marker", "sent after both"));
                Assert.Equal("sent after both", Next(marker));
                Assert.Null(news.ReceiveNoWait(null));
                news.Start(false);
                // After the restart, the buffered messages come out highest priority first: 9
                // before 1, though they were sent in the other order.
                Assert.Equal("high", ((IJsJmsMessage)news.ReceiveNoWait(null)).Text);
                Assert.Equal("low", ((IJsJmsMessage)news.ReceiveNoWait(null)).Text);
                Assert.Null(news.ReceiveNoWait(null));

                publisher.Close();
                subscriber.Close();
            });
        }

        [Fact]
        public void WildcardsSelectorsAndNoLocalChooseTheSubscribers()
        {
            Within(broker =>
            {
                ISICoreConnection conn = Connect(broker.Port);
                ISICoreConnection other = Connect(broker.Port);
                // news/+ matches one level after news, and news/# matches any depth but also needs
                // count > 5. news/a/b with count 1 fails both, news/a with count 7 matches both,
                // and news/x/y with count 9 matches only news/#. notLocal must not get messages
                // published on conn.
                IConsumerSession oneLevel = Subscribe(conn, "news/+");
                IConsumerSession anyLevel = Subscribe(conn, "news/#", "count > 5");
                IConsumerSession notLocal = Subscribe(conn, "sport/#", null, true);
                oneLevel.Start(false);
                anyLevel.Start(false);
                notLocal.Start(false);

                Publish(other, Message("news/a/b", "excluded by both", 4, 1));
                Publish(other, Message("news/a", "to both", 4, 7));
                Publish(other, Message("news/x/y", "to any level", 4, 9));
                Assert.Equal("to both", Next(oneLevel));
                Assert.Equal("to both", Next(anyLevel));
                Assert.Equal("to any level", Next(anyLevel));
                Assert.Null(oneLevel.ReceiveNoWait(null));

                // The local sport/x message must not reach notLocal. The marker, published after
                // it on the same connection, shows the broker has handled it by the time notLocal
                // is checked.
                Publish(conn, Message("sport/x", "local"));
                Publish(conn, Message("news/b", "marker"));
                Assert.Equal("marker", Next(oneLevel));
                Assert.Null(notLocal.ReceiveNoWait(null));
                Publish(other, Message("sport/x", "remote"));
                Assert.Equal("remote", Next(notLocal));

                // An empty level and a # followed by more levels are refused as discriminator
                // syntax errors. An unfinished selector is refused as a selector syntax error.
                Assert.Throws<SIDiscriminatorSyntaxException>(() => Subscribe(conn, "news//x"));
                Assert.Throws<SIDiscriminatorSyntaxException>(() => Subscribe(conn, "news/#/x/#"));
                Assert.Throws<SISelectorSyntaxException>(() => Subscribe(conn, "news/a", "count >"));

                other.Close();
                conn.Close();
            });
        }

        [Fact]
        public void AsynchronousConsumerGetsLockedMessages()
        {
            Within(broker =>
            {
                ISICoreConnection conn = Connect(broker.Port);
                IConsumerSession consumer = Subscribe(conn, "alerts/#");
                // The callback is registered with an ordering context created on the connection.
                // It adds each text to a BlockingCollection, so Take blocks the test thread until
                // the callback thread delivers, and the texts must come in order.
                IOrderingContext context = conn.CreateOrderingContext();
                BlockingCollection<string> received = new BlockingCollection<string>();
                consumer.RegisterAsynchConsumerCallback(messages =>
                {
                    Assert.Same(consumer, messages.ConsumerSession);
                    for (ISIBusMessage message = messages.NextLocked(); message != null; message = messages.NextLocked())
                    {
                        received.Add(((IJsJmsMessage)message).Text);
                    }
                }, 0, 0, 1, context);
                consumer.Start(false);
                Publish(conn, Message("alerts/fire", "one"));
                Publish(conn, Message("alerts/flood", "two"));
                Assert.Equal("one", received.Take());
                Assert.Equal("two", received.Take());
                conn.Close();
            });
        }

        [Fact]
        public void TemporaryTopicReachesItsSubscriber()
        {
            Within(broker =>
            {
                ISICoreConnection conn = Connect(broker.Port);
                ISICoreConnection other = Connect(broker.Port);
                ISIDestinationAddress temporary = conn.CreateTemporaryDestination(Distribution.All, null);
                Assert.StartsWith("\u0001TEMP/RttBroker/C", temporary.DestinationName);
                Assert.NotEqual(temporary.DestinationName, conn.CreateTemporaryDestination(Distribution.All, null).DestinationName);
                IConsumerSession consumer = Subscribe(conn, temporary.DestinationName);
                consumer.Start(false);
                Publish(other, Message(temporary.DestinationName, "reply"));
                Assert.Equal("reply", Next(consumer));
                other.Close();
                conn.Close();
            });
        }

        [Fact]
        public void AFullQueueCallsTheConnectionListener()
        {
            Within(broker =>
            {
                ISICoreConnection conn = Connect(broker.Port);
                Listener listener = new Listener();
                conn.AddConnectionListener(listener);
                IConsumerSession consumer = Subscribe(conn, "flood");
                IConsumerSession marker = Subscribe(conn, "marker");
                marker.Start(false);
                // Publishes 1001 messages to the unstarted flood subscription, then a marker that
                // shows the flood has been handled. The listener must have had exactly one
                // SILimitExceededException by then. After Start, only m1000 is delivered and
                // nothing else is left.
                for (int i = 0; i < 1001; i++)
                {
                    Publish(conn, Message("flood", "m" + i));
                }
                Publish(conn, Message("marker", "after the flood"));
                Assert.Equal("after the flood", Next(marker));
                Assert.Equal(1, listener.asynchronousExceptions);
                consumer.Start(false);
                Assert.Equal("m1000", Next(consumer));
                Assert.Null(consumer.ReceiveNoWait(null));
                conn.Close();
            });
        }

        [Fact]
        public void XmsTopicListenerAndTemporaryTopic()
        {
            Within(broker =>
            {
                IConnection connection = XmsConnect(broker.Port);
                ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                connection.Start();

                IDestination topic = session.CreateTopic("topic://news/sport");
                BlockingCollection<string> heard = new BlockingCollection<string>();
                // The message listener runs on another thread. BlockingCollection.Take waits until
                // it has heard the publish.
                session.CreateConsumer(topic).MessageListener = message => heard.Add(((ITextMessage)message).Text);
                session.CreateProducer(topic).Send(session.CreateTextMessage("goal"));
                Assert.Equal("goal", heard.Take());

                // The temporary topic from the session is used for both the consumer and the
                // producer, like any other topic.
                IDestination temporary = session.CreateTemporaryTopic();
                IMessageConsumer consumer = session.CreateConsumer(temporary);
                session.CreateProducer(temporary).Send(session.CreateTextMessage("private"));
                Assert.Equal("private", ((ITextMessage)consumer.Receive(10000)).Text);
                connection.Close();
            });
        }

        [Fact]
        public void RequestorOnATopicGetsTheReplyAtItsTemporaryTopic()
        {
            Within(broker =>
            {
                IConnection connection = XmsConnect(broker.Port);
                ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                connection.Start();
                IDestination service = session.CreateTopic("topic://service/time");
                DestinationType replyType = DestinationType.Queue;
                // replyType starts as Queue, so the Topic assertion fails if the listener never
                // ran. The listener answers on JMSReplyTo, which the Requestor sets, and that must
                // be a topic when the request goes to a topic.
                session.CreateConsumer(service).MessageListener = request =>
                {
                    replyType = request.JMSReplyTo.TypeId;
                    session.CreateProducer(request.JMSReplyTo).Send(session.CreateTextMessage("noon"));
                };

                IMessage reply = new Requestor(session, service).Request(session.CreateTextMessage("time?"));
                Assert.Equal("noon", ((ITextMessage)reply).Text);
                Assert.Equal(DestinationType.Topic, replyType);
                connection.Close();
            });
        }

        [Fact]
        public void ConnectionsClosingAtTheSameTimeAllEnd()
        {
            // 16 long-running tasks each run 20 cycles, 320 connections in all. Each cycle opens a
            // connection, checks one message on the task's own topic load/<n> and closes it, so
            // connections close at the same time on many threads. WaitAll rethrows any failure,
            // and Within's limit catches a hang.
            Within(broker => Task.WaitAll(Enumerable.Range(0, 16).Select(thread => Task.Factory.StartNew(() =>
            {
                for (int cycle = 0; cycle < 20; cycle++)
                {
                    IConnection connection = XmsConnect(broker.Port);
                    ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                    connection.Start();
                    IDestination topic = session.CreateTopic("topic://load/" + thread);
                    IMessageConsumer consumer = session.CreateConsumer(topic);
                    session.CreateProducer(topic).Send(session.CreateTextMessage("m" + cycle));
                    Assert.Equal("m" + cycle, ((ITextMessage)consumer.Receive(10000)).Text);
                    connection.Close();
                }
            }, TaskCreationOptions.LongRunning)).ToArray()));
        }

        [Fact]
        public void MessagesRoundTripThroughTheWmqiFormats()
        {
            // Encodes a JMS text message into a WMQI segment and decodes it again without a
            // broker. The checks cover the header values, the discriminator, priority, text and
            // both user properties.
            IJsJmsMessage sent = JsMessageFactory.Instance.CreateNewJsTextMessage("hello");
            sent.Discriminator = "news/sport";
            sent.Priority = 7;
            sent.SetUserProperty("count", 3);
            sent.SetUserProperty("name", "x");
            // Sets one byte so that the 24-byte message id is not all zero, which makes its round
            // trip visible.
            byte[] mid = new byte[24];
            mid[19] = 5;
            byte[] segment = WmqiMessageFactory.Segment(sent, new object[] { 2, 0L, mid }, sent.Encode(null));

            IJsMessage decoded = WmqiMessageFactory.Instance.CreateInboundWmqiMessage(segment, 0, segment.Length);
            IJsJmsMessage received = Assert.IsAssignableFrom<IJsJmsMessage>(decoded);
            IWmqiNormalMessage normal = Assert.IsAssignableFrom<IWmqiNormalMessage>(decoded);
            Assert.Equal(2, normal.Tid);
            Assert.Equal(mid, normal.ApiMessageIdAsBytes);
            Assert.Equal("news/sport", normal.Discriminator);
            Assert.Equal(7, normal.Priority);
            Assert.Equal("hello", received.Text);
            Assert.Equal(3, received.GetUserProperty("count"));
            Assert.Equal("x", received.GetUserProperty("name"));

            WmqiSubscribeReplyImpl reply = new WmqiSubscribeReplyImpl();
            reply.Track = 3;
            reply.Id = -15;
            reply.TopicsTable.AddRow(new object[] { "news/+", "label", "239.1.1.1", true, false, (byte)1, new byte[] { 9 }, 42L });
            reply.TminsTable.AddRow(new object[] { 1L, 2L });
            segment = (byte[])reply.Encode(null)[0];
            // Bytes 2 to 5 of the segment hold, high byte first, the count of bytes after the
            // first six. A 106-byte segment must carry 100 there.
            Assert.Equal(segment.Length - 6, (segment[2] << 24) | (segment[3] << 16) | (segment[4] << 8) | segment[5]);

            IWmqiSubscribeReply back = (IWmqiSubscribeReply)WmqiMessageFactory.Instance.CreateInboundWmqiMessage(segment, 0, segment.Length);
            // The concrete type name is checked, so the factory must choose the subscribe-reply
            // class from the bytes alone.
            Assert.Equal("WmqiSubscribeReplyImpl", back.GetType().Name);
            Assert.Equal(3, back.Track);
            Assert.Equal(-15, back.Id);
            // Fields that were never set decode to defaults: MulticastEnabled false, an empty
            // StartTimeTable and a null ReconnId. The rows that were added come back with the same
            // values.
            Assert.False(back.MulticastEnabled);
            Assert.Equal(new object[] { "news/+", "label", "239.1.1.1", true, false, (byte)1, new byte[] { 9 }, 42L }, ((IList)back.TopicsTable)[0]);
            Assert.Equal(2L, back.TminsTable[0, 1]);
            Assert.Equal(0, back.StartTimeTable.Count);
            Assert.Null(back.ReconnId);
        }
    }
}
