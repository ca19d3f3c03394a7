// Stand-in for a SIB messaging engine: listens on 127.0.0.1 and serves each TCP connection with the project's
// JFAPServerConnection (server side of the JFAP framing) over its own channel and connection classes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using IBM.XMS.Comms;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;

namespace IBM.XMS.Stubs
{
    /// <summary>
    /// A loopback messaging engine of one bus. It listens on a bootstrap port and on an attach port;
    /// with Redirect set, bootstrap requests are redirected to the attach port. Clients must present
    /// the user id and password it was given. Quiesce and Terminate send the engine's events to its clients.
    /// </summary>
    public partial class MessagingEngine
    {
        private readonly string busName_;
        private readonly string meName_;
        private readonly string userId_;
        private readonly string password_;
        private readonly MessageStore store_;
        private readonly List<ISocket> listeners_ = new List<ISocket>();
        private readonly List<ISocket> accepted_ = new List<ISocket>();
        private readonly List<EngineLink> links_ = new List<EngineLink>();
        private int port_;
        private int attachPort_;
        private HttpTunnelServer tunnel_;
        private int tunnelPort_;
        private int nextConnectionObjectId_;

        public MessagingEngine(string busName, string meName, string userId, string password)
        {
            busName_ = busName;
            meName_ = meName;
            userId_ = userId;
            password_ = password;
            byte[] uuid = new byte[8];
            new Random().NextBytes(uuid);
            store_ = new MessageStore(new SIBUuid8(uuid), "_SYSTEM.Exception.Destination." + meName);
        }

        /// <summary>Whether bootstrap requests are answered with a redirect to the attach port.</summary>
        public bool Redirect { get; set; }

        /// <summary>The bootstrap port.</summary>
        public int Port
        {
            get { return port_; }
        }

        /// <summary>The port a redirected client attaches to.</summary>
        public int AttachPort
        {
            get { return attachPort_; }
        }

        /// <summary>The HTTP tunnel port (see StartTunnel).</summary>
        public int TunnelPort
        {
            get { return tunnelPort_; }
        }

        internal string BusName
        {
            get { return busName_; }
        }

        internal string MEName
        {
            get { return meName_; }
        }

        internal MessageStore Store
        {
            get { return store_; }
        }

        /// <summary>Starts listening; port 0 picks a free port (see Port).</summary>
        public void Start(int port)
        {
            port_ = Listen(port, true);
            attachPort_ = Listen(0, false);
            StartMulticast();
        }

        /// <summary>Serves the HTTP tunnel on a further port too; port 0 picks a free port (see TunnelPort).</summary>
        public void StartTunnel(int port)
        {
            tunnel_ = new HttpTunnelServer(this);
            tunnelPort_ = tunnel_.Start(port);
        }

