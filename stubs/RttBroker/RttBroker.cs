// Stand-in for an RTT publish/subscribe broker (WMQI real-time transport): listens on 127.0.0.1, does the
// RTT handshake, then reads and writes segments with the project's WMQI message-format classes. With a multicast
// group it offers the MULTICAST feature and sends publications to multicast subscriptions over UDP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.ibm.rmm.receiver;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Util;
using IBM.XMS.WMQI;

namespace IBM.XMS.Stubs
{
    /// <summary>
    /// A loopback RTT broker. Clients must present the user id and password it was given. Each published
    /// message is forwarded once to every connection with a subscription whose pattern matches its topic: targeted
    /// at that subscription when only one of the connection's subscriptions matches, else untargeted.
    /// A multicast subscription's topic is its pattern: each published message is sent once on the stream of every
    /// such topic that matches it, to the multicast group.
    /// </summary>
    public class RttBroker
    {
        private readonly string userId_;
        private readonly string password_;
        private readonly List<BrokerConnection> connections_ = new List<BrokerConnection>();
        private TcpListener listener_;
        private int nextClient_;
        private int pingsAnswered_;
        private int pingRepliesReceived_;
        private StreamSender multicast_;

        public RttBroker(string userId, string password)
        {
            userId_ = userId;
            password_ = password;
        }

        /// <summary>The multicast group (e.g. 239.1.2.3) it sends to; null (the default): no multicast.</summary>
        public string MulticastGroup { get; set; }

        /// <summary>The UDP port of the group; 0 (the default) picks a free port at Start.</summary>
        public int MulticastPort { get; set; }

        /// <summary>The interface it sends from, which the clients also receive on.</summary>
        public string MulticastInterface { get; set; } = "127.0.0.1";

        /// <summary>The port it listens on.</summary>
        public int Port
        {
            get { return ((IPEndPoint)listener_.LocalEndpoint).Port; }
        }

        /// <summary>The clients' ping requests answered so far.</summary>
        public int PingsAnswered
        {
            get { return pingsAnswered_; }
        }

        /// <summary>The ping replies received so far, to the pings of Ping.</summary>
        public int PingRepliesReceived
        {
            get { return pingRepliesReceived_; }
        }

        /// <summary>The connections that have been granted and are still open.</summary>
        public int Connections
        {
            get
            {
                lock (connections_)
                {
                    return connections_.Count;
                }
            }
        }

