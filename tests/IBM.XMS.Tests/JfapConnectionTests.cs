/*
 * Tests a client JFAP conversation against a loopback socket server built in the test, which
 * frames packets by hand. The tests check the bytes the client sends and feed back plain replies,
 * segmented replies, heartbeats and a misnumbered packet. Peer reads and writes the 10-byte frame
 * header: two eye-catcher bytes, a big-endian length that counts the header, flags, packet number
 * and segment type. Packet reads the conversation header from the start of the payload. Exchange
 * runs the blocking request on the thread pool so the test thread can play the server, and Await
 * bounds that wait. The last tests check SendQueue closing, ByteBuffer byte order and CommsString
 * null and empty encoding.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using IBM.XMS.Comms;
using IBM.XMS.Core;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;
using Xunit;

namespace IBM.XMS.Tests
{
    public class JfapConnectionTests
    {
        /// <summary>
        /// Milliseconds. Used as the socket read timeout and as the bound on every wait, so a
        /// client that never answers fails the test instead of hanging it.
        /// </summary>
        private const int Timeout = 10000;

        // One JFAP packet as it travels on the wire.
        private sealed class Packet
        {
            public int Flags;
            public byte Number;
            public byte SegmentType;
            public byte[] Payload;

            public ushort ConvId
            {
                // Payload excludes the 10-byte frame header, so its first four bytes are the
                // big-endian conversation id and request number. Reading these on a shorter
                // payload, such as a heartbeat's, throws.
                get { return (ushort)((Payload[0] << 8) | Payload[1]); }
            }

            public ushort RequestNumber
            {
                get { return (ushort)((Payload[2] << 8) | Payload[3]); }
            }
        }

        // The server end of the link: a raw socket that speaks the JFAP framing.
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// Port 0 lets the OS pick a free port, and EndPoint reports the actual one once Start
            /// has run.
            /// </summary>
            private readonly TcpListener listener_ = new TcpListener(IPAddress.Loopback, 0);
            private TcpClient client_;
            private NetworkStream stream_;
            /// <summary>
            /// Starts at 0 and wraps after 255. The out-of-order test depends on the client
            /// expecting 0 as the peer's first number.
            /// </summary>
            private byte nextPacketNumber_;

            public Peer()
            {
                listener_.Start();
            }

            public IPEndPoint EndPoint
            {
                get { return (IPEndPoint)listener_.LocalEndpoint; }
            }

            public void Accept()
            {
                client_ = listener_.AcceptTcpClient();
                stream_ = client_.GetStream();
                // stream_ stays null until Accept runs, so Read and Write must come after it.
                stream_.ReadTimeout = Timeout;
            }

            public Packet Read()
            {
                byte[] header = ReadFully(10);
                Assert.Equal(0xBE, header[0]);
                Assert.Equal(0xEF, header[1]);
                // The length covers the whole frame. A 3-byte message with its 4-byte conversation
                // header arrives as 17, leaving 7 payload bytes to read.
                int length = (header[2] << 24) | (header[3] << 16) | (header[4] << 8) | header[5];
                Packet p = new Packet();
                p.Flags = (header[6] << 8) | header[7];
                p.Number = header[8];
                p.SegmentType = header[9];
                p.Payload = ReadFully(length - 10);
                return p;
            }

            public void Write(byte segmentType, int priority, byte[] payload)
            {
                // Post-increment gives the first written packet number 0, then 1, 2 and so on.
                // WriteNumbered on its own does not advance this counter.
                WriteNumbered(nextPacketNumber_++, segmentType, priority, payload);
            }

            public void WriteNumbered(byte number, byte segmentType, int priority, byte[] payload)
            {
                int length = 10 + payload.Length;
                byte[] packet = new byte[length];
                packet[0] = 0xBE;
                packet[1] = 0xEF;
                packet[2] = (byte)(length >> 24);
                packet[3] = (byte)(length >> 16);
                packet[4] = (byte)(length >> 8);
                packet[5] = (byte)length;
                // Byte 6 is left zero, so the flags carry only the priority, in their low byte.
                packet[7] = (byte)priority;
                packet[8] = number;
                packet[9] = segmentType;
                Buffer.BlockCopy(payload, 0, packet, 10, payload.Length);
                stream_.Write(packet, 0, packet.Length);
            }

            private byte[] ReadFully(int n)
            {
                byte[] b = new byte[n];
                int done = 0;
                // NetworkStream.Read may return fewer bytes than requested, so loop until all n
                // bytes arrive. A return of 0 means the client closed the connection.
                while (done < n)
                {
                    int r = stream_.Read(b, done, n - done);
                    if (r <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                    done += r;
                }
                return b;
            }

            public void Dispose()
            {
                // client_ is null if Accept never ran, for example when Connect failed.
                if (client_ != null)
                {
                    client_.Close();
                }
                listener_.Stop();
            }
        }

        // Receives data no exchange is waiting for.
        private sealed class Listener : IConversationReceiveListener
        {
            /// <summary>
            /// All callbacks discard what they get. The tests see replies only through the value
            /// RequestReplyExchange returns.
            /// </summary>
            public IByteBuffer OnBadEyeCatcherReceived()
            {
                return null;
            }

            public void OnNewData(IByteBuffer data, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority,
                                  IConversation conversation, bool allocatedFromBufferPool, bool partOfExchange, object state)
            {
            }

            public void OnError(SIConnectionLostException exception, JFAPSegmentType segmentType, ushort requestNumber,
                                IoPriority priority, IConversation conversation, object state)
            {
            }
        }

        /// <summary>
        /// The listener is already started, so the client's TCP connect completes through the
        /// backlog before Accept runs. Accept then picks up that same connection.
        /// </summary>
        private static IConversation Connect(Peer peer)
        {
            SICoreConnectionProperties props = new SICoreConnectionProperties();
            props.XmsCommsProperties = new Hashtable();
            IConversation conv = ClientConversationFactory.Instance.Connect(peer.EndPoint, new Listener(), TransportChain.TCP, props);
            peer.Accept();
            return conv;
        }

        private static byte[] ConversationHeader(ushort convId, ushort requestNumber)
        {
            // Four bytes, big-endian: conversation id, then request number.
            return new byte[] { (byte)(convId >> 8), (byte)convId, (byte)(requestNumber >> 8), (byte)requestNumber };
        }

        private static byte[] Concat(params byte[][] parts)
        {
            MemoryStream ms = new MemoryStream();
            foreach (byte[] part in parts)
            {
                ms.Write(part, 0, part.Length);
            }
            return ms.ToArray();
        }

        private static byte[] Slice(byte[] b, int offset, int count)
        {
            byte[] s = new byte[count];
            Buffer.BlockCopy(b, offset, s, 0, count);
            return s;
        }

        private static byte[] Pattern(int n)
        {
            byte[] b = new byte[n];
            for (int i = 0; i < n; i++)
            {
                // i * 7 is truncated to a byte. Because 7 is odd, all 256 values appear in each
                // 256-byte run, so misplaced data shows up unless it is shifted by a multiple of
                // 256.
                b[i] = (byte)(i * 7);
            }
            return b;
        }

        private static byte[] Bytes(IByteBuffer buffer)
        {
            // Takes every byte from the buffer's current position to its limit.
            byte[] b = new byte[buffer.NumberRemaining];
            buffer.Read(b);
            return b;
        }

        private static Task<ReplyData> Exchange(IConversation conv, byte[] data, ushort requestNumber)
        {
            IByteBuffer buffer = ByteBufferFactory.Instance.Make(data);
            // RequestReplyExchange blocks until the reply arrives, so it runs on a pool thread
            // while the test thread reads the request and writes the answer.
            return Task.Run(() => conv.RequestReplyExchange(buffer, JFAPSegmentType.SendConnMessage, requestNumber,
                                                            IoPriority.MsgMedium, false));
        }

        private static ReplyData Await(Task<ReplyData> exchange)
        {
            // GetResult rethrows the task's own exception rather than an AggregateException, which
            // lets ThrowsAny match SIConnectionLostException.
            Assert.True(((IAsyncResult)exchange).AsyncWaitHandle.WaitOne(Timeout));
            return exchange.GetAwaiter().GetResult();
        }

        [Fact]
        public void RequestReplySegmentedAndHeartbeat()
        {
            using (Peer peer = new Peer())
            {
                IConversation conv = Connect(peer);
                // Forces the 10000-byte request below into several frames.
                conv.MaxTransmissionSize = 4096;

                // A request and its reply.
                Task<ReplyData> exchange = Exchange(conv, new byte[] { 1, 2, 3 }, 7);
                Packet request = peer.Read();
                Assert.Equal(0, request.Number);
                Assert.Equal((byte)JFAPSegmentType.SendConnMessage, request.SegmentType);
                // The priority sits in the low four bits of the flags.
                Assert.Equal((int)IoPriority.MsgMedium, request.Flags & 0x000F);
                Assert.Equal(conv.Id, request.ConvId);
                Assert.Equal(7, request.RequestNumber);
                // Skip the 4-byte conversation header to reach the data.
                Assert.Equal(new byte[] { 1, 2, 3 }, Slice(request.Payload, 4, 3));
                peer.Write((byte)JFAPSegmentType.SendConnMessageResponse, (int)IoPriority.MsgMedium,
                           Concat(ConversationHeader(request.ConvId, 7), new byte[] { 4, 5 }));
                ReplyData reply = Await(exchange);
                Assert.Equal(JFAPSegmentType.SendConnMessageResponse, reply.segmentType);
                Assert.Equal(new byte[] { 4, 5 }, Bytes(reply.data));

                // A request larger than the transmission size goes as segment start, middle(s) and end.
                byte[] big = Pattern(10000);
                exchange = Exchange(conv, big, 8);
                Packet start = peer.Read();
                Assert.Equal(1, start.Number);
                Assert.Equal((byte)JFAPSegmentType.SegmentStart, start.SegmentType);
                // Each frame, its 10-byte header included, must fit within the transmission size.
                Assert.True(start.Payload.Length + 10 <= 4096);
                Assert.Equal(conv.Id, start.ConvId);
                Assert.Equal(8, start.RequestNumber);
                // The start segment's payload holds the conversation header, an 8-byte big-endian
                // total length at offset 4 and the whole message's segment type at 12. Its data
                // begins at offset 16.
                Assert.Equal(10000L, IPAddress.NetworkToHostOrder(BitConverter.ToInt64(start.Payload, 4)));
                Assert.Equal((byte)JFAPSegmentType.SendConnMessage, start.Payload[12]);
                MemoryStream received = new MemoryStream();
                received.Write(start.Payload, 16, start.Payload.Length - 16);
                // Client packet numbers continue from the start segment's 1. After the loop this
                // holds the next number the client will use.
                byte number = 2;
                Packet segment;
                do
                {
                    segment = peer.Read();
                    Assert.Equal(number++, segment.Number);
                    Assert.True(segment.Payload.Length + 10 <= 4096);
                    Assert.Equal(8, segment.RequestNumber);
                    // Middle and end segments carry only the 4-byte conversation header before
                    // their data.
                    received.Write(segment.Payload, 4, segment.Payload.Length - 4);
                }
                while (segment.SegmentType == (byte)JFAPSegmentType.SegmentMiddle);
                Assert.Equal((byte)JFAPSegmentType.SegmentEnd, segment.SegmentType);
                Assert.Equal(big, received.ToArray());

                // The reply comes back in segments too.
                byte[] header = ConversationHeader(start.ConvId, 8);
                // On a little-endian host, swapping first and then GetBytes yields the big-endian
                // bytes the start check read back.
                byte[] length = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(10000L));
                int prio = (int)IoPriority.MsgMedium;
                // The parts 4000 + 4000 + 2000 add up to the declared 10000. The peer numbers
                // these frames 1, 2 and 3, after the first reply's 0.
                peer.Write((byte)JFAPSegmentType.SegmentStart, prio,
                           Concat(header, length, new byte[] { (byte)JFAPSegmentType.SendConnMessageResponse, 0, 0, 0 },
                                  Slice(big, 0, 4000)));
                peer.Write((byte)JFAPSegmentType.SegmentMiddle, prio, Concat(header, Slice(big, 4000, 4000)));
                peer.Write((byte)JFAPSegmentType.SegmentEnd, prio, Concat(header, Slice(big, 8000, 2000)));
                reply = Await(exchange);
                Assert.Equal(JFAPSegmentType.SendConnMessageResponse, reply.segmentType);
                Assert.Equal(big, Bytes(reply.data));

                // A heartbeat request is answered with a heartbeat response.
                peer.Write((byte)JFAPSegmentType.HeartBeatRequest, (int)IoPriority.HeartBeat, new byte[0]);
                Packet heartbeat = peer.Read();
                Assert.Equal((byte)JFAPSegmentType.HeartBeatResponse, heartbeat.SegmentType);
                // The heartbeat response takes the next number in the same sequence as the data
                // packets.
                Assert.Equal(number, heartbeat.Number);
                // The payload is empty, so ConvId and RequestNumber must not be read here.
                Assert.Empty(heartbeat.Payload);
            }
        }

        [Fact]
        public void ConnectWithoutPropertiesReachesThePeer()
        {
            using (Peer peer = new Peer())
            {
                IConversation conv = ClientConversationFactory.Instance.Connect(peer.EndPoint, new Listener(), TransportChain.TCP);
                peer.Accept();
                // The exchange is never awaited. Only the request's arrival is checked, and
                // disposing the peer ends the connection.
                Exchange(conv, new byte[] { 1 }, 2);
                Assert.Equal(2, peer.Read().RequestNumber);
            }
        }

        [Fact]
        public void ChangedHeartbeatIntervalSendsHeartbeatRequests()
        {
            using (Peer peer = new Peer())
            {
                IConversation conv = Connect(peer);
                // With this interval the client sends a heartbeat request on its own, and that is
                // the next packet the peer reads.
                conv.HeartbeatInterval = 1;
                Assert.Equal((byte)JFAPSegmentType.HeartBeatRequest, peer.Read().SegmentType);
            }
        }

        [Fact]
        public void SendQueueClosedAtOnceReleasesTheCloseWaiter()
        {
            SendQueue queue = new SendQueue(16);
            // One queued request keeps the close from finishing, so the non-immediate Close leaves
            // the waiter blocked for the whole 200 ms.
            queue.Enqueue(0, new SendRequest());
            queue.Close(false);
            Task waiter = Task.Run(() => queue.WaitForCloseToComplete());
            Assert.False(waiter.Wait(200));
            // Closing at once releases the waiter despite the queued request.
            queue.Close(true);
            Assert.True(waiter.Wait(Timeout));
        }

        [Fact]
        public void OutOfOrderPacketNumberInvalidatesTheLink()
        {
            using (Peer peer = new Peer())
            {
                IConversation conv = Connect(peer);
                Task<ReplyData> exchange = Exchange(conv, new byte[] { 9 }, 3);
                Packet request = peer.Read();

                // The first packet from the peer must be number 0.
                peer.WriteNumbered(5, (byte)JFAPSegmentType.SendConnMessageResponse, (int)IoPriority.MsgMedium,
                                   ConversationHeader(request.ConvId, 3));

                // The client drops the link, and the pending exchange ends with
                // SIConnectionLostException through Await.
                Assert.ThrowsAny<SIConnectionLostException>(() => Await(exchange));
            }
        }

        [Fact]
        public void ByteBufferIsBigEndian()
        {
            IByteBuffer buffer = ByteBufferFactory.Instance.Make(16);
            Assert.Equal(ByteOrder.BigEndian, buffer.Order);
            // The writes chain on the returned buffer. Their sizes 2 + 4 + 8 + 2 fill the 16-byte
            // capacity exactly.
            buffer.WriteShort((short)0x0102).WriteInt(0x03040506).WriteLong(0x0708090A0B0C0D0EL).WriteUShort(0xFFFE);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 0xFF, 0xFE }, buffer.ByteArray);

            // Flip moves the read position back to the start of the data just written.
            buffer.Flip();
            Assert.Equal((short)0x0102, buffer.ReadShort());
            Assert.Equal(0x03040506, buffer.ReadInt());
            Assert.Equal(0x0708090A0B0C0D0EL, buffer.ReadLong());
            Assert.Equal((ushort)0xFFFE, buffer.ReadUShort());
            Assert.Equal(0, buffer.NumberRemaining);
        }

        [Fact]
        public void CommsStringNullAndEmptyRoundTrip()
        {
            IByteBuffer buffer = ByteBufferFactory.Instance.Make(8);
            new CommsString((string)null).Encode(buffer);
            new CommsString("").Encode(buffer);
            // Both encodings take five bytes together, and the null and the empty string produce
            // different byte sequences.
            Assert.Equal(5, buffer.Position);
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0 }, Slice(buffer.ByteArray, 0, 5));

            buffer.Flip();
            // The two strings are decoded in order from one buffer, so each constructor must
            // consume exactly the bytes its Encode wrote.
            CommsString nullString = new CommsString(buffer);
            CommsString emptyString = new CommsString(buffer);
            Assert.True(nullString.IsNull);
            Assert.Null(nullString.String);
            Assert.False(emptyString.IsNull);
            Assert.Equal("", emptyString.String);
        }
    }
}
