 using System;
 using System.Text;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Class for sending strings across the connection
    /// Strings are encoded in a data buffer in the form of
    /// <short (length)><byte[] (string)>
    /// </summary>
    public class CommsString
    {
        private String str_;
        private byte[] bytes_;
        // Number of bytes. Note that this will not neccesarily
        // correspond to the string's character count
        private int length_;
        // If the string is 'null', we send length = 1 to
        // indicate 'null' we shouldn't rely on equating str_ = null;
        // instead 'null equals byte[] { 0 }
        private bool isNull_;
        private static readonly TraceComponent tc = Tr.Register(typeof(CommsString), "XmsUtil", "IBM.XMS.CWSICMessages");
        private static NLSHelper nls = tc.NLSHelper;

        /// <summary>
        /// Constructor initializes to a 'null' string
        /// </summary>
        public CommsString()
        {
            SetString(null);
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="s">The string</param>
        public CommsString(String s)
        {
            SetString(s);
        }

        /// <summary>
        /// Constructor - decodes a CommsString from a byte buffer
        /// </summary>
        /// <param name="buf">The byte buffer</param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="ArgumentNullException"></exception>
        public CommsString(IByteBuffer buf)
        {
            Decode(buf);
        }

        /// <summary>
        /// Sets the string and validates it is within length bounds when encoded
        /// </summary>
        public void SetString(String s)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "SetString");

            if (s != null)
            {
                byte[] b;
                try
                {
                    // With throwOnInvalidBytes set, unpaired surrogates raise an ArgumentException
                    // instead of being silently replaced.
                    UTF8Encoding utf8Strict = new UTF8Encoding(false, true);

                    // Encode to Utf8 in its entirety
                    b = utf8Strict.GetBytes(s);
                }
                catch (ArgumentException e)
                {
                    Tr.Error(tc, "UNSUPPORTED_STRING_ENCODING_SICO8005", new object[] {"UTF8", e});

                    // Rethrowing keeps the original stack trace after the error is logged.
                    throw;
                }

                // The length of the encoded string cannot go over a short (pollable connection limitation)
                Validate(b.Length);

                // Fields are assigned only after encoding and validation succeed, so a failed call
                // leaves the previous value untouched.
                str_ = s;
                bytes_ = b;
                length_ = bytes_.Length;
                isNull_ = false;
            }
            else
            {
                // Null is sent as the single byte 0 with length 1. A non-null string whose UTF-8
                // form is that same single zero byte encodes identically, and it decodes back as
                // null.
                bytes_ = new byte[] {0};
                str_ = null;
                length_ = 1;
                isNull_ = true;
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "SetString");
        }

        /// <summary>
        /// Sets the bytes array and unwraps into the a char array
        /// Resets isNull and length as well.
        /// A single zero byte is the "null representation".
        /// </summary>
        public void SetBytes(byte[] bytes)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "SetBytes");

            if (bytes == null)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "SetBytes(): bytes == null.");
                throw new ArgumentNullException("bytes");
            }

            String newStr;
            int byteLen = bytes.Length;

            // NULL representation
            if (byteLen == 1 && bytes[0] == 0)
            {
                isNull_ = true;
                length_ = 1;
                // The caller's array is kept by reference, so later changes to it show through
                // Bytes.
                bytes_ = bytes;

                // Reset any existing string
                str_ = null;
            }
            else
            {
                // Decode as FIPS/strict UTF8. If the appended data is illegal
                // UTF8, an ArgumentException is thrown.
                try
                {
                    // Can't use String ctor, as it doesn't throw ArgumentException
                    // on bad UTF8.
                    Decoder decoder = (new UTF8Encoding(false, true)).GetDecoder();
                    // A new strict decoder is made per call, so no state carries over from earlier
                    // input.
                    int charCount = decoder.GetCharCount(bytes, 0, byteLen);
                    char[] charOut = new char[charCount];
                    decoder.GetChars(bytes, 0, byteLen, charOut, 0);
                    newStr = new String(charOut);
                }
                catch (ArgumentException e)
                {
                    Tr.Error(tc, "UNSUPPORTED_STRING_ENCODING_SICO8005", new object[] {"UTF8", e});

                    throw;
                }

                // This runs after decoding, so bad UTF-8 is reported before an oversize length. On
                // either failure the existing state is unchanged.
                Validate(byteLen);

                str_ = newStr;
                length_ = byteLen;
                bytes_ = bytes;
                isNull_ = false;
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "SetBytes");
        }

        /// <summary>
        /// Encodes a string to the supplied buffer
        /// </summary>
        /// <param name="buf">The buffer to place encoded comms string in</param>
        public void Encode(IByteBuffer buf)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Encode");

            if (buf == null)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "Encode(): buf == null.");
                throw new ArgumentNullException("buf");
            }

            // Ensure that we have enough room in the buffer for the entire encoded string (length + 2)
            if (buf.NumberRemaining < length_ + 2)
            {
                if (tc.DebugEnabled && buf != null) Tr.Debug(tc, "Encode(): buf.NumberRemaining = " + buf.NumberRemaining + ". Must be at least " + (length_ + 2));
                throw new ArgumentOutOfRangeException("buf");
            }

            // This cast cannot truncate because Validate caps length_ at Int16.MaxValue (32767).
            buf.WriteShort((short) length_);
            buf.Write(bytes_);

            if (tc.EntryEnabled) Tr.Exit(tc, "Encode");
        }

        /// <summary>
        /// Decodes a comms string from a byte buffer
        /// </summary>
        /// <param name="buf">The buffer containing a comms string (short (length) + byte[length] (string))</param>
        public void Decode(IByteBuffer buf)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Decode");

            if (buf == null)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "Decode(): buf == null.");
                throw new ArgumentNullException("buf");
            }

            if (buf.NumberRemaining < 2)
            {
                if (tc.DebugEnabled && buf != null) Tr.Debug(tc, "Encode(): buf.NumberRemaining = " + buf.NumberRemaining + ". Must be at least " + length_ + 2);

                throw new ArgumentOutOfRangeException("buf");
            }

            // ReadShort is signed, so a prefix above 32767 reads back negative and is rejected
            // here. A zero length is allowed and decodes to an empty, non-null string.
            int byteLen = buf.ReadShort();
            if (byteLen < 0)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "Decode(): byteLen (" + byteLen + ") <= 0. Invalid length!");

                throw new ArgumentOutOfRangeException("buf");
            }

            byte[] newBytes = new byte[byteLen];
            buf.Read(newBytes, 0, byteLen);

            SetBytes(newBytes);

            if (tc.EntryEnabled) Tr.Exit(tc, "Decode");
        }

        /// <summary>
        /// Validates a comms string length
        /// </summary>
        private static void Validate(int length)
        {
            // The limit counts encoded bytes, not characters. For example, 20000 two-byte
            // characters give 40000 bytes and are rejected.
            if (length > Int16.MaxValue)
            {
                Tr.Error(tc, "STRING_TOO_LONG_SICO8006", length, Int16.MaxValue);

                throw new ArgumentOutOfRangeException(nls.FormatResString("STRING_TOO_LONG_SICO8006", length, Int16.MaxValue));
            }
        }

        /// <summary>
        /// Get String
        /// </summary>
        public String String
        {
            get {return str_;}
            set {SetString(value);}
        }
        /// <summary>
        /// Gets the true length of the string, including the two byte length prefix
        /// </summary>
        public int EncodingLength
        {
            // For example, "héllo" is 6 UTF-8 bytes, giving 8; null gives 1 + 2 = 3.
            get {return length_ + 2;}
        }
        /// <summary>
        /// Gets the short length of the string, excluding the two byte length prefix
        /// </summary>
        public short Length
        {
            get {	return (short)length_; }
        }
        /// <summary>
        /// Gets the byte array string
        /// </summary>
        public byte[] Bytes
        {
            /** Returns the underlying byte array representation */
            get {return bytes_;}
            set {SetBytes(value);}
        }

        // Returns true if the string was constructed from an islanded byte string of value { 0 }
        // indicating a 'null' representation
        public bool IsNull
        {
            get {return isNull_;}
        }
    }
}