        /// <summary>Starts listening; port 0 picks a free port (see Port).</summary>
        public void Start(int port)
        {
            listener_ = new TcpListener(IPAddress.Loopback, port);
            listener_.Start();
            if (MulticastGroup != null)
            {
                multicast_ = new StreamSender(IPAddress.Parse(MulticastGroup), MulticastPort, IPAddress.Parse(MulticastInterface));
                MulticastPort = multicast_.Group.Port;
            }
            Thread thread = new Thread(Accept);
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>Stops listening and drops every connection.</summary>
        public void Stop()
        {
            listener_.Stop();
            if (multicast_ != null)
            {
                multicast_.Close();
            }
            foreach (BrokerConnection connection in Snapshot())
            {
                connection.Close();
            }
        }

        /// <summary>Sends a ping request to every connection.</summary>
        public void Ping()
        {
            foreach (BrokerConnection connection in Snapshot())
            {
                connection.Send(new WmqiPingRequestImpl());
            }
        }

        internal bool Authenticated(string userId, string password)
        {
            return userId == userId_ && password == password_;
        }

        internal int Granted(BrokerConnection connection)
        {
            lock (connections_)
            {
                connections_.Add(connection);
            }
            return Interlocked.Increment(ref nextClient_);
        }

        internal void Closed(BrokerConnection connection)
        {
            lock (connections_)
            {
                connections_.Remove(connection);
            }
        }

        internal void PingAnswered()
        {
            Interlocked.Increment(ref pingsAnswered_);
        }

        internal void PingReplyReceived()
        {
            Interlocked.Increment(ref pingRepliesReceived_);
        }

        internal void Publish(IWmqiNormalMessage message)
        {
            HashSet<string> topics = new HashSet<string>();
            foreach (BrokerConnection connection in Snapshot())
            {
                connection.Forward(message, topics);
            }
            if (topics.Count == 0)
            {
                return;
            }
            byte[] payload = WmqiMessageFactory.Segment(message, new object[] { -1, message.PubendId, message.ApiMessageIdAsBytes }, message.Encode(null));
            foreach (string topic in topics)
            {
                multicast_.Send(topic, payload);
            }
        }

        /// <summary>The MULTICAST feature: the settings a client's receiver needs; none without a group.</summary>
        internal void AddFeatures(IWmqiTable features)
        {
            if (MulticastGroup != null)
            {
                features.AddRow(new object[] { "MULTICAST", "MULTICAST_ENABLED", "true" });
                features.AddRow(new object[] { "MULTICAST", "MULTICAST_DATA_PORT", MulticastPort.ToString() });
                features.AddRow(new object[] { "MULTICAST", "MULTICAST_MULTICAST_INTERFACE", MulticastInterface });
            }
        }

        internal List<BrokerConnection> Snapshot()
        {
            lock (connections_)
            {
                return new List<BrokerConnection>(connections_);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener_.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Thread thread = new Thread(new BrokerConnection(this, client).Serve);
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }

    /// <summary>
    /// One client connection: the handshake, then its requests, answered in order, and its subscriptions.
    /// </summary>
    internal sealed class BrokerConnection
    {
        private static readonly byte[] Hello = { 0x00, 0x01, 0xde, 0xed };
        private const byte Challenge = 0x63;
        private const byte Accepted = 0x6f;
        private const byte Refused = 0x4e;

        private readonly RttBroker broker_;
        private readonly TcpClient client_;
        private readonly Stream stream_;
        private readonly Dictionary<int, object[][]> patterns_ = new Dictionary<int, object[][]>();
        private readonly Dictionary<string, object[][]> multicastPatterns_ = new Dictionary<string, object[][]>();
        private int subscriptions_;

        public BrokerConnection(RttBroker broker, TcpClient client)
        {
            broker_ = broker;
            client_ = client;
            stream_ = client.GetStream();
        }

        public void Serve()
        {
            try
            {
                if (Handshake())
                {
                    WmqiConnGrantMessageImpl grant = new WmqiConnGrantMessageImpl();
                    grant.Client = broker_.Granted(this);
                    grant.Server = "RttBroker";
                    grant.Connection = "C" + grant.Client;
                    grant.ClientId = grant.Connection;
                    grant.PublisherId = grant.Connection;
                    Send(grant);
                    while (true)
                    {
                        byte[] segment = Read(6);
                        segment = Concat(segment, Read(ArrayUtil.ReadInt(segment, 2)));
                        if (!Handle(WmqiMessageFactory.Instance.CreateInboundWmqiMessage(segment, 0, segment.Length)))
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            Close();
        }

        // Client hello, challenge, credentials; then accepted (with the release) or refused.
        private bool Handshake()
        {
            byte[] hello = Read(12);
            for (int i = 0; i < Hello.Length; i++)
            {
                if (hello[i] != Hello[i])
                {
                    return false;
                }
            }
            Write(Concat(Hello, new byte[] { 0, Challenge }));
            Read(6);
            string userId = ReadString();
            string password = ReadString();
            ReadString();
            if (!broker_.Authenticated(userId, password))
            {
                Write(Concat(Hello, new byte[] { 0, Refused }));
                return false;
            }
            Write(Concat(Concat(Hello, new byte[] { 0, Accepted }), Concat(StringBytes("RttBroker"), StringBytes("[release=1.2]"))));
            return true;
        }

        private bool Handle(object message)
        {
            if (message is WmqiStartDeliveryRequestImpl)
            {
                WmqiStartDeliveryReplyImpl reply = new WmqiStartDeliveryReplyImpl();
                reply.Track = ((WmqiStartDeliveryRequestImpl)message).Track;
                Send(reply);
            }
            else if (message is WmqiFeatureExchangeMessageImpl)
            {
                if (((WmqiFeatureExchangeMessageImpl)message).Query)
                {
                    WmqiFeatureExchangeMessageImpl reply = new WmqiFeatureExchangeMessageImpl();
                    broker_.AddFeatures(reply.Features);
                    Send(reply);
                }
            }
            else if (message is WmqiPingRequestImpl)
            {
                Send(new WmqiPingReplyImpl());
                broker_.PingAnswered();
            }
            else if (message is WmqiPingReplyImpl)
            {
                broker_.PingReplyReceived();
            }
            else if (message is WmqiSubscribeRequestImpl)
            {
                Subscribe((WmqiSubscribeRequestImpl)message);
            }
            else if (message is IWmqiNormalMessage)
            {
                broker_.Publish((IWmqiNormalMessage)message);
            }
            else if (message is WmqiDisconnectRequestImpl)
            {
                WmqiDisconnectReplyImpl reply = new WmqiDisconnectReplyImpl();
                reply.Track = ((WmqiDisconnectRequestImpl)message).Track;
                Send(reply);
                return false;
            }
            return true;
        }

        // Ids start at 1; a reply with a negative id is the error code of a refused subscription.
        private void Subscribe(WmqiSubscribeRequestImpl request)
        {
            WmqiSubscribeReplyImpl reply = new WmqiSubscribeReplyImpl();
            reply.Track = request.Track;
            try
            {
                TopicHandler.CheckTopicSyntax(request.Subject, '/', '+', '#');
                object[][] pattern = TopicHandler.ParsePattern(request.Subject, '+', '#');
                lock (patterns_)
                {
                    reply.Id = ++subscriptions_;
                    if (request.MulticastEnabled && broker_.MulticastGroup != null)
                    {
                        multicastPatterns_[request.Subject] = pattern;
                        reply.MulticastEnabled = true;
                        reply.TopicsTable.AddRow(new object[] { request.Subject, null, broker_.MulticastGroup, true, false, (byte)1, null, 0L });
                    }
                    else
                    {
                        patterns_[reply.Id] = pattern;
                    }
                }
            }
            catch (Exception)
            {
                reply.Id = (int)RTTErrorCode.ErrorInvalidSubjectSyntax;
            }
            Send(reply);
        }

        // Also adds to topics the multicast topics that match.
        public void Forward(IWmqiNormalMessage message, HashSet<string> topics)
        {
            int target = 0;
            int matches = 0;
            lock (patterns_)
            {
                foreach (KeyValuePair<string, object[][]> pattern in multicastPatterns_)
                {
                    if (TopicHandler.TopicMatch(pattern.Value, message.Discriminator, '/'))
                    {
                        topics.Add(pattern.Key);
                    }
                }
                foreach (KeyValuePair<int, object[][]> pattern in patterns_)
                {
                    if (TopicHandler.TopicMatch(pattern.Value, message.Discriminator, '/'))
                    {
                        target = pattern.Key;
                        matches++;
                    }
                }
            }
            if (matches > 0)
            {
                object[] fields = { matches == 1 ? target : -1, message.PubendId, message.ApiMessageIdAsBytes };
                Write(WmqiMessageFactory.Segment(message, fields, message.Encode(null)));
            }
        }

        public void Send(WmqiMessageImpl message)
        {
            Write((byte[])message.Encode(null)[0]);
        }

        public void Write(byte[] data)
        {
            lock (stream_)
            {
                stream_.Write(data, 0, data.Length);
            }
        }

        public void Close()
        {
            broker_.Closed(this);
            client_.Close();
        }

        private byte[] Read(int length)
        {
            byte[] data = new byte[length];
            for (int done = 0; done < length; )
            {
                int read = stream_.Read(data, done, length - done);
                if (read <= 0)
                {
                    throw new EndOfStreamException();
                }
                done += read;
            }
            return data;
        }

        private string ReadString()
        {
            byte[] data = Read(2);
            data = Concat(data, Read((data[0] << 8) | data[1]));
            return new CommsString(ByteBufferFactory.Instance.Make(data)).String;
        }

        private static byte[] StringBytes(string value)
        {
            CommsString s = new CommsString(value);
            IByteBuffer buffer = ByteBufferFactory.Instance.Make(s.EncodingLength);
            s.Encode(buffer);
            return buffer.ByteArray;
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] data = new byte[a.Length + b.Length];
            a.CopyTo(data, 0);
            b.CopyTo(data, a.Length);
            return data;
        }
    }
}
