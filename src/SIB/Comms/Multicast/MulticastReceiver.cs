/*
 * Wraps a multicast receiver obtained from MulticastFactory, registers itself as that receiver's
 * listener and passes valid packets on to one child listener. OnMessage checks each packet in
 * turn: minimum header length, the two-byte eyecatcher, the declared length against the array
 * length, the segment type and the JMO length. Only when all of these pass does it narrow the
 * buffer to the JMO and hand it to the child. A packet that fails any check is reported to the
 * child through Closed with an SIConnectionLostException. GetInstance builds the receiver's
 * properties from the Multicast configuration section, and SibMulticastConstants gives the fixed
 * header offsets.
 */
namespace IBM.XMS.SIB.Comms.Multicast
{
    using IBM.XMS;
    using IBM.XMS.Core;
    using IBM.XMS.SIB;
    using IBM.XMS.SIB.JFAP;
    using IBM.XMS.Util;
    using IBM.XMS.Comms.Multicast;
    using System;
    using System.Collections.Specialized;
    using System.Net.Sockets;

    class MulticastReceiver : IMulticastReceiver, IMulticastReceiveListener
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(MulticastReceiver), "XmsSibComms", "IBM.XMS.CWSICMessages");

        private static IByteBufferFactory bufferFactory_ = ByteBufferFactory.Instance;

        /// <summary>
        /// The single listener that receives validated packets; set by RegisterListener and cleared
        /// by DeregisterListener.
        /// </summary>
        private IMulticastReceiveListener childListener_;
        /// <summary>
        /// Guards Close so the parent receiver is closed at most once.
        /// </summary>
        private bool closed_ = false;
        private IMulticastReceiver parentReceiver_;

        /// <summary>
        /// A static constructor.
        /// </summary>
        static MulticastReceiver()
        {
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Comms/Impl/Multicast/MulticastReceiver.cs, netClient, nn00 1.5");
            }
        }

        /// <summary>
        /// The data port is passed both inside the property collection and as a separate argument
        /// to the factory.
        /// </summary>
        internal static IMulticastReceiver GetInstance(string groupAddress,
                                                       string multicastInterface,
                                                       string streamId,
                                                       bool isReliable,
                                                       int dataPort)
        {
            NameValueCollection props = GetProperties(dataPort);
            return new MulticastReceiver(MulticastFactory.Instance.GetReceiver(props, groupAddress, multicastInterface,
                                                                               streamId, isReliable, dataPort));
        }

        internal MulticastReceiver(IMulticastReceiver mr)
        {
            parentReceiver_ = mr;
        }

        public virtual void RegisterListener(IMulticastReceiveListener ml)
        {
            // Registration happens under the same lock OnMessage takes, so a packet delivered on
            // another thread waits until childListener_ has been assigned.
            lock (this)
            {
                if (tc.EntryEnabled)
                {
                    Tr.Entry(tc, "RegisterListener", ml);
                }

                // The wrapper, not the child, is registered with the parent, so every packet goes
                // through the checks in OnMessage first.
                parentReceiver_.RegisterListener(this);

                childListener_ = ml;

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "RegisterListener");
                }
            }
        }

        public virtual void DeregisterListener(IMulticastReceiveListener ml)
        {
            lock (this)
            {
                if (tc.EntryEnabled)
                {
                    Tr.Entry(tc, "DeregisterListener");
                }

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "DeregisterListener", ml);
                }

                // Only deregistering the current child closes the parent receiver; passing a
                // different listener leaves it open, though the child reference is cleared in both
                // cases.
                if (childListener_ == ml)
                {
                    Close();
                }

                childListener_ = null;

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "DeregisterListener");
                }
            }
        }

        public virtual void Close()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Close");
            }

            lock (this)
            {
                // Later calls find closed_ already true and do nothing.
                if (!closed_)
                {
                    closed_ = true;

                    parentReceiver_.Close();
                }
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Close");
            }
        }

        public void OnMessage(IByteBuffer message, IMulticastReceiver multicastReceiver)
        {
            lock (this)
            {
                if (tc.EntryEnabled)
                {
                    Tr.Entry(tc, "OnMessage");
                }

                // The checks below read fixed offsets of the backing array, so each runs only if
                // every earlier one passed, starting with the length check that makes those
                // offsets readable.
                byte[] msg = message.ByteArray;
                bool extractingSucceeded = true;

                //need to grab the incoming message and tear off the MP header
                if (msg.Length < SibMulticastConstants.JFAP_PROXY_MESSAGE_HEADER_END)
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Received a message with an invalid header length", msg.Length.ToString());
                    }

                    extractingSucceeded = false;
                }

                if (extractingSucceeded)
                {
                    // Compares the eyecatcher bytes at offsets 0 and 1; any mismatch fails the
                    // packet.
                    for (int eyecatcher = 0; eyecatcher < SibMulticastConstants.HDR_EYE_CATCHER.Length; eyecatcher++)
                    {
                        if (msg[SibMulticastConstants.HDR_EYE_CATCHER_OFFSET + eyecatcher]
                                != SibMulticastConstants.HDR_EYE_CATCHER[eyecatcher])
                        {
                            if (tc.DebugEnabled)
                            {
                                Tr.Debug(tc, "Bad eyecatcher received");
                            }

                            extractingSucceeded = false;
                        }
                    }
                }

                if (extractingSucceeded)
                {
                    // The four-byte length at offset 2 must equal the whole array length; a
                    // 100-byte array must declare 100.
                    long length = ArrayUtil.ReadInt(msg, SibMulticastConstants.HDR_LENGTH_OFFSET);
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Message length", length.ToString());
                    }

                    if (length != msg.Length)
                    {
                        if (tc.DebugEnabled)
                        {
                            Tr.Debug(tc, "Invalid message length", length.ToString());
                        }

                        extractingSucceeded = false;
                    }
                }

                if (extractingSucceeded)
                {
                    // Masking with 0xff turns the signed byte into a value from 0 to 255 before it
                    // is cast to JFAPSegmentType.
                    int bType = msg[SibMulticastConstants.HDR_SEGMENT_TYPE_OFFSET] & 0xff;
                    JFAPSegmentType segmentType = (JFAPSegmentType)bType;

                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Received segment", segmentType.ToString());
                    }

                    // Only MulticastMessage segments are accepted.
                    if (segmentType != JFAPSegmentType.MulticastMessage)
                    {
                        if (tc.DebugEnabled)
                        {
                            Tr.Debug(tc, "Invalid segment type", segmentType.ToString());
                        }

                        extractingSucceeded = false;
                    }
                }

                if (extractingSucceeded)
                {
                    // The eight-byte JMO length is read from offset 10.
                    long jmoLength = ArrayUtil.ReadLong(msg, SibMulticastConstants.JFAP_PROXY_MESSAGE_JMO_LENGTH_OFFSET);

                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "JMO Length", jmoLength.ToString());
                    }

                    // The JMO must fit between the 18-byte header end and the end of the array;
                    // for a 118-byte array the length may be 0 to 100.
                    if (jmoLength < 0 || jmoLength > msg.Length - SibMulticastConstants.JFAP_PROXY_MESSAGE_HEADER_END)
                    {
                        if (tc.DebugEnabled)
                        {
                            Tr.Debug(tc, "Invalid JMO length", jmoLength.ToString());
                        }

                        extractingSucceeded = false;
                    }
                    else
                    {
                        /* Set the position to the JMO and call the consSession with
                         * the buffer in this position */
                        message.Position = SibMulticastConstants.JFAP_PROXY_MESSAGE_HEADER_END;
                        // With a 100-byte JMO the buffer is narrowed to positions 18 through 117,
                        // so the child reads only the JMO and not the header or any trailing
                        // bytes.
                        message.Limit = message.Position + (int)jmoLength;

                        childListener_.OnMessage(message, this);
                    }
                }

                /* if something has gone wrong then close the receiver */
                if (!extractingSucceeded)
                {
                    // Invalid data is recorded through FFDCFilter together with the raw bytes and
                    // then reported via Closed, which hands the exception to the child; the parent
                    // receiver is not closed here.
                    SIConnectionLostException eBadData =
                        new SIConnectionLostException("Received some invalid data");
                    FFDCFilter.ProcessException(eBadData,
                                                "IBM.XMS.SIB.Comms.Multicast.OnMessage",
                                                "XMS_SIBCOMMS_41", this, msg);
                    Closed(multicastReceiver, eBadData);
                }

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "OnMessage");
                }
            }
        }

        public void Closed(IMulticastReceiver multicastReceiver, System.Exception exception)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Closed()");
            }

            // The child sees this wrapper as the receiver, not the parent that raised the event.
            childListener_.Closed(this, exception);

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Closed()");
            }
        }

        private static NameValueCollection GetProperties(int dataPort)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "GetProperties");
            }

            // DataPort comes from the argument; every other entry is read through
            // ConfigMgr.ReadString from the Multicast section with the default given in each call.
            NameValueCollection props = new NameValueCollection();

            /* Things that must not be changed */
            props.Set("DataPort", Convert.ToString(dataPort));
            props.Set("ProtocolType", 
                      ConfigMgr.ReadString("Multicast", 
                                           "MulticastRxProtocol", "PTP/UDP"));

            /* Things that are intelligently defaulted */
            /* Packet Buffer Size of 16k will be a little bigger than a
             * max pkt and so when we negotiate we should be safe.
             * Changing Packet buffers to match normal RX */
            props.Set("PacketBufferSizeBytes", 
                      ConfigMgr.ReadString("Multicast", 
                                           "MulticastRxPacketBufferSizeBytes",
                                           "16384"));
            props.Set("SocketBufferSizeKbytes", 
                      ConfigMgr.ReadString("Multicast", 
                                           "MulticastRxSocketBufferSizeKBytes", 
                                           "8192"));
            props.Set("PacketBuffers", 
                      ConfigMgr.ReadString("Multicast", 
                                           "MulticastRxPacketBuffers", 
                                           "512"));
            props.Set("LogLevel", ConfigMgr.ReadString("Multicast", 
                                                       "MulticastLogLevel", "None"));
            props.Set("DebugLevel", ConfigMgr.ReadString("Multicast", 
                                                         "MulticastDebugLevel", 
                                                         "None"));
            props.Set("MaxMemoryAllowedKBytes", 
                      ConfigMgr.ReadString("Multicast", 
                                           "MulticastRxMaxMemory", "262144"));

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "GetProperties");
            }

            return props;
        }
    }

    /// <summary>
    /// Both multicast switches default to false.
    /// </summary>
    class MulticastDefaults
    {
        public const bool MULTICAST_ENABLED = false;
        public const bool MULTICAST_ONLY = false;
    }

    /// <summary>
    /// Header offsets are chained from the eyecatcher: eyecatcher at 0 (2 bytes), length at 2 (4
    /// bytes), flags at 6 (2 bytes), packet number at 8 (1 byte), segment type at 9 (1 byte) and
    /// JMO length at 10 (8 bytes), so the header ends at 18.
    /// </summary>
    class SibMulticastConstants
    {
        public static readonly int HDR_EYE_CATCHER_OFFSET = 0;
        public static readonly byte[] HDR_EYE_CATCHER = new byte[] 
            {
                unchecked((byte)0xbe), unchecked((byte)0xef)
            };

        public static readonly int HDR_LENGTH_OFFSET = SibMulticastConstants.HDR_EYE_CATCHER_OFFSET
                                                       + SibMulticastConstants.HDR_EYE_CATCHER.Length;
        public static readonly int HDR_FLAGS_OFFSET = SibMulticastConstants.HDR_LENGTH_OFFSET + 4;
        public static readonly int HDR_PACKET_NUMBER_OFFSET = SibMulticastConstants.HDR_FLAGS_OFFSET + 2;
        public static readonly int HDR_SEGMENT_TYPE_OFFSET = SibMulticastConstants.HDR_PACKET_NUMBER_OFFSET + 1;
        public static readonly int JFAP_PROXY_MESSAGE_JMO_LENGTH_OFFSET = SibMulticastConstants.HDR_SEGMENT_TYPE_OFFSET + 1;
        public static readonly int JFAP_PROXY_MESSAGE_HEADER_END = SibMulticastConstants.JFAP_PROXY_MESSAGE_JMO_LENGTH_OFFSET + 8;
    }
}
