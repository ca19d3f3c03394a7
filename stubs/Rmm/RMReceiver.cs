// Stand-in for the RMM receiver library (com.ibm.rmm.receiver): the receiver. It joins UDP multicast groups on
// the data port and interface of its properties and hands each packet's payload (StreamPacket) to the topic
// and stream-set receivers that take the packet's stream. Streams are best effort: reliable ones are not repaired.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace com.ibm.rmm.receiver
{
    public class RMReceiver
    {
        private readonly int dataPort_;
        private readonly IPAddress interface_;
        private readonly LogEventListener log_;
        private readonly Dictionary<string, Socket> groups_ = new Dictionary<string, Socket>();
        private readonly List<Subscription> subscriptions_ = new List<Subscription>();
        private readonly Dictionary<string, long> streamIds_ = new Dictionary<string, long>();
        private bool stopped_;

        private RMReceiver(NameValueCollection properties, LogEventListener log)
        {
            dataPort_ = int.Parse(properties["DataPort"]);
            string multicastInterface = properties["MulticastInterface"];
            interface_ = string.IsNullOrEmpty(multicastInterface) || multicastInterface == "none"
                ? IPAddress.Any : IPAddress.Parse(multicastInterface);
            log_ = log;
        }

        /// <summary>A new receiver for the properties DataPort and MulticastInterface ("none": the default interface).</summary>
        public static RMReceiver getInstance(NameValueCollection properties, LogEventListener log)
        {
            return new RMReceiver(properties, log);
        }

        /// <summary>Receives the stream whose tag is the topic.</summary>
        public TopicR createTopicReceiver(string topic, bool reliable)
        {
            return (TopicR)Add(new TopicR(this, topic));
        }

        /// <summary>Receives the streams that the selector accepts.</summary>
        public StreamSetR createStreamSetReceiver(StreamSelector selector, bool reliable)
        {
            return (StreamSetR)Add(new StreamSetR(this, selector));
        }

        /// <summary>False when the group cannot be joined, or the receiver was stopped.</summary>
        public bool joinMulticastGroup(string groupAddress)
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                IPAddress group = IPAddress.Parse(groupAddress);
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(group, dataPort_));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, interface_));
                lock (groups_)
                {
                    if (stopped_)
                    {
                        throw new InvalidOperationException("the receiver was stopped");
                    }
                    groups_.Add(groupAddress, socket);
                }
            }
            catch (Exception e)
            {
                socket.Close();
                log_.onLogEvent(1, new object[] { groupAddress, dataPort_, interface_ }, e, GetType().FullName);
                return false;
            }
            log_.onDebugEvent(2, new object[] { groupAddress, dataPort_, interface_ }, this, GetType().FullName);
            Thread thread = new Thread(delegate () { Receive(socket); });
            thread.IsBackground = true;
            thread.Name = "RMReceiver " + groupAddress + ":" + dataPort_;
            thread.Start();
            return true;
        }

        public void leaveMulticastGroup(string groupAddress)
        {
            Socket socket;
            lock (groups_)
            {
                if (!groups_.TryGetValue(groupAddress, out socket))
                {
                    return;
                }
                groups_.Remove(groupAddress);
            }
            socket.Close();
            log_.onDebugEvent(3, new object[] { groupAddress, dataPort_ }, this, GetType().FullName);
        }

        /// <summary>Leaves every group and closes every receiver, for good.</summary>
        public void stop()
        {
            List<string> groups;
            lock (groups_)
            {
                stopped_ = true;
                groups = new List<string>(groups_.Keys);
                subscriptions_.Clear();
            }
            foreach (string group in groups)
            {
                leaveMulticastGroup(group);
            }
        }

        private Subscription Add(Subscription subscription)
        {
            lock (groups_)
            {
                subscriptions_.Add(subscription);
            }
            return subscription;
        }

        internal void Remove(Subscription subscription)
        {
            lock (groups_)
            {
                subscriptions_.Remove(subscription);
            }
        }

        private void Receive(Socket socket)
        {
            byte[] buffer = new byte[65536];
            while (true)
            {
                EndPoint source = new IPEndPoint(IPAddress.Any, 0);
                int length;
                try
                {
                    length = socket.ReceiveFrom(buffer, ref source);
                }
                catch (Exception e)
                {
                    lock (groups_)
                    {
                        if (!groups_.ContainsValue(socket))
                        {
                            return;
                        }
                    }
                    log_.onLogEvent(4, new object[] { dataPort_ }, e, GetType().FullName);
                    return;
                }

                byte[] tag;
                long sequence;
                byte[] payload;
                if (!StreamPacket.Decode(buffer, length, out tag, out sequence, out payload))
                {
                    log_.onLogEvent(5, new object[] { source, length }, null, GetType().FullName);
                    continue;
                }
                string key = source + "/" + Encoding.UTF8.GetString(tag);
                long streamId;
                Subscription[] subscriptions;
                lock (groups_)
                {
                    if (!streamIds_.TryGetValue(key, out streamId))
                    {
                        streamId = streamIds_.Count + 1;
                        streamIds_.Add(key, streamId);
                    }
                    subscriptions = subscriptions_.ToArray();
                }
                foreach (Subscription subscription in subscriptions)
                {
                    try
                    {
                        subscription.Offer(key, tag, streamId, (IPEndPoint)source, sequence, payload);
                    }
                    catch (Exception e)
                    {
                        log_.onLogEvent(6, new object[] { key }, e, subscription.GetType().FullName);
                    }
                }
            }
        }
    }

    /// <summary>A receiver of some streams: it reports a stream it takes (StreamConnect), a jump in the sequence
    /// numbers of one (Gap, with the number of packets lost) and hands on each payload in order.</summary>
    public abstract class Subscription
    {
        private readonly RMReceiver receiver_;
        private readonly Dictionary<string, long> streams_ = new Dictionary<string, long>();
        private MessageListener listener_;
        private bool closed_;

        internal Subscription(RMReceiver receiver)
        {
            receiver_ = receiver;
        }

        public void setMessageListener(MessageListener listener)
        {
            listener_ = listener;
        }

        public void close()
        {
            lock (this)
            {
                closed_ = true;
            }
            receiver_.Remove(this);
        }

        internal abstract bool Accepts(byte[] tag, long streamId, IPEndPoint source);

        internal void Offer(string key, byte[] tag, long streamId, IPEndPoint source, long sequence, byte[] payload)
        {
            MessageListener listener;
            long last;
            bool connected = false;
            lock (this)
            {
                listener = listener_;
                if (closed_ || listener == null)
                {
                    return;
                }
                if (!streams_.TryGetValue(key, out last))
                {
                    last = Accepts(tag, streamId, source) ? 0 : -1;
                    streams_.Add(key, last);
                    connected = last == 0;
                }
                if (last < 0 || (last > 0 && sequence <= last))
                {
                    return;
                }
                streams_[key] = sequence;
            }
            if (connected)
            {
                listener.onEvent(new Event(Event.StreamConnect, "stream connected", source, 0, Encoding.UTF8.GetString(tag)));
            }
            if (last > 0 && sequence > last + 1)
            {
                listener.onEvent(new Event(Event.Gap, "packets lost", source, (int)(sequence - last - 1), Encoding.UTF8.GetString(tag)));
            }
            listener.onMessage(payload);
        }
    }

    public class TopicR : Subscription
    {
        private readonly string topic_;

        internal TopicR(RMReceiver receiver, string topic) : base(receiver)
        {
            topic_ = topic;
        }

        internal override bool Accepts(byte[] tag, long streamId, IPEndPoint source)
        {
            return Encoding.UTF8.GetString(tag) == topic_;
        }
    }

    public class StreamSetR : Subscription
    {
        private readonly StreamSelector selector_;

        internal StreamSetR(RMReceiver receiver, StreamSelector selector) : base(receiver)
        {
            selector_ = selector;
        }

        internal override bool Accepts(byte[] tag, long streamId, IPEndPoint source)
        {
            return selector_.acceptStream(tag, tag.Length, streamId, source.Address, source.Port);
        }
    }
}
