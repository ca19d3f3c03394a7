/*
 * Reads and writes the four-byte conversation header: a 16-bit conversation id followed by a
 * 16-bit request number. One constructor builds a header from values, while the other consumes
 * exactly four bytes from a buffer in that order. Write emits the two fields in the same order, so
 * a written header reads back to the same values.
 */
using System;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP.Packets
{

    /// <summary>
    /// Provides the conversation header for JFAP.
    /// </summary>
    internal class ConversationHeader
    {
        /// <summary>
        /// Two unsigned 16-bit fields make 4 bytes.
        /// </summary>
        private const int HEADER_LEN = 4;
        private ushort id_;
        private ushort requestNumber_;

        /// <summary>
        /// Registered under the name PacketHeaders, the same name SegmentStartHeader registers.
        /// </summary>
        private static TraceComponent tc = Tr.Register("PacketHeaders", "XmsSibJFAP", "IBM.XMS.CWSIJMessages");

        public static int HeaderLength
        {
            get { return HEADER_LEN; }
        }

        public ConversationHeader(ushort conversationId, ushort requestNumber)
        {
            this.id_ = conversationId;
            this.requestNumber_ = requestNumber;
        }

        /// <summary>
        /// Checks for null, then that at least 4 bytes remain; with 3 remaining it throws
        /// ArgumentException and reads nothing.
        /// </summary>
        public ConversationHeader(IByteBuffer buffer)
        {
            if (buffer == null)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "ConversationHeader::ctor(IByteBuffer) : buffer is null!");
                }
                throw new System.ArgumentNullException("buffer");
            }
            else
            {
                if (buffer.NumberRemaining < HEADER_LEN)
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "ConversationHeader::ctor(IByteBuffer) : buffer.NumberRemaining[" +
                            buffer.NumberRemaining + "] <= " + HEADER_LEN + "!");
                    }
                    throw new System.ArgumentException("buffer not large enough to contain conversation header!");
                }
                id_ = buffer.ReadUShort();
                requestNumber_ = buffer.ReadUShort();
            }
        }

        public ushort Id
        {
            get { return id_; }
            // Id and RequestNumber have setters, so one header object can be refilled before each
            // Write.
            set { id_ = value; }
        }

        public ushort RequestNumber
        {
            get { return requestNumber_; }
            set { requestNumber_ = value; }
        }

        /// <summary>
        /// Returns the same buffer so calls can be chained; a short buffer gives
        /// ArgumentOutOfRangeException here, not the ArgumentException the reading constructor
        /// throws.
        /// </summary>
        public IByteBuffer Write(IByteBuffer buffer)
        {
            if (buffer == null)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "ConversationHeader::Write(IByteBuffer) : buffer is null!");
                }
                throw new ArgumentNullException("buffer");
            }
            if (buffer.NumberRemaining < HEADER_LEN)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "ConversationHeader::Write(IByteBuffer) : buffer.NumberRemaining[" +
                            buffer.NumberRemaining + "] < HEADER_LEN [" + HEADER_LEN + "]!");
                }
                throw new ArgumentOutOfRangeException("buffer");
            }
            buffer.WriteUShort(id_);
            buffer.WriteUShort(requestNumber_);
            return buffer;
        }
    }
}
