/*
 * Keeps the body in the wrapped JMS message's Bytes and a private read cursor; ReadBytes moves the
 * cursor forward, while WriteBytes replaces Bytes with a longer copy.
 */
using System;

using IBM.XMS;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A message whose body is a stream of bytes: writes append to the body, reads go on from the last read.
    /// </summary>
    internal class BytesMessageImpl : MessageImpl, IBytesMessage
    {
        /// <summary>
        /// Index of the next byte ReadBytes returns; WriteBytes does not move it.
        /// </summary>
        private int readPosition_;

        internal BytesMessageImpl(IJsJmsMessage jsMessage)
            : base(jsMessage)
        {
        }

        public long BodyLength
        {
            get { return (jsMessage_.Bytes != null) ? jsMessage_.Bytes.Length : 0; }
        }

        public int ReadBytes(byte[] array)
        {
            int remaining = (int)BodyLength - readPosition_;
            if (remaining <= 0)
            {
                // -1, not 0, marks the end of the body. For example, with a 10-byte body, the
                // cursor at 6 and an 8-byte array, 4 bytes are copied and the cursor moves to 10;
                // the next call returns -1.
                return -1;
            }
            int count = Math.Min(array.Length, remaining);
            Array.Copy(jsMessage_.Bytes, readPosition_, array, 0, count);
            readPosition_ += count;
            return count;
        }

        public void WriteBytes(byte[] value)
        {
            // A null body counts as empty, so the first write only copies value.
            byte[] body = new byte[BodyLength + value.Length];
            if (jsMessage_.Bytes != null)
            {
                Array.Copy(jsMessage_.Bytes, body, jsMessage_.Bytes.Length);
            }
            Array.Copy(value, 0, body, BodyLength, value.Length);
            jsMessage_.Bytes = body;
        }
    }
}
