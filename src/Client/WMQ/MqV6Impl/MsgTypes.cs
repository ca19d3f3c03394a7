/*
 * Defines a set of bit flags for the kinds of value a message body can hold, and an interface for
 * reading and writing those values in a message. The adapter reports the kinds it can read and the
 * kinds it can write as combinations of these flags. It also exposes the provider message it
 * wraps.
 */
using System;

namespace IBM.XMS.Client.WMQ.MqV6Impl
{
    /// <summary>
    /// Each member has its own bit, so kinds combine with bitwise OR; for example Int | String is
    /// 16 | 512 = 528.
    /// </summary>
    [Flags]
    public enum MsgElements : uint
    {
        Bool = 1 << 0,

        Char = 1 << 1,

        Byte = 1 << 2,

        Short = 1 << 3,

        Int = 1 << 4,

        Long = 1 << 5,

        Float = 1 << 6,

        Double = 1 << 7,

        ByteArray = 1 << 8,

        String = 1 << 9,

        Object = 1 << 10,

        SignedByte = 1 << 11,

        UnsignedShort = 1 << 12,

        PrimitiveObject = 1 << 13
    }

    public interface IMessageAdapter
    {
        string MessageType { get; }

        /// <summary>
        /// The result is a flag combination, so test one kind with a bitwise AND, such as
        /// (CanReadMessageElements &amp; MsgElements.Int) != 0.
        /// </summary>
        MsgElements CanReadMessageElements { get; }

        MsgElements CanWriteMessageElements { get; }

        void ClearBody();

        bool ReadBoolean();

        byte ReadByte();

        short ReadShort();

        char ReadChar();

        int ReadInt();

        long ReadLong();

        float ReadFloat();

        double ReadDouble();

        string ReadString();

        int ReadBytes(byte[] value);

        object ReadObject();

        sbyte ReadSignedByte();

        ushort ReadUnsignedShort();

        void WriteBoolean(bool value);

        void WriteByte(byte value);

        void WriteShort(short value);

        void WriteChar(char value);

        void WriteInt(int value);

        void WriteLong(long value);

        void WriteFloat(float value);

        void WriteDouble(double value);

        void WriteString(string value);

        void WriteBytes(byte[] value);

        void WriteBytes(byte[] value, int offset, int length);

        void WriteObject(object value);

        void WriteSignedByte(sbyte value);

        void WriteUnsignedShort(ushort value);

        void Reset();

        Provider.ProviderMessage Message { get; }
    }

    internal interface IMessageElementRecord
    {
        /// <summary>
        /// Implementations take an adapter and report the outcome of the comparison as a bool.
        /// </summary>
        bool RetrieveAndCompare(IMessageAdapter msg);
    }
}
