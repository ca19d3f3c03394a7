/*
 * Drives the SICore calls for connecting, producing, consuming, browsing, transactions and
 * temporary destinations against a MessagingEngine run in the test process. Each test goes through
 * Within. Within builds the engine, starts it on port 0 and runs the job on a pool thread under a
 * 30-second limit. It stops the engine when the job ends. Jobs read the real port back from
 * engine.Port and pass it to EndPoint and Connect. Send, Consumer and Text wrap the calls the jobs
 * repeat. The constants are the only state shared between tests, and each job opens and closes its
 * own connections and sessions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.Impl;
using IBM.XMS.Stubs;
using Xunit;

namespace IBM.XMS.Tests
{
    // The SIB jobs through the SICore API, against the messaging-engine stand-in on a loopback port.
    public class SibJobsTests
    {
        /// <summary>
        /// Bus and engine names and the credentials the engine is built with. Connect sends the
        /// same values, so a test only has to pass another password to make the engine refuse the
        /// connection.
        /// </summary>
        private const string Bus = "testBus";
        internal const string ME = "testME";
        internal const string User = "user";
        internal const string Password = "secret";

        /// <summary>
        /// configure runs before Start, so options such as Redirect are in place before any client
        /// connects. The job runs on Task.Run so that the 30-second Wait turns a hang into a failed
        /// assertion. If the job throws, Wait throws an AggregateException and the test fails with
        /// it. The finally stops the engine whether the job passed, failed or timed out.
        /// </summary>
        internal static void Within(Action<MessagingEngine> job, Action<MessagingEngine> configure = null)
        {
            MessagingEngine engine = new MessagingEngine(Bus, ME, User, Password);
            configure?.Invoke(engine);
            engine.Start(0);
            try
            {
                Task task = Task.Run(() => job(engine));
                Assert.True(task.Wait(TimeSpan.FromSeconds(30)), "the job did not finish in time");
            }
            finally
            {
                engine.Stop();
            }
        }

        internal static string EndPoint(int port)
        {
            return "127.0.0.1:" + port + ":BootstrapBasicMessaging";
        }

        /// <summary>
        /// Puts the connection type, bus and endpoint list into a Hashtable and maps it through
        /// PropertyMapper to SICoreConnectionProperties. It then asks the WPM factory for a
        /// connection as User. endPoints may hold several endpoints joined by commas, and
        /// UnreachableEndPointFailsOverToTheNext relies on that.
        /// </summary>
        internal static ISICoreConnection Connect(string endPoints, string password = Password)
        {
            Hashtable props = new Hashtable();
            props[XMSC.CONNECTION_TYPE] = XMSC.CT_WPM;
            props["busName"] = Bus;
            props["XMSC_WPM_PROVIDER_ENDPOINTS"] = endPoints;
            SICoreConnectionProperties siProps = PropertyMapper.XmsToSIConnectionFactoryProperties(props);
            return ConnectionFactoryFactory.GetFactory(XMSC.CT_WPM).CreateConnection(User, password, siProps);
        }

        internal static ISIDestinationAddress Queue(string name)
        {
            // Addresses a destination by name only, so a producer, consumer or browser created
            // with the same name reaches the same queue.
            return SIDestinationAddressFactory.Instance.CreateSIDestinationAddress(name, false);
        }

        internal static void Send(ISICoreConnection conn, ISIDestinationAddress queue, ISITransaction tran, params string[] texts)
        {
            // Opens one producer for each call and sends each text as a new JMS text message in
            // tran, in the order given. A null tran sends outside any transaction. The producer is
            // closed after the last send.
            IProducerSession producer = conn.CreateProducerSession(queue, CoreDestinationType.Queue, null, null);
            foreach (string text in texts)
            {
                producer.Send(JsMessageFactory.Instance.CreateNewJsTextMessage(text), tran);
            }
            producer.Close();
        }

        internal static IConsumerSession Consumer(ISICoreConnection conn, ISIDestinationAddress queue, bool readAhead)
        {
            // Creates a consumer that is not transacted and reads at AssuredPersistent, with
            // read-ahead as the caller asks. It is started before it is returned, so receives work
            // at once.
            IConsumerSession consumer = conn.CreateConsumerSession(queue, CoreDestinationType.Queue, null, Reliability.AssuredPersistent,
                                                                   readAhead, false, Reliability.NotSpecified, false, null);
            consumer.Start(false);
            return consumer;
        }

        internal static string Text(ISIBusMessage message)
        {
            // Returns null for null, so a test can assert an empty receive in the same expression
            // it uses for the text.
            return message == null ? null : ((IJsJmsMessage)message).Text;
        }

        [Fact]
        public void BootstrapConnects()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Assert.Equal(ME, conn.MEName);
                Assert.Equal(User, conn.ResolvedUserId);

                // A second connection shares the link and outlives the first.
                ISICoreConnection second = Connect(EndPoint(engine.Port));
                // Closing the first connection must not end the shared link. The two
                // CreateUniqueId calls on the second connection need a round trip over it.
                conn.Close();
                Assert.NotNull(second.CreateUniqueId());
                Assert.NotNull(second.CreateUniqueId());
                second.Close();
            });
        }

        [Fact]
        public void RedirectThenAttach()
        {
            // The configure argument sets Redirect before Start, so this connection takes the
            // redirect path and then attaches. The checks are the same as for a direct bootstrap.
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Assert.Equal(ME, conn.MEName);
                Assert.NotNull(conn.CreateUniqueId());
                conn.Close();
            }, engine => engine.Redirect = true);
        }

        [Fact]
        public void RefusedPasswordFailsTheBootstrap()
        {
            // Bootstrap: a NOK reply, which the code reports as no bootstrap.
            Within(engine =>
            {
                // Without Redirect the wrong password is refused during the bootstrap. It surfaces
                // as SIResourceException, with the message key at the start of the message.
                SIResourceException e = Assert.Throws<SIResourceException>(() => Connect(EndPoint(engine.Port), "wrong"));
                Assert.StartsWith("NO_BOOTSTRAP_CWSIT0006", e.Message);
            });
            // Redirect, then an attach refused with an authentication exception.
            Within(engine =>
            {
                // With Redirect set, the wrong password gets through the redirect and is refused
                // at attach. The exception type is then SIAuthenticationException instead.
                SIAuthenticationException e = Assert.Throws<SIAuthenticationException>(() => Connect(EndPoint(engine.Port), "wrong"));
                Assert.Contains("AUTHENTICATION_FAILED_CWSIT0016", e.Message);
            }, engine => engine.Redirect = true);
        }

        [Fact]
        public void UnreachableEndPointFailsOverToTheNext()
        {
            Within(engine =>
            {
                // Binds a listener to port 0, reads the port it got and stops the listener. This
                // leaves a loopback port with nothing listening, so a connection to it is refused.
                TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                int closedPort = ((IPEndPoint)closed.LocalEndpoint).Port;
                closed.Stop();

                // The dead endpoint comes first in the list. The connection succeeds only if the
                // factory moves on to the engine's endpoint after the first one fails.
                ISICoreConnection conn = Connect(EndPoint(closedPort) + "," + EndPoint(engine.Port));
                Assert.Equal(ME, conn.MEName);
                conn.Close();
            });
        }

        [Fact]
        public void ProducerSendsAndConsumerReceivesInOrder()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Send(conn, Queue("Q.ORDER"), null, "first", "second");
                IConsumerSession consumer = Consumer(conn, Queue("Q.ORDER"), false);
                // Both messages are on the queue before the consumer starts. The wait covers the
                // first arrival, and the second must already be there for ReceiveNoWait, in the
                // order it was sent.
                Assert.Equal("first", Text(consumer.ReceiveWithWait(null, 5000)));
                Assert.Equal("second", Text(consumer.ReceiveNoWait(null)));
                consumer.Close();
                conn.Close();
            });
        }

        // A send whose thread is interrupted while it waits fails; it does not return as if the message were sent.
        [Fact]
        public void InterruptedSendThrows()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                IProducerSession producer = conn.CreateProducerSession(Queue("Q.INTERRUPT"), CoreDestinationType.Queue, null, null);
                // The test holds the connection's CloseLock as writer and relies on the send
                // waiting for that lock. The sender thread is therefore blocked when the interrupt
                // comes.
                ReaderWriterLock closeLock = ((IBM.XMS.SIB.Comms.Client.ConnectionProxy)conn).CloseLock;
                closeLock.AcquireWriterLock(Timeout.Infinite);
                Exception thrown = null;
                Thread sender = new Thread(() => thrown = Record.Exception(() => producer.Send(JsMessageFactory.Instance.CreateNewJsTextMessage("x"), null)));
                sender.Start();
                // The 200 ms pause gives the sender time to reach its wait. An interrupt sent
                // earlier still takes effect at the thread's next blocking call.
                Thread.Sleep(200);
                sender.Interrupt();
                // The join has a 10-second limit, so it fails if the interrupt did not end the
                // send. The lock is released only after the join, so the send cannot finish
                // normally while the test is waiting.
                Assert.True(sender.Join(10000));
                closeLock.ReleaseWriterLock();
                // The interrupted send must surface as an SIResourceException captured by
                // Record.Exception, not end without an error.
                Assert.IsType<SIResourceException>(thrown);
                conn.Close();
            });
        }

        [Fact]
        public void EmptyQueueGivesNullOrTimesOut()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                IConsumerSession consumer = Consumer(conn, Queue("Q.EMPTY"), false);
                Assert.Null(consumer.ReceiveNoWait(null));
                DateTime start = DateTime.UtcNow;
                // A 300 ms wait must return null and take at least 250 ms. The 50 ms margin allows
                // for clock resolution, while a receive that returned at once still fails.
                Assert.Null(consumer.ReceiveWithWait(null, 300));
                Assert.True(DateTime.UtcNow - start >= TimeSpan.FromMilliseconds(250));
                // The receive on the connection itself, with no consumer session, must also find
                // the queue empty.
                Assert.Null(conn.ReceiveNoWait(null, Reliability.None, Queue("Q.EMPTY"), CoreDestinationType.Queue, null,
                                               Reliability.AssuredPersistent, null));
                consumer.Close();
                conn.Close();
            });
        }

        [Fact]
        public void ReadAheadConsumerGetsPushedMessages()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Send(conn, Queue("Q.RA"), null, "a", "b");
                IConsumerSession consumer = Consumer(conn, Queue("Q.RA"), true);

                // Unlocking what was pushed makes the engine push it again, under the next batch number.
                consumer.UnlockAll();
                // After the unlock, a and b each arrive once and in order, and nothing more is
                // buffered.
                Assert.Equal("a", Text(consumer.ReceiveWithWait(null, 5000)));
                Assert.Equal("b", Text(consumer.ReceiveWithWait(null, 5000)));
                Assert.Null(consumer.ReceiveNoWait(null));
                // A message sent after the buffer was drained must still be pushed to the
                // read-ahead consumer.
                Send(conn, Queue("Q.RA"), null, "c");
                Assert.Equal("c", Text(consumer.ReceiveWithWait(null, 5000)));
                consumer.Close();

                // What the read-ahead consumer received was deleted on the engine.
                IConsumerSession other = Consumer(conn, Queue("Q.RA"), false);
                Assert.Null(other.ReceiveNoWait(null));
                other.Close();
                conn.Close();
            });
        }

        [Fact]
        public void AsynchronousConsumerGetsLockedMessages()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Send(conn, Queue("Q.ASYNC"), null, "x1", "x2", "x3");
                // The consumer is not read-ahead and is not started yet. The callback is
                // registered before Start so that no delivery can happen before it exists.
                IConsumerSession consumer = conn.CreateConsumerSession(Queue("Q.ASYNC"), CoreDestinationType.Queue, null,
                                                                       Reliability.AssuredPersistent, false, false,
                                                                       Reliability.NotSpecified, false, null);
                List<string> received = new List<string>();
                IConsumerSession enumerated = null;
                ManualResetEvent all = new ManualResetEvent(false);
                // On each call the callback reads every locked message in the batch, then
                // DeleteSeen removes them from the queue. The messages may come in more than one
                // call, so the event is set only once all three texts have been collected.
                consumer.RegisterAsynchConsumerCallback(locked =>
                {
                    // Keeps the session that the locked-message enumeration reports, so the test
                    // can compare it with consumer after the wait.
                    enumerated = locked.ConsumerSession;
                    ISIBusMessage message;
                    while ((message = locked.NextLocked()) != null)
                    {
                        received.Add(Text(message));
                    }
                    locked.DeleteSeen(null);
                    if (received.Count == 3)
                    {
                        all.Set();
                    }
                }, 0, 0, 2, null);
                consumer.Start(false);
                Assert.True(all.WaitOne(10000));
                consumer.Stop();
                consumer.Close();
                Assert.Equal(new[] { "x1", "x2", "x3" }, received);
                Assert.Same(consumer, enumerated);

                // A new synchronous consumer finds the queue empty, so DeleteSeen took effect on
                // the engine.
                IConsumerSession other = Consumer(conn, Queue("Q.ASYNC"), false);
                Assert.Null(other.ReceiveNoWait(null));
                other.Close();
                conn.Close();
            });
        }

        // A message that is unlocked goes back on the queue and comes to the consumer again.
        [Fact]
        public void UnlockedMessageIsDeliveredAgain()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                IJsJmsMessage express = JsMessageFactory.Instance.CreateNewJsTextMessage("again");
                // The message is sent ExpressNonPersistent, while the consumer reads at
                // AssuredPersistent.
                express.Reliability = Reliability.ExpressNonPersistent;
                conn.CreateProducerSession(Queue("Q.UNLOCK"), CoreDestinationType.Queue, null, null).Send(express, null);
                IConsumerSession consumer = conn.CreateConsumerSession(Queue("Q.UNLOCK"), CoreDestinationType.Queue, null,
                                                                       Reliability.AssuredPersistent, false, false,
                                                                       Reliability.NotSpecified, false, null);
                List<string> received = new List<string>();
                ManualResetEvent deleted = new ManualResetEvent(false);
                consumer.RegisterAsynchConsumerCallback(locked =>
                {
                    ISIBusMessage message;
                    while ((message = locked.NextLocked()) != null)
                    {
                        received.Add(Text(message));
                        // The first delivery is unlocked, which puts it back on the queue. The
                        // second delivery of the same message is deleted and releases the test, so
                        // received holds the text twice.
                        if (received.Count == 1)
                        {
                            locked.UnlockCurrent();
                        }
                        else
                        {
                            locked.DeleteCurrent(null);
                            deleted.Set();
                        }
                    }
                }, 0, 0, 2, null);
                consumer.Start(false);
                Assert.True(deleted.WaitOne(10000));
                Assert.Equal(new[] { "again", "again" }, received);
                conn.Close();
            });
        }

        [Fact]
        public void BrowserSeesMessagesWithoutRemovingThem()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                Send(conn, Queue("Q.BROWSE"), null, "b1", "b2");
                IBrowserSession browser = conn.CreateBrowserSession(Queue("Q.BROWSE"), CoreDestinationType.Queue, null, null);
                Assert.Equal("b1", Text(browser.Next()));
                Assert.Equal("b2", Text(browser.Next()));
                // Next returns null once the browser has passed the last message. Reset then
                // starts over from the first one.
                Assert.Null(browser.Next());
                browser.Reset();
                Assert.Equal("b1", Text(browser.Next()));
                browser.Close();

                // Browsing removed nothing, so a consumer still gets both messages in their order.
                IConsumerSession consumer = Consumer(conn, Queue("Q.BROWSE"), false);
                Assert.Equal("b1", Text(consumer.ReceiveNoWait(null)));
                Assert.Equal("b2", Text(consumer.ReceiveNoWait(null)));
                consumer.Close();
                conn.Close();
            });
        }

        [Fact]
        public void RolledBackSendDeliversNothingCommittedSendDelivers()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                IConsumerSession consumer = Consumer(conn, Queue("Q.TX"), false);

                ISIUncoordinatedTransaction tran = conn.CreateUncoordinatedTransaction();
                Send(conn, Queue("Q.TX"), tran, "rolled back");
                // Rolling back an uncoordinated transaction discards the send made in it, so
                // nothing reaches the consumer.
                tran.Rollback();
                Assert.Null(consumer.ReceiveNoWait(null));

                tran = conn.CreateUncoordinatedTransaction();
                Send(conn, Queue("Q.TX"), tran, "committed");
                // Before Commit the message is not visible to the consumer, even though the send
                // has returned.
                Assert.Null(consumer.ReceiveNoWait(null));
                tran.Commit();
                Assert.Equal("committed", Text(consumer.ReceiveWithWait(null, 5000)));

                // A receive under a transaction that rolls back leaves the message on the queue.
                Send(conn, Queue("Q.TX"), null, "again");
                tran = conn.CreateUncoordinatedTransaction();
                // The receive goes through the connection under tran. The rollback that follows
                // puts the message back, and the consumer then receives it.
                Assert.Equal("again", Text(conn.ReceiveNoWait(tran, Reliability.None, Queue("Q.TX"), CoreDestinationType.Queue,
                                                              null, Reliability.AssuredPersistent, null)));
                tran.Rollback();
                Assert.Equal("again", Text(consumer.ReceiveNoWait(null)));
                consumer.Close();
                conn.Close();
            });
        }

        [Fact]
        public void TemporaryQueueIsCreatedUsedAndDeleted()
        {
            Within(engine =>
            {
                ISICoreConnection conn = Connect(EndPoint(engine.Port));
                // Distribution.One gives a point-to-point temporary destination. Its name must
                // begin with _Q followed by the prefix tmp passed here.
                ISIDestinationAddress temporary = conn.CreateTemporaryDestination(Distribution.One, "tmp");
                Assert.StartsWith("_Qtmp", ((IJsDestinationAddress)temporary).DestinationName);
                Send(conn, temporary, null, "reply");
                IConsumerSession consumer = Consumer(conn, temporary, false);
                Assert.Equal("reply", Text(consumer.ReceiveWithWait(null, 5000)));
                consumer.Close();
                // The consumer on the temporary queue is closed first, then the destination is
                // deleted, and only then is the connection closed.
                conn.DeleteTemporaryDestination(temporary);
                conn.Close();
            });
        }
    }
}
