/*
 * Keeps every header field, the user properties and the body in plain fields, and converts them to
 * and from bytes. Encode writes the header and the body into two separately sized byte arrays. On
 * a WMQI client connection, it folds both into one segment through WmqiMessageFactory.Segment,
 * together with the tid, the pubend id and a fresh unique id. Decode reads the header and body
 * back from one contiguous range, so the two parts must be joined in order before decoding.
 * Reliability is the stored delivery setting, and JmsDeliveryMode and Persistent are derived from
 * it.
 */
using System;
using System.Collections;
using System.Text;

using IBM.XMS.Core;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// The JMS message. Encoded, big-endian, as two parts:
    /// header: [i16 version][u8 flags (1 = handle present)][i64 system message value][8B source uuid] (handle only if present)
    ///         [i32 priority][u8 reliability][i32 redelivered count][i64 timestamp][i64 time to live]
    ///         [message id][correlation id][JMS type][destination][discriminator][reply to][reply discriminator]
    ///         [i32 property count] then per property [name][u8 type][value];
    /// body:   [u8 body type][i32 length, -1 for none][text as UTF-8, or bytes].
    /// Strings and destination addresses are written as MfpCodec describes.
    /// Sent over a WMQI connection it is a WMQI normal message, as WmqiMessageFactory describes.
    /// </summary>
    internal class JsMessageImpl : IJsJmsMessage, IWmqiNormalMessage
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(JsMessageImpl), "XmsSibMfp", "IBM.XMS.CWSIFMessages");

        /// <summary>
        /// Written first by EncodeHeader; Decode rejects any other value before reading further.
        /// </summary>
        private const short Version = 1;
        private const byte HandlePresent = 1;

        /// <summary>
        /// Type tags written before each property value; WritePropertyValue and ReadPropertyValue
        /// must use the same numbers, or stored messages decode to the wrong types.
        /// </summary>
        private const byte StringProperty = 1;
        private const byte BooleanProperty = 2;
        private const byte ByteProperty = 3;
        private const byte ShortProperty = 4;
        private const byte IntProperty = 5;
        private const byte LongProperty = 6;
        private const byte FloatProperty = 7;
        private const byte DoubleProperty = 8;
        private const byte BytesProperty = 9;

        /// <summary>
        /// Start of the millisecond clock that Timestamp uses, needed by RemainingTimeToLive.
        /// </summary>
        private static readonly DateTime epoch_ = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private JsMessageHandle messageHandle_;
        /// <summary>
        /// A new message has priority 4 and ReliablePersistent, so JmsDeliveryMode reads Persistent
        /// until it is changed.
        /// </summary>
        private int priority_ = 4;
        private Reliability reliability_ = Reliability.ReliablePersistent;
        private int redeliveredCount_;
        private long timestamp_;
        private long timeToLive_;
        private string messageId_;
        private string correlationId_;
        private string jmsType_;
        private IJsDestinationAddress destination_;
        private string discriminator_;
        private IJsDestinationAddress replyTo_;
        private string replyDiscriminator_;
        private Hashtable properties_ = new Hashtable();
        private JsBodyType bodyType_;
        private string text_;
        private byte[] bytes_;
        /// <summary>
        /// The WMQI values stay at -1, 0 and null until WmqiFields is assigned; Decode does not
        /// read them.
        /// </summary>
        private int tid_ = -1;
        private long pubendId_;
        private byte[] apiMessageId_;

        internal JsMessageImpl(JsBodyType bodyType)
        {
            bodyType_ = bodyType;
        }

        public IList Encode(ICommsConnection connection)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Encode");

            // Header first, then body; this is the order in which Decode reads them.
            ArrayList parts = new ArrayList(2);
            try
            {
                parts.Add(EncodeHeader());
                parts.Add(EncodeBody());
                if (connection is IBM.XMS.WMQI.IClientConnection)
                {
                    // A new id is taken on every call, so encoding the same message twice gives
                    // two different ids; the list is then replaced by one segment holding both
                    // parts.
                    byte[] mid = ((IBM.XMS.WMQI.IClientConnection)connection).CoreConnection.CreateUniqueId();
                    parts = new ArrayList { WmqiMessageFactory.Segment(this, new object[] { tid_, pubendId_, mid }, parts) };
                }
            }
            catch (Exception e)
            {
                FFDCFilter.ProcessException(e, "IBM.XMS.Formats.MFP.JsMessageImpl.Encode", "XMS_MFP_1", this);
                throw new MessageEncodeFailedException(e.Message, e);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Encode");
            return parts;
        }

        private byte[] EncodeHeader()
        {
            // The buffer is sized exactly before writing, so each term here must match a write
            // below. Ignoring strings and addresses and with no handle, the fixed fields take
            // 2+1+4+1+4+8+8 bytes, and the property count adds 4, giving 32; a handle adds 16.
            int length = 2 + 1 + (messageHandle_ == null ? 0 : 8 + 8) + 4 + 1 + 4 + 8 + 8
                + MfpCodec.StringLength(messageId_) + MfpCodec.StringLength(correlationId_) + MfpCodec.StringLength(jmsType_)
                + MfpCodec.AddressLength(destination_) + MfpCodec.StringLength(discriminator_)
                + MfpCodec.AddressLength(replyTo_) + MfpCodec.StringLength(replyDiscriminator_) + 4;
            foreach (DictionaryEntry property in properties_)
            {
                // Each property costs its name, one type tag byte and its value; for example, an
                // int value adds StringLength(name)+1+4. This loop also rejects unsupported values
                // before any byte is written.
                length += MfpCodec.StringLength((string)property.Key) + 1 + PropertyValueLength(property.Value);
            }

            IByteBuffer buffer = ByteBufferFactory.Instance.Make(length);
            buffer.WriteShort(Version);
            // The flag byte tells Decode whether the 16 handle bytes follow.
            if (messageHandle_ == null)
            {
                buffer.Write((byte)0);
            }
            else
            {
                buffer.Write(HandlePresent);
                buffer.WriteLong(messageHandle_.SystemMessageValue);
                // Decode reads back exactly 8 bytes for the uuid.
                buffer.Write(messageHandle_.SystemMessageSourceUuid.ToByteArray());
            }
            buffer.WriteInt(priority_);
            buffer.Write((byte)reliability_);
            buffer.WriteInt(redeliveredCount_);
            buffer.WriteLong(timestamp_);
            buffer.WriteLong(timeToLive_);
            MfpCodec.WriteString(buffer, messageId_);
            MfpCodec.WriteString(buffer, correlationId_);
            MfpCodec.WriteString(buffer, jmsType_);
            MfpCodec.WriteAddress(buffer, destination_);
            MfpCodec.WriteString(buffer, discriminator_);
            MfpCodec.WriteAddress(buffer, replyTo_);
            MfpCodec.WriteString(buffer, replyDiscriminator_);
            // The count goes before the entries, so Decode knows how many name, tag and value
            // groups to read.
            buffer.WriteInt(properties_.Count);
            foreach (DictionaryEntry property in properties_)
            {
                MfpCodec.WriteString(buffer, (string)property.Key);
                WritePropertyValue(buffer, property.Value);
            }
            return buffer.ByteArray;
        }

        private byte[] EncodeBody()
        {
            byte[] body = null;
            // Only a Text body with non-null text is encoded, as UTF-8. A Bytes body uses bytes_
            // as it is, possibly null. Every other case writes a null body.
            if (bodyType_ == JsBodyType.Text && text_ != null)
            {
                body = Encoding.UTF8.GetBytes(text_);
            }
            else if (bodyType_ == JsBodyType.Bytes)
            {
                body = bytes_;
            }

            IByteBuffer buffer = ByteBufferFactory.Instance.Make(1 + MfpCodec.BytesLength(body));
            // The body type byte is always written, so a Text message with null text decodes as
            // Text with null text.
            buffer.Write((byte)bodyType_);
            MfpCodec.WriteBytes(buffer, body);
            return buffer.ByteArray;
        }

        private static int PropertyValueLength(object value)
        {
            // Sizes per type must match WritePropertyValue: bool and byte take 1, short takes 2,
            // int and float take 4, and long and double take 8.
            if (value is string) return MfpCodec.StringLength((string)value);
            if (value is bool || value is byte) return 1;
            if (value is short) return 2;
            if (value is int || value is float) return 4;
            if (value is long || value is double) return 8;
            if (value is byte[]) return MfpCodec.BytesLength((byte[])value);
            // Any other type, for example a decimal, throws here, and Encode wraps the exception.
            throw new ArgumentException("Unsupported property type " + value.GetType());
        }

        /// <summary>
        /// The closing else casts to byte[] without a check; it only ever sees byte[], because
        /// EncodeHeader has already run PropertyValueLength over the same values.
        /// </summary>
        private static void WritePropertyValue(IByteBuffer buffer, object value)
        {
            if (value is string)
            {
                buffer.Write(StringProperty);
                MfpCodec.WriteString(buffer, (string)value);
            }
            else if (value is bool)
            {
                buffer.Write(BooleanProperty);
                buffer.Write((byte)((bool)value ? 1 : 0));
            }
            else if (value is byte)
            {
                buffer.Write(ByteProperty);
                buffer.Write((byte)value);
            }
            else if (value is short)
            {
                buffer.Write(ShortProperty);
                buffer.WriteShort((short)value);
            }
            else if (value is int)
            {
                buffer.Write(IntProperty);
                buffer.WriteInt((int)value);
            }
            else if (value is long)
            {
                buffer.Write(LongProperty);
                buffer.WriteLong((long)value);
            }
            else if (value is float)
            {
                buffer.Write(FloatProperty);
                // A float is written as its 32-bit IEEE pattern, for example 1.0f as 0x3F800000.
                // GetBytes and ToInt32 use the same machine byte order, so the pattern is
                // unchanged, and ReadPropertyValue reverses it the same way.
                buffer.WriteInt(BitConverter.ToInt32(BitConverter.GetBytes((float)value), 0));
            }
            else if (value is double)
            {
                buffer.Write(DoubleProperty);
                // A double likewise goes out as its 64-bit pattern.
                buffer.WriteLong(BitConverter.DoubleToInt64Bits((double)value));
            }
            else
            {
                buffer.Write(BytesProperty);
                MfpCodec.WriteBytes(buffer, (byte[])value);
            }
        }

        private static object ReadPropertyValue(IByteBuffer buffer)
        {
            // The tag picks the boxed type returned, so a value read back has the same type it was
            // written with.
            byte type = buffer.Read();
            switch (type)
            {
                case StringProperty:
                    return MfpCodec.ReadString(buffer);
                case BooleanProperty:
                    return buffer.Read() != 0;
                case ByteProperty:
                    return buffer.Read();
                case ShortProperty:
                    return buffer.ReadShort();
                case IntProperty:
                    return buffer.ReadInt();
                case LongProperty:
                    return buffer.ReadLong();
                case FloatProperty:
                    return BitConverter.ToSingle(BitConverter.GetBytes(buffer.ReadInt()), 0);
                case DoubleProperty:
                    return BitConverter.Int64BitsToDouble(buffer.ReadLong());
                case BytesProperty:
                    return MfpCodec.ReadBytes(buffer);
                default:
                    // An unknown tag stops decoding, and Decode rethrows this exception unchanged.
                    throw new MessageDecodeFailedException("Unknown property type " + type);
            }
        }

        /// <summary>
        /// Reads the header layout and then the body from the given range of the array, assigning
        /// fields directly rather than through the property setters.
        /// </summary>
        internal static JsMessageImpl Decode(byte[] array, int offset, int length)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Decode", offset, length);

            // Starts as None; the body type byte read below replaces it.
            JsMessageImpl message = new JsMessageImpl(JsBodyType.None);
            try
            {
                IByteBuffer buffer = ByteBufferFactory.Instance.Make(array, offset, length);
                short version = buffer.ReadShort();
                if (version != Version)
                {
                    throw new MessageDecodeFailedException("Unknown message format version " + version);
                }
                // Any flag byte other than HandlePresent means no handle bytes follow.
                if (buffer.Read() == HandlePresent)
                {
                    long systemMessageValue = buffer.ReadLong();
                    byte[] uuid = new byte[8];
                    buffer.Read(uuid, 0, uuid.Length);
                    message.messageHandle_ = new JsMessageHandle(systemMessageValue, new SIBUuid8(uuid));
                }
                message.priority_ = buffer.ReadInt();
                message.reliability_ = (Reliability)buffer.Read();
                message.redeliveredCount_ = buffer.ReadInt();
                message.timestamp_ = buffer.ReadLong();
                message.timeToLive_ = buffer.ReadLong();
                message.messageId_ = MfpCodec.ReadString(buffer);
                message.correlationId_ = MfpCodec.ReadString(buffer);
                message.jmsType_ = MfpCodec.ReadString(buffer);
                message.destination_ = MfpCodec.ReadAddress(buffer);
                message.discriminator_ = MfpCodec.ReadString(buffer);
                message.replyTo_ = MfpCodec.ReadAddress(buffer);
                message.replyDiscriminator_ = MfpCodec.ReadString(buffer);
                int count = buffer.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string name = MfpCodec.ReadString(buffer);
                    // A name repeated in the data keeps its last value.
                    message.properties_[name] = ReadPropertyValue(buffer);
                }

                message.bodyType_ = (JsBodyType)buffer.Read();
                byte[] body = MfpCodec.ReadBytes(buffer);
                // Text with a null body leaves text_ null; a None body, or any other type byte,
                // keeps neither text nor bytes.
                if (message.bodyType_ == JsBodyType.Text && body != null)
                {
                    message.text_ = Encoding.UTF8.GetString(body);
                }
                else if (message.bodyType_ == JsBodyType.Bytes)
                {
                    message.bytes_ = body;
                }
            }
            catch (MessageDecodeFailedException e)
            {
                // Decode's own failures are logged and rethrown as they are; any other exception
                // is wrapped below.
                FFDCFilter.ProcessException(e, "IBM.XMS.Formats.MFP.JsMessageImpl.Decode", "XMS_MFP_2");
                throw;
            }
            catch (Exception e)
            {
                FFDCFilter.ProcessException(e, "IBM.XMS.Formats.MFP.JsMessageImpl.Decode", "XMS_MFP_3");
                throw new MessageDecodeFailedException(e.Message, e);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Decode", message);
            return message;
        }

        public SIMessageHandle MessageHandle
        {
            get { return messageHandle_; }
            // The cast means only a JsMessageHandle or null can be set; null makes Encode write
            // the no-handle flag.
            set { messageHandle_ = (JsMessageHandle)value; }
        }

        public IJsMessage Received
        {
            get
            {
                // MemberwiseClone shares every field, so the properties table is cloned to let the
                // copy's properties change without touching this message; the byte arrays and
                // addresses stay shared.
                JsMessageImpl copy = (JsMessageImpl)MemberwiseClone();
                copy.properties_ = (Hashtable)properties_.Clone();
                return copy;
            }
        }

        public int Priority
        {
            get { return priority_; }
            set { priority_ = value; }
        }

        public bool Persistent
        {
            get { return JmsDeliveryMode == PersistenceType.Persistent; }
        }

        public int Tid
        {
            get { return tid_; }
        }

        public long PubendId
        {
            get { return pubendId_; }
        }

        public byte[] ApiMessageIdAsBytes
        {
            get { return apiMessageId_; }
        }

        internal object[] WmqiFields
        {
            set
            {
                // Expects exactly an int, a long and a byte[], in that order, the same order in
                // which Encode passes them to Segment; other boxed types fail the casts.
                tid_ = (int)value[0];
                pubendId_ = (long)value[1];
                apiMessageId_ = (byte[])value[2];
            }
        }

        public Reliability Reliability
        {
            get { return reliability_; }
            set { reliability_ = value; }
        }

        public PersistenceType JmsDeliveryMode
        {
            get
            {
                // Only the two persistent reliabilities count as persistent; every other value
                // reads NonPersistent.
                return reliability_ == Reliability.ReliablePersistent || reliability_ == Reliability.AssuredPersistent
                    ? PersistenceType.Persistent : PersistenceType.NonPersistent;
            }
            set
            {
                // Setting the mode replaces the reliability: after setting Persistent, a previous
                // AssuredPersistent becomes ReliablePersistent.
                reliability_ = value == PersistenceType.Persistent ? Reliability.ReliablePersistent : Reliability.ExpressNonPersistent;
            }
        }

        public int RedeliveredCount
        {
            get { return redeliveredCount_; }
            set { redeliveredCount_ = value; }
        }

        public long Timestamp
        {
            get { return timestamp_; }
            set { timestamp_ = value; }
        }

        public long TimeToLive
        {
            get { return timeToLive_; }
            set { timeToLive_ = value; }
        }

        public long RemainingTimeToLive
        {
            get
            {
                // A time to live of 0 or less means the message never expires, which is reported
                // as -1.
                if (timeToLive_ <= 0)
                {
                    return -1;
                }
                // Ticks are 100 ns, so dividing by TicksPerMillisecond gives milliseconds since
                // 1970 in UTC, the same scale as Timestamp.
                long now = (DateTime.UtcNow - epoch_).Ticks / TimeSpan.TicksPerMillisecond;
                // Clamped at 0 once expired: a timestamp of 1000 with a time to live of 500 gives
                // 300 when now is 1200, and 0 when now is 1600.
                return Math.Max(0, timestamp_ + timeToLive_ - now);
            }
        }

        public string MessageId
        {
            get { return messageId_; }
            set { messageId_ = value; }
        }

        public string CorrelationId
        {
            get { return correlationId_; }
            set { correlationId_ = value; }
        }

        public string JmsType
        {
            get { return jmsType_; }
            set { jmsType_ = value; }
        }

        public IJsDestinationAddress Destination
        {
            get { return destination_; }
            set { destination_ = value; }
        }

        public string Discriminator
        {
            get { return discriminator_; }
            set { discriminator_ = value; }
        }

        public IJsDestinationAddress ReplyTo
        {
            get { return replyTo_; }
            set { replyTo_ = value; }
        }

        public string ReplyDiscriminator
        {
            get { return replyDiscriminator_; }
            set { replyDiscriminator_ = value; }
        }

        public object GetUserProperty(string name)
        {
            // An unknown name gives null, which is the Hashtable indexer's result for a missing
            // key.
            return properties_[name];
        }

        public void SetUserProperty(string name, object value)
        {
            // Null removes the property, so the table never holds a null value set through this
            // method.
            if (value == null)
            {
                properties_.Remove(name);
            }
            else
            {
                properties_[name] = value;
            }
        }

        public ICollection UserPropertyNames
        {
            // The Keys collection reflects later changes to the table, and changing properties
            // while enumerating it throws.
            get { return properties_.Keys; }
        }

        public void ClearUserProperties()
        {
            properties_.Clear();
        }

        public JsBodyType BodyType
        {
            get { return bodyType_; }
            set { bodyType_ = value; }
        }

        /// <summary>
        /// Setting Text or Bytes does not change BodyType; EncodeBody writes only the one that
        /// BodyType names.
        /// </summary>
        public string Text
        {
            get { return text_; }
            set { text_ = value; }
        }

        public byte[] Bytes
        {
            get { return bytes_; }
            set { bytes_ = value; }
        }

        public override string ToString()
        {
            // Properties and body content are left out of the text.
            return "JsMessage: handle=" + messageHandle_ + ", id=" + messageId_ + ", priority=" + priority_
                + ", reliability=" + reliability_ + ", body=" + bodyType_;
        }
    }
}
