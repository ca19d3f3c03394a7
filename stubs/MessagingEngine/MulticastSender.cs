// Stand-in for a SIB messaging engine: multicast consumers. With a multicast group set, a consumer of a topic
// space that asks for multicast gets the group, the data port and a stream of its own in its create reply, and
// the messages for it go out as UDP datagrams to the group (RMM stream packets of the RMM stand-in) instead of
// over its connection.
using System;
using System.Net;
using com.ibm.rmm.receiver;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.Comms.Multicast;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;

namespace IBM.XMS.Stubs
{
    public partial class MessagingEngine
    {
        /// <summary>The multicast group address (e.g. 239.1.1.1); null: no multicast.</summary>
        public string MulticastGroup { get; set; }

        /// <summary>The UDP data port; 0 picks a free port when the engine starts.</summary>
        public int MulticastPort { get; set; }

        /// <summary>The address of the interface the datagrams go out on.</summary>
        public string MulticastInterface { get; set; } = "127.0.0.1";

        /// <summary>Reads the options multicastGroup=, multicastPort= and multicastInterface= of a command line.</summary>
        public void ReadMulticastOptions(string[] args)
        {
            foreach (string arg in args)
            {
                string[] option = arg.Split(new char[] { '=' }, 2);
                if (option.Length < 2)
                {
                    continue;
                }
                switch (option[0])
                {
                    case "multicastGroup":
                        MulticastGroup = option[1];
                        break;
                    case "multicastPort":
                        MulticastPort = int.Parse(option[1]);
                        break;
                    case "multicastInterface":
                        MulticastInterface = option[1];
                        break;
                }
            }
        }

        private void StartMulticast()
        {
            if (MulticastGroup != null)
            {
                store_.Multicast = new MulticastSender(IPAddress.Parse(MulticastGroup), MulticastPort, IPAddress.Parse(MulticastInterface));
                MulticastPort = store_.Multicast.Port;
            }
        }

        private void StopMulticast()
        {
            lock (store_.Lock)
            {
                if (store_.Multicast != null)
                {
                    store_.Multicast.Close();
                    store_.Multicast = null;
                }
            }
        }
    }

    internal sealed partial class MessageStore
    {
        public MulticastSender Multicast;

        // The create-consumer reply up to the session's inflate data: [i64 id][i16 flags], and when multicast is
        // granted [group][i16 port][stream] (strings as i16 length + UTF-8).
        public IByteBuffer ConsumerReply(ConsumerSession session, short flags)
        {
            if (Multicast != null && (flags & CommsConstants.CF_MULTICAST) != 0 && session.Destination.IsTopicSpace)
            {
                session.Stream = session.Destination.Name + ":" + session.Id;
            }
            else
            {
                flags &= ~CommsConstants.CF_MULTICAST;
            }
            CommsString group = new CommsString(session.Stream == null ? null : Multicast.Group);
            CommsString stream = new CommsString(session.Stream);
            IByteBuffer reply = ByteBufferFactory.Instance.Make(14 + group.EncodingLength + stream.EncodingLength);
            reply.WriteLong(session.Id);
            reply.WriteShort(flags);
            if (session.Stream != null)
            {
                group.Encode(reply);
                reply.WriteShort((short)Multicast.Port);
                stream.Encode(reply);
            }
            return reply;
        }

        // Sends a message for a multicast consumer on its stream; false for other consumers.
        private bool SentMulticast(ConsumerSession consumer, IJsMessage message)
        {
            if (consumer.Stream == null)
            {
                return false;
            }
            StoredMessage stored = new StoredMessage();
            stored.Value = ++nextValue_;
            stored.Message = message;
            Multicast.Send(consumer.Stream, Encode(stored));
            return true;
        }
    }

    /// <summary>
    /// Sends datagrams to the multicast group from a socket bound to the interface. Each payload goes in the
    /// framing the client's MulticastReceiver strips: [BE EF][i32 datagram length][i16 flags][u8 packet number]
    /// [u8 segment type MulticastMessage][i64 message length][message], inside an RMM stream packet.
    /// </summary>
    internal sealed class MulticastSender
    {
        private readonly StreamSender streams_;

        public MulticastSender(IPAddress group, int port, IPAddress multicastInterface)
        {
            streams_ = new StreamSender(group, port, multicastInterface);
        }

        public string Group
        {
            get { return streams_.Group.Address.ToString(); }
        }

        public int Port
        {
            get { return streams_.Group.Port; }
        }

        public void Send(string stream, byte[] message)
        {
            IByteBuffer frame = ByteBufferFactory.Instance.Make(SibMulticastConstants.JFAP_PROXY_MESSAGE_HEADER_END + message.Length);
            frame.Write(SibMulticastConstants.HDR_EYE_CATCHER);
            frame.WriteInt(SibMulticastConstants.JFAP_PROXY_MESSAGE_HEADER_END + message.Length);
            frame.WriteShort(0);
            frame.Write((byte)0);
            frame.Write((byte)JFAPSegmentType.MulticastMessage);
            frame.WriteLong(message.Length);
            frame.Write(message);
            streams_.Send(stream, frame.ByteArray);
        }

        public void Close()
        {
            streams_.Close();
        }
    }
}
