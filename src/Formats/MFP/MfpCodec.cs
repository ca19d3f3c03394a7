/*
 * Static helpers that size, write and read the pieces the TRM and WMQI formats are built from:
 * CommsStrings, length-prefixed byte arrays, counted string lists and destination addresses, all
 * on an IByteBuffer. Each Length method must agree byte for byte with its Write method, because
 * callers add those lengths up to allocate one exact buffer before anything is written. Each Read
 * method consumes bytes in the order its Write method produced them and leaves the buffer
 * positioned after the item.
 */
using System.Collections;

using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// Reads and writes the pieces the message formats are made of. Strings are CommsStrings
    /// ([i16 length][UTF-8], null as length 1 and a zero byte); a destination address is laid out
    /// as on the comms flows: [i16 uuid length][uuid][destination name][bus name].
    /// </summary>
    internal static class MfpCodec
    {
        internal static int StringLength(string value)
        {
            return new CommsString(value).EncodingLength;
        }

        internal static void WriteString(IByteBuffer buffer, string value)
        {
            new CommsString(value).Encode(buffer);
        }

        internal static string ReadString(IByteBuffer buffer)
        {
            return new CommsString(buffer).String;
        }

        /// <summary>
        /// Builds a complete message of a type code followed by strings in two passes: the first
        /// adds 2 for the type and each string's encoded size, so the buffer is exactly big enough,
        /// and the second writes them. For example, fields {"ab", null} size to 2 + 4 + 3 = 9
        /// bytes.
        /// </summary>
        internal static byte[] EncodeStrings(short type, string[] fields)
        {
            int length = 2;
            foreach (string field in fields)
            {
                length += StringLength(field);
            }

            IByteBuffer buffer = ByteBufferFactory.Instance.Make(length);
            buffer.WriteShort(type);
            foreach (string field in fields)
            {
                WriteString(buffer, field);
            }
            return buffer.ByteArray;
        }

        /// <summary>
        /// Four bytes of length prefix plus the content, so null and an empty array both cost 4
        /// bytes; the -1 that WriteBytes puts for null keeps the two apart.
        /// </summary>
        internal static int BytesLength(byte[] value)
        {
            return 4 + (value == null ? 0 : value.Length);
        }

        internal static void WriteBytes(IByteBuffer buffer, byte[] value)
        {
            if (value == null)
            {
                buffer.WriteInt(-1);
            }
            else
            {
                buffer.WriteInt(value.Length);
                buffer.Write(value);
            }
        }

        /// <summary>
        /// A negative length gives back null, undoing the -1 written for a null array, while a
        /// length of 0 gives an empty array.
        /// </summary>
        internal static byte[] ReadBytes(IByteBuffer buffer)
        {
            int length = buffer.ReadInt();
            if (length < 0)
            {
                return null;
            }
            byte[] value = new byte[length];
            buffer.Read(value, 0, length);
            return value;
        }

        /// <summary>
        /// Items are sized and written through ToString, so the list may hold any objects but reads
        /// back as strings; a null item becomes a null CommsString.
        /// </summary>
        internal static int StringListLength(IList values)
        {
            int length = 2;
            foreach (object value in values)
            {
                length += StringLength(value == null ? null : value.ToString());
            }
            return length;
        }

        internal static void WriteStringList(IByteBuffer buffer, IList values)
        {
            buffer.WriteShort((short)values.Count);
            foreach (object value in values)
            {
                WriteString(buffer, value == null ? null : value.ToString());
            }
        }

        internal static IList ReadStringList(IByteBuffer buffer)
        {
            short count = buffer.ReadShort();
            ArrayList values = new ArrayList(count);
            for (int i = 0; i < count; i++)
            {
                values.Add(ReadString(buffer));
            }
            return values;
        }

        /// <summary>
        /// A null address is sized the way WriteAddress encodes it, as an i16 uuid length of 0 and
        /// two null CommsStrings: 2 + 3 + 3 = 8 bytes.
        /// </summary>
        internal static int AddressLength(IJsDestinationAddress address)
        {
            if (address == null)
            {
                return 2 + StringLength(null) + StringLength(null);
            }
            return 2 + (address.ME == null ? 0 : address.ME.ToByteArray().Length)
                + StringLength(address.DestinationName) + StringLength(address.BusName);
        }

        internal static void WriteAddress(IByteBuffer buffer, IJsDestinationAddress address)
        {
            if (address == null)
            {
                buffer.WriteShort((short)0);
                WriteString(buffer, null);
                WriteString(buffer, null);
                return;
            }
            if (address.ME == null)
            {
                buffer.WriteShort((short)0);
            }
            else
            {
                byte[] uuid = address.ME.ToByteArray();
                buffer.WriteShort((short)uuid.Length);
                buffer.Write(uuid);
            }
            WriteString(buffer, address.DestinationName);
            WriteString(buffer, address.BusName);
        }

        /// <summary>
        /// A uuid length of 0 means there is no ME, and in that case no uuid bytes follow.
        /// </summary>
        internal static IJsDestinationAddress ReadAddress(IByteBuffer buffer)
        {
            SIBUuid8 me = null;
            short uuidLength = buffer.ReadShort();
            if (uuidLength != 0)
            {
                byte[] uuid = new byte[uuidLength];
                buffer.Read(uuid, 0, uuidLength);
                me = new SIBUuid8(uuid);
            }
            string destinationName = ReadString(buffer);
            string busName = ReadString(buffer);
            // A null address is written as no ME and two null names, so it reads back as null here
            // rather than as an empty address; any address whose ME and names are all null also
            // comes back as null.
            if (me == null && destinationName == null && busName == null)
            {
                return null;
            }
            return new JsDestinationAddressImpl(destinationName, false, me, busName);
        }
    }
}
