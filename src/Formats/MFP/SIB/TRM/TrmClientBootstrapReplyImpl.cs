/*
 * Carries a client bootstrap reply and converts it to and from bytes. Encode first adds up the
 * size of every part to make one exact buffer, then writes the parts in the same order Decode
 * reads them. Decode starts from a buffer already positioned past the type code.
 */
using System.Collections;

using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Encoded as [i16 ClientBootstrapReply][i32 return code][i16 n][n failure reason strings]
    /// [messaging engine name][bus name][subnet name][i32 end point data length, -1 for none][end point data].
    /// </summary>
    internal class TrmClientBootstrapReplyImpl : ITrmClientBootstrapReply
    {
        private int returnCode_;
        /// <summary>
        /// Starts as an empty list, so Encode writes a count of 0 when no reason has been set.
        /// </summary>
        private IList failureReason_ = new ArrayList();
        private string messageEngineName_;
        private string busName_;
        private string subnetName_;
        /// <summary>
        /// Null is encoded with a length of -1 and reads back as null, which keeps it distinct from
        /// an empty array.
        /// </summary>
        private byte[] endPointData_;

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

        public string MessageEngineName
        {
            get { return messageEngineName_; }
            set { messageEngineName_ = value; }
        }

        public string BusName
        {
            get { return busName_; }
            set { busName_ = value; }
        }

        public string SubnetName
        {
            get { return subnetName_; }
            set { subnetName_ = value; }
        }

        public byte[] EndPointData
        {
            get { return endPointData_; }
            set { endPointData_ = value; }
        }

        public byte[] Encode(ICommsConnection connection)
        {
            // Each term matches one write below, in the same order. For a NOK reply with
            // FailureReason {"K"}, null names and no end point: 2 + 4 + (2 + 3) + 3 + 3 + 3 + 4 =
            // 24 bytes.
            int length = 2 + 4 + MfpCodec.StringListLength(failureReason_) + MfpCodec.StringLength(messageEngineName_)
                + MfpCodec.StringLength(busName_) + MfpCodec.StringLength(subnetName_) + MfpCodec.BytesLength(endPointData_);

            IByteBuffer buffer = ByteBufferFactory.Instance.Make(length);
            buffer.WriteShort((short)TrmFirstContactMessageType.ClientBootstrapReply);
            buffer.WriteInt(returnCode_);
            MfpCodec.WriteStringList(buffer, failureReason_);
            MfpCodec.WriteString(buffer, messageEngineName_);
            MfpCodec.WriteString(buffer, busName_);
            MfpCodec.WriteString(buffer, subnetName_);
            MfpCodec.WriteBytes(buffer, endPointData_);
            return buffer.ByteArray;
        }

        /// <summary>
        /// Reads the fields in Encode's order; a list count of 0 gives an empty list, and an end
        /// point length of -1 gives null.
        /// </summary>
        internal static TrmClientBootstrapReplyImpl Decode(IByteBuffer buffer)
        {
            TrmClientBootstrapReplyImpl reply = new TrmClientBootstrapReplyImpl();
            reply.returnCode_ = buffer.ReadInt();
            reply.failureReason_ = MfpCodec.ReadStringList(buffer);
            reply.messageEngineName_ = MfpCodec.ReadString(buffer);
            reply.busName_ = MfpCodec.ReadString(buffer);
            reply.subnetName_ = MfpCodec.ReadString(buffer);
            reply.endPointData_ = MfpCodec.ReadBytes(buffer);
            return reply;
        }
    }
}