        /// <summary>Stops listening and drops every connection.</summary>
        public void Stop()
        {
            if (tunnel_ != null)
            {
                tunnel_.Stop();
            }
            lock (listeners_)
            {
                foreach (ISocket socket in listeners_)
                {
                    socket.Close();
                }
                listeners_.Clear();
                foreach (ISocket socket in accepted_)
                {
                    try
                    {
                        socket.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                accepted_.Clear();
            }
            StopMulticast();
        }

        /// <summary>Tells every client link that the engine is quiescing.</summary>
        public void Quiesce()
        {
            lock (store_.Lock)
            {
                Notify(EventId.MEQuiescing);
            }
        }

        /// <summary>
        /// Drops the sessions of the asynchronous consumers, each told with an exception event, and tells
        /// every client link that the engine has terminated.
        /// </summary>
        public void Terminate()
        {
            lock (store_.Lock)
            {
                store_.DropAsynchronousConsumers("Messaging engine " + meName_ + " terminated");
                Notify(EventId.METerminated);
            }
        }

        private void Notify(EventId eventId)
        {
            foreach (EngineLink link in links_.ToArray())
            {
                link.Notify(eventId);
            }
        }

        // Called with the store locked, when a link is lost.
        internal void Forget(EngineLink link)
        {
            links_.Remove(link);
        }

        // The failure reason (message key and inserts) a bootstrap or attach to an unknown bus is refused with, or null.
        internal IList Refusal(string busName)
        {
            if (busName != busName_)
            {
                return new ArrayList { "BUS_NOT_KNOWN_CWSIT0019", busName };
            }
            return null;
        }

        internal bool Authenticated(string userId, string password)
        {
            return userId_ == null || (userId == userId_ && password == password_);
        }

        internal short NextConnectionObjectId()
        {
            return (short)Interlocked.Increment(ref nextConnectionObjectId_);
        }

        private int Listen(int port, bool bootstrap)
        {
            ISocket listener = new TcpSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listener.Bind(new IPEndPoint(IPAddress.Loopback, port));
            listener.Listen(16);
            lock (listeners_)
            {
                listeners_.Add(listener);
            }
            Thread thread = new Thread(delegate () { Accept(listener, bootstrap); });
            thread.IsBackground = true;
            thread.Name = "MessagingEngine accept " + ((IPEndPoint)listener.LocalEndPoint).Port;
            thread.Start();
            return ((IPEndPoint)listener.LocalEndPoint).Port;
        }

        private void Accept(ISocket listener, bool bootstrap)
        {
            while (true)
            {
                ISocket socket;
                try
                {
                    socket = listener.Accept();
                }
                catch (Exception)
                {
                    return;
                }
                lock (listeners_)
                {
                    accepted_.Add(socket);
                }

                IChannel channel = ChannelFactory.CreateSocketChannel(TransportChain.TCP, socket);
                Serve(channel, new ConversationMetaDataImpl(TransportChain.TCP, true, false, false), bootstrap);
            }
        }

        // Serves a client link on the channel with the JFAP service.
        internal void Serve(IChannel channel, ConversationMetaDataImpl metaData, bool bootstrap)
        {
            IBM.XMS.Comms.IConnection connection = ConnectionFactory.NewConnection(channel);
            JFAPServerConnection jfap = new JFAPServerConnection(connection, Sender_InterlockedFactory.Instance, metaData);
            EngineLink link = new EngineLink(this, bootstrap);
            lock (store_.Lock)
            {
                links_.Add(link);
            }
            jfap.NewConversationEvent += link.OnNewConversation;
            jfap.StartReceive();
        }
    }

    /// <summary>
    /// One client link: its conversations and the local transactions begun on it (transaction ids are per link).
    /// </summary>
    internal sealed class EngineLink
    {
        private readonly MessagingEngine engine_;
        private readonly bool bootstrap_;
        private readonly List<EngineConversation> conversations_ = new List<EngineConversation>();
        private readonly Dictionary<int, Transaction> transactions_ = new Dictionary<int, Transaction>();
        private readonly object sendLock_ = new object();
        private Task sends_ = Task.CompletedTask;

        public EngineLink(MessagingEngine engine, bool bootstrap)
        {
            engine_ = engine;
            bootstrap_ = bootstrap;
        }

        public bool Bootstrap
        {
            get { return bootstrap_; }
        }

        public void OnNewConversation(object sender, ConversationEventArgs args)
        {
            EngineConversation conversation = new EngineConversation(engine_, this, args.conversation);
            lock (engine_.Store.Lock)
            {
                conversations_.Add(conversation);
            }
            args.conversation.RegisterDefaultReceiveListener(conversation);
        }

        // Sends go out in order on a pool thread, so that the thread that reads the link's requests never waits
        // for a send to complete (on Mono that needs a free pool thread, which the link's readers can use up).
        public void Send(Action send)
        {
            lock (sendLock_)
            {
                sends_ = sends_.ContinueWith(previous => send());
            }
        }

        // Called with the store locked: the event goes on one connection of the link, and the client
        // passes it on to every connection of the link.
        public void Notify(EventId eventId)
        {
            EngineConversation conversation = conversations_.Find(c => c.Connected);
            if (conversation != null)
            {
                conversation.SendEvent(eventId, null, null);
            }
        }

        // Called with the store locked.
        public Transaction Transaction(int id)
        {
            if (id == 0)
            {
                return null;
            }
            Transaction transaction;
            if (!transactions_.TryGetValue(id, out transaction))
            {
                transaction = new Transaction();
                transactions_[id] = transaction;
            }
            return transaction;
        }

        // Called with the store locked.
        public void Complete(int id, bool commit)
        {
            Transaction transaction = Transaction(id);
            transactions_.Remove(id);
            engine_.Store.Complete(transaction, commit);
        }

        // Called with the store locked: work left open when the link goes is rolled back.
        public void RollbackAll()
        {
            foreach (int id in new List<int>(transactions_.Keys))
            {
                Complete(id, false);
            }
        }
    }
}
