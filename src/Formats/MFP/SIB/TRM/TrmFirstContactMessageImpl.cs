/*
 * Keeps a private copy of a received first contact message and reads its leading i16 type right
 * away, decoding the rest only when asked. Each Make method goes through Body to check that the
 * stored type is its own kind, then has the matching Impl class decode from a fresh buffer
 * positioned after the type.
 */
using System;

using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Holds the bytes of a first contact message; the leading i16 is its TrmFirstContactMessageType.
    /// </summary>
    internal class TrmFirstContactMessageImpl : ITrmFirstContactMessage
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(TrmFirstContactMessageImpl), "XmsSibMfp", "IBM.XMS.CWSIFMessages");

        private byte[] data_;
        private TrmFirstContactMessageType messageType_;

        /// <summary>
        /// The copy means later changes to the caller's array do not affect this message. The type
        /// value is cast without a range check, so an unknown code is kept as it is and only fails
        /// when a Make method is called.
        /// </summary>
        internal TrmFirstContactMessageImpl(byte[] array, int offset, int length)
        {
            data_ = new byte[length];
            Array.Copy(array, offset, data_, 0, length);
            messageType_ = (TrmFirstContactMessageType)ByteBufferFactory.Instance.Make(data_).ReadShort();
        }

        public TrmFirstContactMessageType MessageType
        {
            get { return messageType_; }
        }

        public ITrmClientBootstrapRequest MakeInboundTrmClientBootstrapRequest()
        {
            return TrmClientBootstrapRequestImpl.Decode(Body(TrmFirstContactMessageType.ClientBootstrapRequest));
        }

        public ITrmClientBootstrapReply MakeInboundTrmClientBootstrapReply()
        {
            return TrmClientBootstrapReplyImpl.Decode(Body(TrmFirstContactMessageType.ClientBootstrapReply));
        }

        public ITrmClientAttachRequest MakeInboundTrmClientAttachRequest()
        {
            return TrmClientAttachRequestImpl.Decode(Body(TrmFirstContactMessageType.ClientAttachRequest));
        }

        public ITrmClientAttachReply MakeInboundTrmClientAttachReply()
        {
            return TrmClientAttachReplyImpl.Decode(Body(TrmFirstContactMessageType.ClientAttachReply));
        }

        /// <summary>
        /// Makes a new buffer on every call, so the Make methods can be called more than once, and
        /// each decode starts at byte 2, just after the type.
        /// </summary>
        private IByteBuffer Body(TrmFirstContactMessageType expected)
        {
            // Asking for the wrong kind is reported as a decode failure instead of reading the
            // bytes as a different layout.
            if (messageType_ != expected)
            {
                if (tc.DebugEnabled) Tr.Debug(tc, "Body(): message is a " + messageType_ + ", not a " + expected);
                throw new MessageDecodeFailedException("TRM message is a " + messageType_ + ", not a " + expected);
            }
            IByteBuffer buffer = ByteBufferFactory.Instance.Make(data_);
            buffer.Position = 2;
            return buffer;
        }

        public override string ToString()
        {
            return "TrmFirstContactMessage: " + messageType_ + ", " + data_.Length + " bytes";
        }
    }
}
