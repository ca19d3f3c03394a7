/*
 * Turns WMQI RTT segments into message objects and back. Inbound, CreateInboundWmqiMessage reads
 * the type and the field list, then either hands the rest of the segment to JsMessageImpl.Decode
 * for a normal message or instantiates the class that types_ names and gives it the fields; every
 * failure leaves as a MessageDecodeFailedException. Outbound, Segment adds up each field's size
 * with FieldLength to allocate one exact buffer, then writes the header, writes the fields with
 * WriteField and appends any raw parts. FieldLength, WriteField and ReadField must keep the same
 * kind codes and byte counts, or a segment will not read back as it was written.
 */
using System;
using System.Collections;

using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.WMQI
{
    /// <summary>
    /// Creates WMQI messages, and decodes them from the bytes of a segment. Big-endian:
    /// segment: [u16 0xCAB1][i32 length of what follows][u16 type][u16 field count][fields], a normal (JMS) message
    ///          then also the JMS message as JsMessageImpl encodes it (header, then body);
    /// field:   [u8 kind] then 0 null, 1 string (MfpCodec), 2 bool (u8), 3 byte, 4 i32, 5 i64, 6 bytes (MfpCodec),
    ///          7 table: [i32 rows] then per row [i32 cells][fields].
    /// The type is the index in types_; the fields are those of each class, in order
    /// (a normal message: its Tid, PubendId and ApiMessageIdAsBytes).
    /// </summary>
    public class WmqiMessageFactory
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(WmqiMessageFactory), "XmsWmqiMfp", "IBM.XMS.CWSIFMessages");

        internal const ushort SegmentMagic = 0xCAB1;

        /// <summary>
        /// The wire type of a message is the index of its class in this array: Segment finds it
        /// with Array.IndexOf and decoding indexes the array with it, so reordering or inserting
        /// entries changes the codes on the wire. Slot 0 holds null, so an inbound type 0 makes
        /// Activator.CreateInstance fail and is reported as a decode failure. JsMessageImpl, at
        /// index 24, marks a normal message.
        /// </summary>
        private static readonly Type[] types_ = {
            null, typeof(WmqiConnGrantMessageImpl), typeof(WmqiConnFailMessageImpl),
            typeof(WmqiStartDeliveryRequestImpl), typeof(WmqiStartDeliveryReplyImpl), typeof(WmqiStopDeliveryReplyImpl),
            typeof(WmqiFeatureExchangeMessageImpl), typeof(WmqiPingRequestImpl), typeof(WmqiPingReplyImpl),
            typeof(WmqiSubscribeRequestImpl), typeof(WmqiSubscribeReplyImpl), typeof(WmqiPublishReplyImpl),
            typeof(WmqiUnsubscribeReplyImpl), typeof(WmqiControlReleaseReplyImpl), typeof(WmqiDisconnectRequestImpl),
            typeof(WmqiDisconnectReplyImpl), typeof(WmqiQopUpdateMessageImpl), typeof(WmqiMulticastControlRequestImpl),
            typeof(WmqiMulticastControlReplyImpl), typeof(WmqiMulticastTopicsUpdateMessageImpl), typeof(WmqiTopicQueryReplyImpl),
            typeof(WmqiErrorMessageImpl), typeof(WmqiNotUnderstoodMessageImpl), typeof(WmqiFreeWindowAdvertisementMessageImpl),
            typeof(JsMessageImpl) };

        /// <summary>
        /// Kind bytes that prefix every field; ReadField switches on these same values and throws
        /// on any other.
        /// </summary>
        private const byte NullField = 0;
        private const byte StringField = 1;
        private const byte BooleanField = 2;
        private const byte ByteField = 3;
        private const byte IntField = 4;
        private const byte LongField = 5;
        private const byte BytesField = 6;
        private const byte TableField = 7;

        private static readonly WmqiMessageFactory instance_ = new WmqiMessageFactory();

        public static WmqiMessageFactory Instance
        {
            get { return instance_; }
        }

        private WmqiMessageFactory()
        {
        }

        /// <summary>
        /// Decodes the segment held in array from offset (an index into array) for length bytes, header included.
        /// </summary>
        public IJsMessage CreateInboundWmqiMessage(byte[] array, int offset, int length)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateInboundWmqiMessage", offset, length);

            IJsMessage message;
            try
            {
                // Buffer positions are indices into array, as the later use of buffer.Position as
                // an offset into array shows. Starting at offset + 6 passes over the u16 magic and
                // the i32 length without reading them.
                IByteBuffer buffer = ByteBufferFactory.Instance.Make(array, offset, length);
                buffer.Position = offset + 6;
                short type = buffer.ReadShort();
                // The i16 field count sizes the array, and ReadField then decodes each field in
                // turn, recursing into tables.
                object[] fields = new object[buffer.ReadShort()];
                for (int i = 0; i < fields.Length; i++)
                {
                    fields[i] = ReadField(buffer);
                }
                // For a normal message, everything after the fields up to offset + length is the
                // JMS message, so it starts at the buffer's current position and its length is
                // what remains of the segment. The fields read above are kept on it as WmqiFields.
                if (types_[type] == typeof(JsMessageImpl))
                {
                    JsMessageImpl jsMessage = JsMessageImpl.Decode(array, buffer.Position, offset + length - buffer.Position);
                    jsMessage.WmqiFields = fields;
                    message = jsMessage;
                }
                else
                {
                    // Any other type is built with its parameterless constructor and receives the
                    // field array as read, in wire order.
                    WmqiMessageImpl wmqiMessage = (WmqiMessageImpl)Activator.CreateInstance(types_[type]);
                    wmqiMessage.fields_ = fields;
                    message = wmqiMessage;
                }
            }
            catch (MessageDecodeFailedException e)
            {
                // A decode failure raised inside, such as an unknown field kind, is recorded and
                // rethrown unchanged.
                FFDCFilter.ProcessException(e, "IBM.XMS.Formats.MFP.WMQI.WmqiMessageFactory.CreateInboundWmqiMessage", "XMS_WMQIMFP_1");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception, such as an index past the end of types_ or a failure in the
                // buffer, is recorded and wrapped, so callers only need to catch
                // MessageDecodeFailedException.
                FFDCFilter.ProcessException(e, "IBM.XMS.Formats.MFP.WMQI.WmqiMessageFactory.CreateInboundWmqiMessage", "XMS_WMQIMFP_2");
                throw new MessageDecodeFailedException(e.Message, e);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateInboundWmqiMessage", message);
            return message;
        }

        /// <summary>
        /// Encodes a segment: the type of message, its fields, then the parts (byte[]) that follow them.
        /// </summary>
        internal static byte[] Segment(IJsMessage message, object[] fields, IList parts)
        {
            // length counts everything after the i32 length field: 4 for the type and field count,
            // each field's encoded size, and the raw parts; the buffer adds 6 for the magic and
            // the length itself. For fields {42, "ab", null} and no parts, the length is 4 + 5 + 5
            // + 1 = 15 and the buffer is 21 bytes.
            int length = 4;
            foreach (object field in fields)
            {
                length += FieldLength(field);
            }
            if (parts != null)
            {
                foreach (byte[] part in parts)
                {
                    length += part.Length;
                }
            }

            IByteBuffer buffer = ByteBufferFactory.Instance.Make(6 + length);
            buffer.WriteUShort(SegmentMagic);
            buffer.WriteInt(length);
            // GetType gives the exact runtime class, and IndexOf matches only that class, not a
            // base class, against the entries of types_.
            buffer.WriteShort((short)Array.IndexOf(types_, message.GetType()));
            buffer.WriteShort((short)fields.Length);
            foreach (object field in fields)
            {
                WriteField(buffer, field);
            }
            if (parts != null)
            {
                // Parts are appended raw, with no prefix of their own; only the segment length
                // tells a reader where they end.
                foreach (byte[] part in parts)
                {
                    buffer.Write(part);
                }
            }
            return buffer.ByteArray;
        }

        /// <summary>
        /// Each size is the kind byte plus the payload: 2 for a bool or a byte, 5 for an int, 9 for
        /// a long, and 1 plus the CommsString or length-prefixed array size for those. A table
        /// costs 5 for its kind and row count, plus 4 per row for the cell count and the cells,
        /// sized recursively. Anything else, null included, is written as a lone NullField byte,
        /// hence the 1.
        /// </summary>
        private static int FieldLength(object value)
        {
            if (value is string) return 1 + MfpCodec.StringLength((string)value);
            if (value is bool || value is byte) return 2;
            if (value is int) return 5;
            if (value is long) return 9;
            if (value is byte[]) return 1 + MfpCodec.BytesLength((byte[])value);
            if (value is WmqiTableImpl)
            {
                int length = 5;
                foreach (object[] row in (WmqiTableImpl)value)
                {
                    length += 4;
                    foreach (object cell in row)
                    {
                        length += FieldLength(cell);
                    }
                }
                return length;
            }
            return 1;
        }

        /// <summary>
        /// The type tests run in the same order as in FieldLength, so each value gets the same kind
        /// in both. A value of any other type, such as a short or a double, falls through to
        /// NullField and reads back as null.
        /// </summary>
        private static void WriteField(IByteBuffer buffer, object value)
        {
            if (value is string)
            {
                buffer.Write(StringField);
                MfpCodec.WriteString(buffer, (string)value);
            }
            else if (value is bool)
            {
                buffer.Write(BooleanField);
                buffer.Write((byte)((bool)value ? 1 : 0));
            }
            else if (value is byte)
            {
                buffer.Write(ByteField);
                buffer.Write((byte)value);
            }
            else if (value is int)
            {
                buffer.Write(IntField);
                buffer.WriteInt((int)value);
            }
            else if (value is long)
            {
                buffer.Write(LongField);
                buffer.WriteLong((long)value);
            }
            else if (value is byte[])
            {
                buffer.Write(BytesField);
                MfpCodec.WriteBytes(buffer, (byte[])value);
            }
            else if (value is WmqiTableImpl)
            {
                buffer.Write(TableField);
                // Writes the row count, then each row's own cell count, so rows may have different
                // lengths.
                buffer.WriteInt(((WmqiTableImpl)value).Count);
                foreach (object[] row in (WmqiTableImpl)value)
                {
                    buffer.WriteInt(row.Length);
                    foreach (object cell in row)
                    {
                        WriteField(buffer, cell);
                    }
                }
            }
            else
            {
                buffer.Write(NullField);
            }
        }

        /// <summary>
        /// Reverses WriteField for one field and advances the buffer past it. A boolean is true for
        /// any nonzero byte, and a cell of kind 7 reads a whole nested table.
        /// </summary>
        private static object ReadField(IByteBuffer buffer)
        {
            byte kind = buffer.Read();
            switch (kind)
            {
                case NullField:
                    return null;
                case StringField:
                    return MfpCodec.ReadString(buffer);
                case BooleanField:
                    return buffer.Read() != 0;
                case ByteField:
                    return buffer.Read();
                case IntField:
                    return buffer.ReadInt();
                case LongField:
                    return buffer.ReadLong();
                case BytesField:
                    return MfpCodec.ReadBytes(buffer);
                case TableField:
                    WmqiTableImpl table = new WmqiTableImpl();
                    // Counts down from the i32 row count; a count of zero or less gives an empty
                    // table.
                    for (int rows = buffer.ReadInt(); rows > 0; rows--)
                    {
                        object[] row = new object[buffer.ReadInt()];
                        for (int i = 0; i < row.Length; i++)
                        {
                            row[i] = ReadField(buffer);
                        }
                        table.AddRow(row);
                    }
                    return table;
                default:
                    // Decoding cannot go on past an unknown kind, because the size of this field,
                    // and so where the next field begins, is unknown.
                    throw new MessageDecodeFailedException("Unknown field kind " + kind);
            }
        }

        /// <summary>
        /// Each of these methods returns a new, empty instance and sets no fields; the caller fills
        /// it in.
        /// </summary>
        public IWmqiNotUnderstoodMessage CreateNotUnderstoodMessage()
        {
            return new WmqiNotUnderstoodMessageImpl();
        }

        public IWmqiPingReply CreatePingReply()
        {
            return new WmqiPingReplyImpl();
        }

        public IWmqiPingRequest CreatePingRequest()
        {
            return new WmqiPingRequestImpl();
        }

        public IWmqiStartDeliveryRequest CreateStartDeliveryRequest()
        {
            return new WmqiStartDeliveryRequestImpl();
        }

        public IWmqiFeatureExchangeMessage CreateFeatureExchangeMessage()
        {
            return new WmqiFeatureExchangeMessageImpl();
        }

        public IWmqiDisconnectRequest CreateDisconnectRequest()
        {
            return new WmqiDisconnectRequestImpl();
        }

        public IWmqiSubscribeRequest CreateSubscribeRequest()
        {
            return new WmqiSubscribeRequestImpl();
        }

        public IWmqiFreeWindowAdvertisementMessage CreateFreeWindowAdvertisementMessage()
        {
            return new WmqiFreeWindowAdvertisementMessageImpl();
        }

        public IWmqiMulticastControlRequest CreateMulticastControlRequest()
        {
            return new WmqiMulticastControlRequestImpl();
        }
    }
}
