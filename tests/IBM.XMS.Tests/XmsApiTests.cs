/*
 * Runs the XMS client API, connection type 3, against an in-process messaging engine, one engine
 * per test instance. The constructor starts the engine and Dispose stops it. Connect points a
 * connection factory at the engine's port. Most tests go through WithSession, which runs the body
 * on a task under a timeout so that a blocked call fails the test instead of hanging it.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using IBM.XMS.Stubs;
using Xunit;

namespace IBM.XMS.Tests
{
    // The XMS API of connection type 3 (WPM) against the messaging engine stand-in, started on a free loopback port.
    public class XmsApiTests : IDisposable
    {
        private const string Bus = "TestBus";
        private const string User = "user";
        private const string Password = "secret";
        /// <summary>
        /// Milliseconds. It bounds both the waits on test tasks and the Receive calls inside them.
        /// </summary>
        private const int Timeout = 20000;

        /// <summary>
        /// The engine takes the same bus name and credentials that Connect sends. Only a matching
        /// password is accepted, which WrongPasswordGivesXMSException relies on.
        /// </summary>
        private readonly MessagingEngine engine_ = new MessagingEngine(Bus, "TestME", User, Password);

        public XmsApiTests()
        {
            // Port 0 lets the engine pick the port. Connect reads engine_.Port afterwards to learn
            // the port it actually bound.
            engine_.Start(0);
        }

        public void Dispose()
        {
            // xUnit calls Dispose after each test, so no queue contents carry over between tests.
            engine_.Stop();
        }

        private IConnection Connect(string password)
        {
            IConnectionFactory factory = XMSFactoryFactory.GetInstance(XMSC.CT_WPM).CreateConnectionFactory();
            // The endpoint has the form host:port:chain, built from the port chosen at start-up.
            factory.SetStringProperty(XMSC.WPM_PROVIDER_ENDPOINTS, "127.0.0.1:" + engine_.Port + ":BootstrapBasicMessaging");
            factory.SetStringProperty(XMSC.WPM_BUS_NAME, Bus);
            factory.SetStringProperty(XMSC.USERID, User);
            // The password is a parameter so that a test can try a wrong one.
            factory.SetStringProperty(XMSC.PASSWORD, password);
            return factory.CreateConnection();
        }

        // Runs a test body with a connection and a started auto-acknowledge session; fails rather than hangs.
        private void WithSession(Action<ISession> body)
        {
            Task task = Task.Run(delegate
            {
                IConnection connection = Connect(Password);
                try
                {
                    ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                    // Receive and listeners only get messages once the connection is started, so
                    // Start comes before the body.
                    connection.Start();
                    body(session);
                }
                finally
                {
                    // The connection is closed even when an assertion inside the body throws.
                    connection.Close();
                }
            });
            // Wait rethrows the body's exceptions wrapped in an AggregateException, so failed
            // assertions on the task still fail the test.
            Assert.True(task.Wait(Timeout), "timed out");
        }

        [Fact]
        public void WrongPasswordGivesXMSException()
        {
            // Record.Exception returns null if Connect succeeds, and the type check below then
            // fails.
            Task<Exception> task = Task.Run(() => Record.Exception(() => Connect("wrong")));
            Assert.True(task.Wait(Timeout), "timed out");
            Assert.IsAssignableFrom<XMSException>(task.Result);
        }

        [Fact]
        public void SendAndReceiveOnAQueue()
        {
            WithSession(session =>
            {
                IDestination queue = session.CreateQueue("queue://Q1");
                Assert.Equal(DestinationType.Queue, queue.TypeId);
                IMessageProducer producer = session.CreateProducer(queue);
                IMessageConsumer consumer = session.CreateConsumer(queue);

                ITextMessage text = session.CreateTextMessage("hello");
                text.SetIntProperty("count", 7);
                producer.Send(text);
                IBytesMessage bytes = session.CreateBytesMessage();
                bytes.WriteBytes(new byte[] { 1, 2, 3 });
                producer.Send(bytes);

                // Receive with no timeout blocks until a message arrives, and the timeout in
                // WithSession bounds it. The text message sent first comes back first.
                ITextMessage receivedText = Assert.IsAssignableFrom<ITextMessage>(consumer.Receive());
                Assert.Equal("hello", receivedText.Text);
                Assert.Equal(7, receivedText.GetIntProperty("count"));
                IBytesMessage receivedBytes = Assert.IsAssignableFrom<IBytesMessage>(consumer.Receive(Timeout));
                // BodyLength is 3 here, so the buffer is read in full and ReadBytes returns the
                // count of 3.
                byte[] body = new byte[receivedBytes.BodyLength];
                Assert.Equal(3, receivedBytes.ReadBytes(body));
                Assert.Equal(new byte[] { 1, 2, 3 }, body);
            });
        }

        [Fact]
        public void ConnectionsCreatedAtTheSameTimeOnSeveralThreads()
        {
            // The barrier releases all eight tasks together so the Connect calls overlap.
            // LongRunning gives each task its own thread, so the barrier is not left waiting on
            // pool threads that never start.
            Barrier start = new Barrier(8);
            Task[] threads = new Task[8];
            for (int i = 0; i < threads.Length; i++)
            {
                // Each task uses its own queue so that no task can receive another task's message.
                string name = "queue://Thread" + i;
                threads[i] = Task.Factory.StartNew(delegate
                {
                    start.SignalAndWait();
                    IConnection connection = Connect(Password);
                    ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                    connection.Start();
                    IDestination queue = session.CreateQueue(name);
                    // The consumer is created before the send, and Receive(Timeout) waits for the
                    // message.
                    IMessageConsumer consumer = session.CreateConsumer(queue);
                    session.CreateProducer(queue).Send(session.CreateTextMessage(name));
                    Assert.Equal(name, ((ITextMessage)consumer.Receive(Timeout)).Text);
                    connection.Close();
                }, TaskCreationOptions.LongRunning);
            }
            // WaitAll returns false on timeout and rethrows any failure from a task.
            Assert.True(Task.WaitAll(threads, Timeout), "timed out");
        }

        [Fact]
        public void ReceiveOnAnEmptyQueueGivesNull()
        {
            WithSession(session =>
            {
                IMessageConsumer consumer = session.CreateConsumer(session.CreateQueue("Empty"));
                // ReceiveNoWait returns null at once on an empty queue.
                Assert.Null(consumer.ReceiveNoWait());
                Stopwatch watch = Stopwatch.StartNew();
                Assert.Null(consumer.Receive(300));
                // Receive(300) must wait about the full 300 ms. The 250 ms floor leaves room for
                // timer slack.
                Assert.True(watch.ElapsedMilliseconds >= 250, "returned after " + watch.ElapsedMilliseconds + " ms");
            });
        }

        [Fact]
        public void MessageListenerOnATopic()
        {
            WithSession(session =>
            {
                IDestination topic = session.CreateTopic("topic://news/sport");
                Assert.Equal(DestinationType.Topic, topic.TypeId);
                // The subscriber is created before publishing, because a topic consumer only gets
                // messages sent after it subscribes.
                IMessageConsumer subscriber = session.CreateConsumer(topic);
                string received = null;
                ManualResetEvent delivered = new ManualResetEvent(false);
                // The listener runs on another thread. It stores the text before Set, and the test
                // reads it only after WaitOne returns.
                subscriber.MessageListener = delegate (IMessage message)
                {
                    received = ((ITextMessage)message).Text;
                    delivered.Set();
                };

                session.CreateProducer(topic).Send(session.CreateTextMessage("goal"));

                Assert.True(delivered.WaitOne(Timeout), "no message delivered");
                Assert.Equal("goal", received);
                // Closing the subscriber stops listener delivery before WithSession closes the
                // connection.
                subscriber.Close();
            });
        }

        [Fact]
        public void BrowserEnumeratesWithoutRemoving()
        {
            WithSession(session =>
            {
                IDestination queue = session.CreateQueue("Browsed");
                IMessageProducer producer = session.CreateProducer(queue);
                producer.Send(session.CreateTextMessage("one"));
                producer.Send(session.CreateTextMessage("two"));

                // The browser is created after both sends. Enumerating it returns the messages in
                // send order and leaves them on the queue, as the two receives below show.
                IQueueBrowser browser = session.CreateBrowser(queue);
                ArrayList texts = new ArrayList();
                foreach (ITextMessage message in browser)
                {
                    texts.Add(message.Text);
                }
                browser.Close();
                Assert.Equal(new object[] { "one", "two" }, texts.ToArray());

                IMessageConsumer consumer = session.CreateConsumer(queue);
                Assert.Equal("one", ((ITextMessage)consumer.Receive(Timeout)).Text);
                Assert.Equal("two", ((ITextMessage)consumer.Receive(Timeout)).Text);
            });
        }

        [Fact]
        public void RequestorGetsTheReplyOnATemporaryQueue()
        {
            WithSession(session =>
            {
                IDestination requests = session.CreateQueue("Requests");
                // The server consumer exists before the request is sent, so the request is not
                // missed.
                IMessageConsumer server = session.CreateConsumer(requests);
                Task answer = Task.Run(delegate
                {
                    IMessage request = server.Receive(Timeout);
                    // The reply goes to whatever destination the request carries in JMSReplyTo,
                    // which the Requestor sets.
                    IMessageProducer replier = session.CreateProducer(request.JMSReplyTo);
                    replier.Send(session.CreateTextMessage("re: " + ((ITextMessage)request).Text));
                    replier.Close();
                });

                Requestor requestor = new Requestor(session, requests);
                // Request blocks until the reply arrives.
                IMessage reply = requestor.Request(session.CreateTextMessage("ping"));
                requestor.Close();

                // Waiting on the answer task surfaces any failure in the replying side.
                Assert.True(answer.Wait(Timeout), "no answer");
                Assert.Equal("re: ping", ((ITextMessage)reply).Text);
            });
        }
    }
}
