// Stand-in for the RMM receiver library (com.ibm.rmm.receiver): the packet of its streams, the stand-in's own
// layout, which the stand-ins' senders use too. One packet is one UDP datagram, big-endian:
// [i16 tag length][stream tag, UTF-8][i64 sequence number, from 1 in each stream][payload].
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace com.ibm.rmm.receiver
{
    public static class StreamPacket
    {
        private const int HeaderLength = 10;

        public static byte[] Encode(string streamTag, long sequence, byte[] payload)
        {
            byte[] tag = Encoding.UTF8.GetBytes(streamTag);
            byte[] packet = new byte[HeaderLength + tag.Length + payload.Length];
            packet[0] = (byte)(tag.Length >> 8);
            packet[1] = (byte)tag.Length;
            Buffer.BlockCopy(tag, 0, packet, 2, tag.Length);
            for (int i = 0; i < 8; i++)
            {
                packet[2 + tag.Length + i] = (byte)(sequence >> (56 - 8 * i));
            }
            Buffer.BlockCopy(payload, 0, packet, HeaderLength + tag.Length, payload.Length);
            return packet;
        }

        // False when the datagram is too short for the header it announces.
        internal static bool Decode(byte[] packet, int length, out byte[] tag, out long sequence, out byte[] payload)
        {
            tag = null;
            payload = null;
            sequence = 0;
            int tagLength = length < 2 ? -1 : (packet[0] << 8) | packet[1];
            if (tagLength < 0 || length < HeaderLength + tagLength)
            {
                return false;
            }
            tag = new byte[tagLength];
            Buffer.BlockCopy(packet, 2, tag, 0, tagLength);
            for (int i = 0; i < 8; i++)
            {
                sequence = (sequence << 8) | packet[2 + tagLength + i];
            }
            payload = new byte[length - HeaderLength - tagLength];
            Buffer.BlockCopy(packet, HeaderLength + tagLength, payload, 0, payload.Length);
            return true;
        }
    }

    // The sending side of the streams, for the stand-ins: a socket bound to the interface, which sends each
    // payload to the group as the next packet of its stream.
    public sealed class StreamSender
    {
        private readonly Socket socket_;
        private readonly IPEndPoint group_;
        private readonly Dictionary<string, long> sequences_ = new Dictionary<string, long>();

        // Port 0 picks a free port; the group is sent to on the port the socket is bound to.
        public StreamSender(IPAddress group, int port, IPAddress multicastInterface)
        {
            socket_ = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket_.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            socket_.Bind(new IPEndPoint(multicastInterface, port));
            socket_.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, multicastInterface.GetAddressBytes());
            group_ = new IPEndPoint(group, ((IPEndPoint)socket_.LocalEndPoint).Port);
        }

        public IPEndPoint Group
        {
            get { return group_; }
        }

        public void Send(string streamTag, byte[] payload)
        {
            lock (sequences_)
            {
                long sequence;
                sequences_.TryGetValue(streamTag, out sequence);
                sequences_[streamTag] = ++sequence;
                socket_.SendTo(StreamPacket.Encode(streamTag, sequence, payload), group_);
            }
        }

        public void Close()
        {
            socket_.Close();
        }
    }
}
