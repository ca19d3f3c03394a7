/*
 * Checks the transports picked by the chain name at the end of the provider endpoint, using the
 * XMS connection factory for the WPM type. The constructor starts a MessagingEngine and its tunnel
 * on port 0 for each test, and Dispose stops it. xUnit calls both around every test method.
 * Connect fills in the endpoint, bus and credentials and opens a connection.
 */
using System;
using System.Threading.Tasks;
using IBM.XMS.Comms.SSL;
using IBM.XMS.Stubs;
using Xunit;

namespace IBM.XMS.Tests
{
    // The transports that the provider endpoint's chain name chooses, against the messaging-engine stand-in
    // started with its HTTP tunnel on free loopback ports.
    public class TransportTests : IDisposable
    {
        private const string Bus = "TestBus";
        private const string User = "user";
        private const string Password = "secret";
        /// <summary>
        /// Milliseconds. Used both as the receive timeout and as the limit on waiting for the task.
        /// </summary>
        private const int Timeout = 30000;

        private readonly MessagingEngine engine_ = new MessagingEngine(Bus, "TestME", User, Password);

        public TransportTests()
        {
            engine_.Start(0);
            engine_.StartTunnel(0);
        }

        public void Dispose()
        {
            engine_.Stop();
        }

        private static IConnection Connect(string endPoint)
        {
            IConnectionFactory factory = XMSFactoryFactory.GetInstance(XMSC.CT_WPM).CreateConnectionFactory();
            factory.SetStringProperty(XMSC.WPM_PROVIDER_ENDPOINTS, endPoint);
            factory.SetStringProperty(XMSC.WPM_BUS_NAME, Bus);
            factory.SetStringProperty(XMSC.USERID, User);
            factory.SetStringProperty(XMSC.PASSWORD, Password);
            return factory.CreateConnection();
        }

        [Fact]
        public void TunnelCarriesASegmentedMessageBothWays()
        {
            // Four times the 1 MB transmission size: the send and the delivery go in several segments each.
            byte[] sent = new byte[4 * 1024 * 1024 + 5000];
            new Random(7).NextBytes(sent);
            // Runs on a pool thread so that a hang ends at Timeout instead of stalling the test
            // run. The finally closes the connection even if the send or receive throws.
            Task<byte[]> task = Task.Run(delegate
            {
                IConnection connection = Connect("127.0.0.1:" + engine_.TunnelPort + ":BootstrapTunneledMessaging");
                try
                {
                    ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                    connection.Start();
                    IDestination queue = session.CreateQueue("queue://Tunnel");
                    IBytesMessage message = session.CreateBytesMessage();
                    message.WriteBytes(sent);
                    session.CreateProducer(queue).Send(message);
                    IBytesMessage received = (IBytesMessage)session.CreateConsumer(queue).Receive(Timeout);
                    // The buffer is sized from BodyLength, so ReadBytes fills it. Comparing it
                    // with sent checks every byte after the trip through several segments each
                    // way.
                    byte[] body = new byte[received.BodyLength];
                    received.ReadBytes(body);
                    return body;
                }
                finally
                {
                    connection.Close();
                }
            });
            Assert.True(task.Wait(Timeout), "timed out");
            Assert.Equal(sent, task.Result);
        }

        [Fact]
        public void SecureChainStopsAtSecureSocketsNotEnabled()
        {
            // No IBM.XMS/SSL SecureSocketsEnabled in the configuration: the secure socket refuses to be made.
            XMSException e = Assert.IsAssignableFrom<XMSException>(
                Record.Exception(() => Connect("127.0.0.1:" + engine_.Port + ":BootstrapSecureMessaging")));
            // The cause may be wrapped more than once. The loop walks to the innermost exception,
            // which must be a NotSupportedException thrown from a SecureSocket method, as
            // TargetSite shows.
            Exception cause = e.LinkedException;
            while (cause.InnerException != null)
            {
                cause = cause.InnerException;
            }
            Assert.IsType<NotSupportedException>(cause);
            Assert.StartsWith("SSL_NOT_SUPPORTED_XMSCS0042", cause.Message);
            Assert.Equal(typeof(SecureSocket), cause.TargetSite.DeclaringType);
        }
    }
}
