/*
 * Main needs exactly four arguments and uses them to configure a WPM connection factory, then
 * opens one connection. It sends a text message and a bytes message to a queue and reads both
 * back, then sets a listener on a topic subscriber and publishes to that topic from a second
 * session. Print writes whatever a receive or the listener yields, according to the message type.
 * The connection is started before any receive, and it is closed in a finally block once created.
 * Main returns 2 on a wrong argument count and 0 after the close; any exception still propagates
 * after the close.
 */
using System;
using System.Threading;

using IBM.XMS;

namespace IBM.XMS.Example
{
    /// <summary>
    /// Connects to a messaging engine, sends a text and a bytes message to a queue and receives them,
    /// then publishes to a topic and prints what a message listener gets.
    /// Usage: Example.exe host:port busName user password
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Milliseconds to wait for each queue receive and for the listener's delivery: 5000 is
        /// five seconds.
        /// </summary>
        private const int Timeout = 5000;

        public static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: Example.exe host:port busName user password");
                return 2;
            }

            XMSFactoryFactory factoryFactory = XMSFactoryFactory.GetInstance(XMSC.CT_WPM);
            IConnectionFactory connectionFactory = factoryFactory.CreateConnectionFactory();
            // The endpoint is the first argument with ":BootstrapBasicMessaging" appended, so
            // "host1:9000" becomes "host1:9000:BootstrapBasicMessaging".
            connectionFactory.SetStringProperty(XMSC.WPM_PROVIDER_ENDPOINTS, args[0] + ":BootstrapBasicMessaging");
            connectionFactory.SetStringProperty(XMSC.WPM_BUS_NAME, args[1]);
            connectionFactory.SetStringProperty(XMSC.USERID, args[2]);
            connectionFactory.SetStringProperty(XMSC.PASSWORD, args[3]);

            IConnection connection = connectionFactory.CreateConnection();
            try
            {
                ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                // Consumers on a connection get messages only after Start, so this call must come
                // before the receives below.
                connection.Start();

                IDestination queue = session.CreateQueue("queue://Example.Queue");
                IMessageProducer producer = session.CreateProducer(queue);
                // The producer and the consumer share one session and one queue, so the messages
                // sent next are read back through the same session.
                IMessageConsumer consumer = session.CreateConsumer(queue);

                producer.Send(session.CreateTextMessage("Hello from XMS"));
                IBytesMessage bytesMessage = session.CreateBytesMessage();
                bytesMessage.WriteBytes(new byte[] { 0x01, 0x02, 0x03, 0x04 });
                producer.Send(bytesMessage);
                Console.WriteLine("sent 2 messages to " + queue);

                // There are two receives, one per message sent. Each waits up to Timeout and may
                // return null, which Print reports as "nothing".
                for (int i = 0; i < 2; i++)
                {
                    Print("received", consumer.Receive(Timeout));
                }

                IDestination topic = session.CreateTopic("topic://Example/News");
                // The subscriber exists before the publish below, so it is already registered when
                // the message is published.
                IMessageConsumer subscriber = session.CreateConsumer(topic);
                ManualResetEvent delivered = new ManualResetEvent(false);
                // The listener runs on a delivery thread, not on Main's thread; Set wakes the
                // WaitOne below.
                subscriber.MessageListener = delegate (IMessage message)
                {
                    Print("listener got", message);
                    delivered.Set();
                };

                // A second session does the publishing, leaving the first session to the
                // listener's deliveries.
                ISession publishSession = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                publishSession.CreateProducer(topic).Send(publishSession.CreateTextMessage("Hello, subscribers"));
                Console.WriteLine("published to " + topic);
                // WaitOne returns false if Set was not called within Timeout.
                if (!delivered.WaitOne(Timeout))
                {
                    Console.WriteLine("listener got nothing");
                }
            }
            finally
            {
                // This runs even when a step above throws, so the connection is closed either way.
                connection.Close();
            }
            Console.WriteLine("closed");
            return 0;
        }

        /// <summary>
        /// Writes one line for a message: the text, the body bytes in hex, or else ToString, or
        /// "nothing" for null.
        /// </summary>
        private static void Print(string what, IMessage message)
        {
            if (message is ITextMessage)
            {
                Console.WriteLine(what + " text: " + ((ITextMessage)message).Text);
            }
            else if (message is IBytesMessage)
            {
                IBytesMessage bytesMessage = (IBytesMessage)message;
                // BodyLength sizes the array to the whole body, so the four bytes sent above print
                // as "01-02-03-04".
                byte[] body = new byte[bytesMessage.BodyLength];
                bytesMessage.ReadBytes(body);
                Console.WriteLine(what + " bytes: " + BitConverter.ToString(body));
            }
            else
            {
                // A null from a timed-out Receive lands here, since null matches neither type
                // test.
                Console.WriteLine(what + ": " + (message == null ? "nothing" : message.ToString()));
            }
        }
    }
}
