/*
 * Reads and writes the twelve-byte segment start header: a 64-bit total length, a segment type
 * byte and three reserved bytes. Both the value constructor and the reading constructor reject a
 * segment type that is not a named JFAPSegmentType, but the SegmentType setter does not check.
 * Write emits the fields in the same order the reading constructor consumes them.
 */
using System;

using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP.Packets
{
    /// <summary>
    /// Provides the Segment Start Header for JFAP.
    /// </summary>
    internal class SegmentStartHeader
    {
        /// <summary>
        /// 8 bytes total length + 1 segment type + 3 reserved = 12.
        /// </summary>
        private const int HEADER_LEN = 12;
        private long totalLength_;
        private JFAPSegmentType segmentType_;
        private byte reserved0_;
        private byte reserved1_;
        private byte reserved2_;

        private static TraceComponent tc = Tr.Register("PacketHeaders", "XmsSibJFAP", "IBM.XMS.CWSIJMessages");

        public static int HeaderLength
        {
            get { return HEADER_LEN; }
        }

        public static SegmentStartHeader Make(IByteBuffer buffer) { return new SegmentStartHeader(buffer); }

        /// <summary>
        /// The total length is stored unchecked, so zero or negative values pass; only the segment
        /// type is validated, and an unnamed one throws an ArgumentException with no message.
        /// </summary>
        public SegmentStartHeader(long totalLength, JFAPSegmentType segmentType)
        {
            this.totalLength_ = totalLength;
            if (!Enum.IsDefined(typeof(JFAPSegmentType), segmentType))
            {
                if (tc.DebugEnabled)
                {
                    // The X format prints the enum's numeric value in hexadecimal, so an unnamed
                    // type still shows its raw number in the trace.
                    Tr.Debug(tc, "ctor(): segmentType = " + segmentType.ToString("X") + " is invalid!");
                }
                throw new System.ArgumentException();
            }
            this.segmentType_ = segmentType;
        }

        /// <summary>
        /// Runs the two-argument constructor first, so the segment type is validated before the
        /// reserved bytes are set; the other constructors leave those bytes at 0.
        /// </summary>
        public SegmentStartHeader(long totalLength, JFAPSegmentType segmentType, byte reserved0, byte reserved1, byte reserved2)
            : this(totalLength, segmentType)
        {
            this.reserved0_ = reserved0;
            this.reserved1_ = reserved1;
            this.reserved2_ = reserved2;
        }

        /// <summary>
        /// Requires 12 remaining bytes before reading; if the segment type fails validation, 9
        /// bytes have already been consumed when InvalidPacketHeaderException is thrown.
        /// </summary>
        public SegmentStartHeader(IByteBuffer buffer)
        {
            if (buffer == null)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "ctor(IByteBuffer) : buffer is null!");
                }
                throw new ArgumentNullException("buffer");
            }
            else
            {
                if (buffer.NumberRemaining < HEADER_LEN)
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "ctor(IByteBuffer) : buffer.NumberRemaining[" +
                                buffer.NumberRemaining + "] <= " + HEADER_LEN + "!");
                    }
                    throw new ArgumentException("buffer not large enough to contain conversation header!");
                }
                totalLength_ = buffer.ReadLong();
                segmentType_ = (JFAPSegmentType)buffer.Read();
                if (!Enum.IsDefined(typeof(JFAPSegmentType), segmentType_))
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "ctor(IByteBuffer) : segmentType [" + segmentType_ + "] is invalid!");
                    }
                    throw new InvalidPacketHeaderException("StartSegmentHeader segmentType is invalid!");
                }
                reserved0_ = buffer.Read();
                reserved1_ = buffer.Read();
                reserved2_ = buffer.Read();
            }
        }

        public long TotalLength
        {
            get { return totalLength_; }
            set { totalLength_ = value; }
        }

        public JFAPSegmentType SegmentType
        {
            get { return segmentType_; }
            // Unlike the constructors, this setter accepts any value, so Write can emit a segment
            // type that the reading constructor would reject.
            set { segmentType_ = value; }
        }

        public byte Reserved0
        {
            get { return reserved0_; }
            set { reserved0_ = value; }
        }

        public byte Reserved1
        {
            get { return reserved1_; }
            set { reserved1_ = value; }
        }

        public byte Reserved2
        {
            get { return reserved2_; }
            set { reserved2_ = value; }
        }

        /// <summary>
        /// Returns the same buffer for chaining; a buffer with fewer than 12 bytes remaining throws
        /// ArgumentOutOfRangeException before anything is written.
        /// </summary>
        public IByteBuffer Write(IByteBuffer buffer)
        {
            if (buffer == null)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Write(IByteBuffer) : buffer is null!");
                }
                throw new ArgumentNullException("buffer");
            }
            if (buffer.NumberRemaining < HEADER_LEN)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Write(IByteBuffer) : buffer.NumberRemaining[" +
                            buffer.NumberRemaining + "] < HEADER_LEN [" + HEADER_LEN + "]!");
                }
                throw new ArgumentOutOfRangeException("buffer");
            }
            buffer.WriteLong(totalLength_);
            buffer.Write((byte)segmentType_);
            buffer.Write(reserved0_);
            buffer.Write(reserved1_);
            buffer.Write(reserved2_);
            return buffer;
        }
    }
}
