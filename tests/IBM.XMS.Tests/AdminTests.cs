/*
 * Exercises InitialContext lookups of administered objects from three kinds of URL: a .bindings
 * file, an LDAP directory served by a slapd started for the test, and a JNDI lookup web service.
 * Each lookup must yield a connection factory that really works against a MessagingEngine. xUnit
 * builds a new instance per test, so every test gets its own engine on a free port and its own
 * temp directory holding a .bindings file filled in with that port; Dispose stops the engine and
 * removes the directory. SendAndReceive proves a factory works by sending and receiving a text
 * message on a worker task bounded by Timeout. Other tests check that the class name in a binding
 * selects the provider, and that unusable URLs throw XMSException.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IBM.XMS.Stubs;
using Xunit;

namespace IBM.XMS.Tests
{
    // Administered objects looked up through InitialContext (a .bindings file, a real slapd, the JNDI lookup
    // stand-in), then used against the messaging engine stand-in, all on free loopback ports.
    public class AdminTests : IDisposable
    {
        /// <summary>
        /// Milliseconds: passed both to Receive and to Task.Wait in SendAndReceive.
        /// </summary>
        private const int Timeout = 20000;

        /// <summary>
        /// The bus name, user and password here must match the busName, userName and password
        /// reference addresses the LDIF in FactoryOverLdap stores for myCF.
        /// </summary>
        private readonly MessagingEngine engine_ = new MessagingEngine("TestBus", "TestME", "user", "secret");
        /// <summary>
        /// A GUID-named directory keeps repeated or parallel runs apart; it holds the bindings file
        /// and, for the LDAP test, the slapd config, database and pid file.
        /// </summary>
        private readonly string dir_ = Path.Combine(Path.GetTempPath(), "admin-" + Guid.NewGuid().ToString("N"));
        private readonly string bindings_;

        public AdminTests()
        {
            // Port 0 lets the engine take a free port, which engine_.Port reports; the engine must
            // be started before the template is filled in below, because the filled-in text needs
            // that port.
            engine_.Start(0);
            Directory.CreateDirectory(dir_);
            bindings_ = Path.Combine(dir_, ".bindings");
            // The template sits beside the test assembly, and every "{port}" token in it becomes
            // this instance's engine port, so the factories it describes connect to this engine.
            string template = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "admin.bindings"));
            File.WriteAllText(bindings_, template.Replace("{port}", engine_.Port.ToString()));
        }

        public void Dispose()
        {
            engine_.Stop();
            // The recursive delete also removes the slapd database and pid files FactoryOverLdap
            // writes here.
            Directory.Delete(dir_, true);
        }

        /// <summary>
        /// The URL scheme chooses the lookup backend: file, LDAP or wsvc in these tests.
        /// Construction itself can fail, which BadUrlsGiveXMSException relies on.
        /// </summary>
        private static InitialContext Context(string url)
        {
            Hashtable env = new Hashtable();
            env["XMSC_IC_URL"] = url;
            return new InitialContext(env);
        }

        /// <summary>
        /// Binding port 0 makes the OS pick a free port; the listener is stopped at once so the
        /// caller can reuse the number.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // Connects with the factory, sends a text to the queue and receives it back.
        private static void SendAndReceive(object factory, object queue)
        {
            // Running on a task turns a stalled CreateConnection or Receive into a "timed out"
            // failure instead of a hung run; an assertion failing inside the task surfaces from
            // Wait as an AggregateException.
            Task task = Task.Run(delegate
            {
                IConnection connection = Assert.IsAssignableFrom<IConnectionFactory>(factory).CreateConnection();
                try
                {
                    ISession session = connection.CreateSession(false, AcknowledgeMode.AutoAcknowledge);
                    // Starting the connection enables delivery to the consumer created below.
                    connection.Start();
                    session.CreateProducer((IDestination)queue).Send(session.CreateTextMessage("looked up"));
                    // The consumer is created only after the send, so the text must have been held
                    // on the queue between the two.
                    Assert.Equal("looked up", ((ITextMessage)session.CreateConsumer((IDestination)queue).Receive(Timeout)).Text);
                }
                finally
                {
                    // Closing in finally releases the engine connection even when an assertion
                    // above fails.
                    connection.Close();
                }
            });
            Assert.True(task.Wait(Timeout), "timed out");
        }

        [Fact]
        public void FactoryAndQueueFromABindingsFile()
        {
            InitialContext context = Context("file://" + bindings_);
            // "myQueue" and "myCF" are bindings from the template; the queue's string form must
            // name AdminQ, the queue the LDAP and lookup-service tests create directly.
            IDestination queue = Assert.IsAssignableFrom<IDestination>(context.Lookup("myQueue"));
            Assert.Equal(DestinationType.Queue, queue.TypeId);
            Assert.Equal("queue://AdminQ", queue.ToString());
            SendAndReceive(context.Lookup("myCF"), queue);
            context.Close();
        }

        [Fact]
        public void FactoryOverLdap()
        {
            // The LDIF puts an organization entry o=xms and a javaNamingReference entry cn=myCF
            // below it. The entry's javaReferenceAddress values, in "#index#name#value" form,
            // carry the bus name, the engine endpoint with its live port, the user and the
            // password.
            int port = FreePort();
            string ldif = "dn: o=xms\nobjectClass: organization\no: xms\n\n"
                          + "dn: cn=myCF,o=xms\nobjectClass: javaContainer\nobjectClass: javaObject\nobjectClass: javaNamingReference\ncn: myCF\n"
                          + "javaClassName: com.ibm.websphere.sib.api.jms.JmsConnectionFactory\n"
                          + "javaReferenceAddress: #0#busName#TestBus\n"
                          + "javaReferenceAddress: #1#providerEndpoints#127.0.0.1:" + engine_.Port + ":BootstrapBasicMessaging\n"
                          + "javaReferenceAddress: #2#userName#user\njavaReferenceAddress: #3#password#secret\n";
            File.WriteAllText(Path.Combine(dir_, "data.ldif"), ldif);
            // The config loads java.schema for the javaContainer, javaObject and
            // javaNamingReference classes, stores an mdb database in dir_ and grants read to
            // everyone, so anonymous lookups succeed; the test needs slapd, slapadd and these
            // schema and module paths installed.
            File.WriteAllText(Path.Combine(dir_, "slapd.conf"),
                              "include /etc/ldap/schema/core.schema\ninclude /etc/ldap/schema/cosine.schema\n"
                              + "include /etc/ldap/schema/java.schema\npidfile " + dir_ + "/slapd.pid\n"
                              + "modulepath /usr/lib/ldap\nmoduleload back_mdb\ndatabase mdb\nsuffix \"o=xms\"\n"
                              + "directory " + dir_ + "\naccess to * by * read\n");
            // slapadd writes the LDIF straight into the database files before the server runs; a
            // nonzero exit fails the test.
            Process slapadd = Process.Start("/usr/sbin/slapadd", "-f " + dir_ + "/slapd.conf -l " + dir_ + "/data.ldif");
            slapadd.WaitForExit();
            Assert.Equal(0, slapadd.ExitCode);

            // -d keeps slapd in the foreground as this child process, so Kill in finally stops it;
            // stderr is redirected so a failed start can be reported.
            Process slapd = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", "-f " + dir_ + "/slapd.conf -h ldap://127.0.0.1:" + port + "/ -d 0")
                                          { UseShellExecute = false, RedirectStandardError = true });
            try
            {
                // Polls every 100 ms until the port accepts a connection, failing with slapd's
                // stderr if it exited, or after 100 tries, about 10 seconds.
                for (int tries = 0; !Listening(port); tries++)
                {
                    Assert.False(slapd.HasExited || tries == 100, "slapd did not start: " + (slapd.HasExited ? slapd.StandardError.ReadToEnd() : ""));
                    Thread.Sleep(100);
                }

                // The URL path "o=xms" is the suffix the names below are looked up under.
                InitialContext context = Context("LDAP://127.0.0.1:" + port + "/o=xms");
                // The queue is created directly because the LDIF holds only the factory.
                SendAndReceive(context.Lookup("myCF"), XMSFactoryFactory.GetInstance(XMSC.CT_WPM).CreateQueue("AdminQ"));
                // An unknown name yields null here, whereas the lookup service throws for one.
                Assert.Null(context.Lookup("unknown"));
                context.Close();
            }
            finally
            {
                // Kill and then WaitForExit ensure slapd has gone before Dispose deletes the
                // directory it uses.
                slapd.Kill();
                slapd.WaitForExit();
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                // A refused connection raises SocketException, which counts as not listening yet.
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void FactoryOverTheLookupService()
        {
            // The service serves the same bindings file; port 0 picks a free port, read back
            // through service.Port.
            JndiLookup service = new JndiLookup(bindings_);
            service.Start(0);
            try
            {
                InitialContext context = Context("wsvc://127.0.0.1:" + service.Port + "/SIBXJndiLookup/services/JndiLookup");
                SendAndReceive(context.Lookup("myCF"), XMSFactoryFactory.GetInstance(XMSC.CT_WPM).CreateQueue("AdminQ"));
                Assert.Throws<XMSException>(() => context.Lookup("unknown"));
                context.Close();
            }
            finally
            {
                service.Stop();
            }
        }

        [Fact]
        public void ClassNameChoosesTheProvider()
        {
            InitialContext context = Context("file://" + bindings_);
            // The binding's class name makes rttCF an RTT factory whose properties are read back;
            // the TCP protocol, host and port 1506 come from the template.
            XmsReadablePropertyContext rtt = Assert.IsAssignableFrom<XmsReadablePropertyContext>(context.Lookup("rttCF"));
            Assert.Equal(XMSC.CT_RTT, rtt.GetIntProperty(XMSC.CONNECTION_TYPE));
            Assert.Equal(XMSC.RTT_CP_TCP, rtt.GetIntProperty(XMSC.RTT_CONNECTION_PROTOCOL));
            Assert.Equal("127.0.0.1", rtt.GetStringProperty(XMSC.RTT_HOST_NAME));
            Assert.Equal(1506, rtt.GetIntProperty(XMSC.RTT_PORT));
            // mqCF yields null because WmqFactoryFactoryImpl.GetObject returns null for every
            // reference.
            Assert.Null(context.Lookup("mqCF"));
            Assert.Null(context.Lookup("unknown"));
        }

        [Fact]
        public void BadUrlsGiveXMSException()
        {
            // The iiop scheme is refused outright; the LDAP URL points at a free port with nothing
            // listening, so that context fails while it is being constructed.
            Assert.Throws<XMSException>(() => Context("iiop://127.0.0.1:" + FreePort() + "/"));
            Assert.Throws<XMSException>(() => Context("LDAP://127.0.0.1:" + FreePort() + "/o=xms"));
        }
    }
}
