/*
 * Carries a client attach reply. Encode writes the type code, the return code and the failure
 * reasons into a buffer sized exactly for them, and Decode reads the last two back from a buffer
 * already positioned past the type.
 */
using System.Collections;

using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Encoded as [i16 ClientAttachReply][i32 return code][i16 n][n failure reason strings].
    /// </summary>
    internal class TrmClientAttachReplyImpl : ITrmClientAttachReply
    {
        private int returnCode_;
        /// <summary>
        /// Empty by default, so a reply with no reasons set encodes a count of 0.
        /// </summary>
        private IList failureReason_ = new ArrayList();

        public int ReturnCode
        {
            get { return returnCode_; }
            set { returnCode_ = value; }
        }

        public IList FailureReason
        {
            get { return failureReason_; }
            set { failureReason_ = value; }
        }

        public byte[] Encode(ICommsConnection connection)
        {
            // With no failure reasons the reply is 2 + 4 + 2 = 8 bytes.
            IByteBuffer buffer = ByteBufferFactory.Instance.Make(2 + 4 + MfpCodec.StringListLength(failureReason_));
            buffer.WriteShort((short)TrmFirstContactMessageType.ClientAttachReply);
            buffer.WriteInt(returnCode_);
            MfpCodec.WriteStringList(buffer, failureReason_);
            return buffer.ByteArray;
        }

        internal static TrmClientAttachReplyImpl Decode(IByteBuffer buffer)
        {
            TrmClientAttachReplyImpl reply = new TrmClientAttachReplyImpl();
            reply.returnCode_ = buffer.ReadInt();
            reply.failureReason_ = MfpCodec.ReadStringList(buffer);
            return reply;
        }
    }
}
