/*
 * Builds, reads and writes the ten-byte header at the start of each JFAP packet: a 16-bit
 * eyecatcher, a 32-bit total length, a 16-bit field holding flags and priority, a packet number
 * byte and a segment type byte. The stored length includes the header itself, so PayloadLength
 * converts by subtracting ten. Priority occupies the low four bits of the shared 16-bit field and
 * the flags occupy the bits above; the reading constructor splits them apart and Write joins them
 * again.
 */
using System;
using System.Runtime.CompilerServices;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP.Packets
{
    internal class PrimaryHeader
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(PrimaryHeader), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");

        /// <summary>
        /// The flag bits sit above the four priority bits, so OR-ing them with a priority cannot
        /// disturb it; Reserved covers 0x8FF0 and overlaps none of the three named flags, and
        /// POOLED_STORAGE has the same value as PooledStorage.
        /// </summary>
        [Flags]
        public enum FlagSet : uint
        {
            PooledStorage = 0x1000,
            TransmissionCapicityControl = 0x2000,
            Exchange = 0x4000,
            Reserved = 0x8FF0,
            NONE = 0,
            POOLED_STORAGE = PooledStorage
        }

        private const uint priorityMask_ = 0x000F;

        /// <summary>
        /// 2 bytes eyecatcher + 4 length + 2 flags and priority + 1 packet number + 1 segment type
        /// = 10.
        /// </summary>
        private const int HEADER_LEN = 10;
        private const ushort eyeCatcher_ = 0xBEEF;

        private FlagSet flags_;
        private IoPriority priority_;
        private byte packetNumber_;
        private JFAPSegmentType segmentType_;
        private int length_;

        public static int HeaderLength
        {
            get { return PrimaryHeader.HEADER_LEN; }
        }

        public static PrimaryHeader Make(IByteBuffer buffer) { return new PrimaryHeader(buffer); }

        /// <summary>
        /// Describes an empty packet: a length of 10 means a zero payload, with medium priority and
        /// no flags set.
        /// </summary>
        public PrimaryHeader()
        {
            length_ = HEADER_LEN;
            segmentType_ = JFAPSegmentType.Unknown;
            packetNumber_ = 0;
            priority_ = IoPriority.MsgMedium;
            flags_ = 0;
        }

        /// <summary>
        /// Only the priority is checked against the named IoPriority values; flags, packet number
        /// and segment type are stored as given. Example: a payload of 90 gives a stored length of
        /// 100.
        /// </summary>
        public PrimaryHeader(int payLoadLength,
                IoPriority priority,
                FlagSet flags,
                byte packetNumber,
                JFAPSegmentType segmentType)
        {
            priority_ = priority;
            if (!Enum.IsDefined(typeof(IoPriority), priority_))
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "PrimaryHeader::ctor(payLoadLength,...) : priorty = [" +
                            priority_ + "] is invalid!");
                }
                throw new ArgumentOutOfRangeException("priority", priority_, "priority is invalid!");
            }
            flags_ = flags;
            packetNumber_ = packetNumber;
            segmentType_ = segmentType;
            length_ = HEADER_LEN + payLoadLength;
        }

        public IoPriority Priority
        {
            get { return priority_; }
            // An unnamed value throws and leaves the current priority unchanged.
            set
            {
                if (!Enum.IsDefined(typeof(IoPriority), value))
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "PrimaryHeader::ctor(payLoadLength,...) : priorty = [" +
                                priority_ + "] is invalid!");
                    }
                    throw new ArgumentOutOfRangeException("priority", priority_, "priority is invalid!");
                }
                priority_ = value;
            }
        }

        public PrimaryHeader.FlagSet Flags
        {
            get { return flags_; }
            set { flags_ = value; }
        }

        public bool PooledStorage
        {
            get { return (flags_ & PrimaryHeader.FlagSet.PooledStorage) != 0; }
            // Sets or clears only this bit, and the other flags and reserved bits keep their
            // values; the next two properties work the same way on their own bits.
            set
            {
                if (value)
                    flags_ |= PrimaryHeader.FlagSet.PooledStorage;
                else
                    flags_ &= ~PrimaryHeader.FlagSet.PooledStorage;
            }
        }

        public bool TransmissionCapacityControl
        {
            get { return (flags_ & PrimaryHeader.FlagSet.TransmissionCapicityControl) != 0; }
            set
            {
                if (value)
                    flags_ |= PrimaryHeader.FlagSet.TransmissionCapicityControl;
                else
                    flags_ &= ~PrimaryHeader.FlagSet.TransmissionCapicityControl;
            }
        }

        public bool Exchange
        {
            get { return (flags_ & PrimaryHeader.FlagSet.Exchange) != 0; }
            set
            {
                if (value)
                    flags_ |= PrimaryHeader.FlagSet.Exchange;
                else
                    flags_ &= ~PrimaryHeader.FlagSet.Exchange;
            }
        }

        public byte PacketNumber
        {
            get { return packetNumber_; }
            set { this.packetNumber_ = value; }
        }

        public JFAPSegmentType SegmentType
        {
            get { return segmentType_; }
            set { segmentType_ = value; }
        }

        /// <summary>
        /// Read-only; the total changes only through PayloadLength.
        /// </summary>
        public int Length
        {
            get { return length_; }
        }

        /// <summary>
        /// Example: a stored length of 100 reads as a payload of 90, and setting the payload to 0
        /// makes the length 10.
        /// </summary>
        public int PayloadLength
        {
            get { return length_ - HEADER_LEN; }
            set { length_ = HEADER_LEN + value; }
        }

        /// <summary>
        /// Parses in wire order and stops at the first failed check; fields before it have already
        /// been consumed, so a wrong eyecatcher leaves the buffer two bytes further on.
        /// </summary>
        public PrimaryHeader(IByteBuffer buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (buffer.NumberRemaining < HEADER_LEN)
                throw new ArgumentException("buffer not large enough to contain primary header!");
            if (buffer.ReadUShort() != eyeCatcher_)
                throw new InvalidPacketHeaderException("PrimaryHeader eyecatcher invalid!");
            // The length counts the header, so any value below 10 is rejected with
            // InvalidPacketHeaderException.
            this.length_ = buffer.ReadInt();
            if (this.length_ < HEADER_LEN)
                throw new InvalidPacketHeaderException("PrimaryHeader length invalid!");
            // Worked split: a field of 0x1003 gives priority 3 from the low four bits, which must
            // be a named IoPriority, and flags 0x1000.
            uint flagsPriority = buffer.ReadUShort();
            priority_ = (IoPriority)(flagsPriority & priorityMask_);
            if (!Enum.IsDefined(typeof(IoPriority), priority_))
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "PrimaryHeader::ctor(IByteBuffer) : priorty [" + priority_ + "] is invalid!");
                }
                throw new InvalidPacketHeaderException("PrimaryHeader priority is invalid!");
            }
            // Every bit outside the priority mask is kept as a flag, reserved bits included, so
            // Write sends them back unchanged.
            flags_ = unchecked((FlagSet)(flagsPriority & ~priorityMask_));
            packetNumber_ = buffer.Read();
            // The segment type byte is cast without checking that it is a named JFAPSegmentType.
            segmentType_ = (JFAPSegmentType)buffer.Read();
        }

        public IByteBuffer Write(IByteBuffer buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException("buffer");
            if (buffer.NumberRemaining < HEADER_LEN)
                throw new ArgumentOutOfRangeException("buffer");
            buffer.WriteUShort(eyeCatcher_);
            buffer.WriteInt(this.length_);
            // Flags and priority are OR-ed into one value and cut to 16 bits, so any flag bit
            // above 0xFFFF, set through the Flags setter, is dropped on the wire.
            uint pff = (uint)this.flags_ | (uint)this.priority_;
            buffer.WriteUShort((ushort)pff);
            buffer.Write(this.packetNumber_);
            buffer.Write((byte)this.segmentType_);
            return buffer;
        }
    }
}
