/*
 * Carries the fields of a client bootstrap request and converts them to and from bytes. Encode
 * lists the eleven fields and lets MfpCodec.EncodeStrings write the type code followed by each
 * field as a CommsString. Decode reads the fields back in the same order from a buffer already
 * positioned past the type, as TrmFirstContactMessageImpl.Body supplies it. Any field may be null
 * and is sent as a null CommsString.
 */
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Encoded as [i16 ClientBootstrapRequest] then eleven strings in the order of the properties.
    /// </summary>
    internal class TrmClientBootstrapRequestImpl : ITrmClientBootstrapRequest
    {
        /// <summary>
        /// Nothing is checked or changed when these fields are set or read; Encode sends whatever
        /// is stored.
        /// </summary>
        private string busName_;
        private string userId_;
        private string password_;
        private string credentialType_;
        private string targetGroupName_;
        private string targetGroupType_;
        private string targetSignificance_;
        private string connectionProximity_;
        private string connectionMode_;
        private string targetTransportChain_;
        private string bootstrapTransportChain_;

        public string BusName
        {
            get { return busName_; }
            set { busName_ = value; }
        }

        public string UserId
        {
            get { return userId_; }
            set { userId_ = value; }
        }

        public string Password
        {
            get { return password_; }
            set { password_ = value; }
        }

        public string CredentialType
        {
            get { return credentialType_; }
            set { credentialType_ = value; }
        }

        public string TargetGroupName
        {
            get { return targetGroupName_; }
            set { targetGroupName_ = value; }
        }

        public string TargetGroupType
        {
            get { return targetGroupType_; }
            set { targetGroupType_ = value; }
        }

        public string TargetSignificance
        {
            get { return targetSignificance_; }
            set { targetSignificance_ = value; }
        }

        public string ConnectionProximity
        {
            get { return connectionProximity_; }
            set { connectionProximity_ = value; }
        }

        public string ConnectionMode
        {
            get { return connectionMode_; }
            set { connectionMode_ = value; }
        }

        public string TargetTransportChain
        {
            get { return targetTransportChain_; }
            set { targetTransportChain_ = value; }
        }

        public string BootstrapTransportChain
        {
            get { return bootstrapTransportChain_; }
            set { bootstrapTransportChain_ = value; }
        }

        public byte[] Encode(ICommsConnection connection)
        {
            // The order of this array is the wire order and must match Decode field by field;
            // because every field is a string, swapping two entries would swap their values at the
            // receiver without any error. With only BusName set to "B", the message is 2 + 3 + 10
            // × 3 = 35 bytes.
            string[] fields = new string[] { busName_, userId_, password_, credentialType_, targetGroupName_, targetGroupType_,
                targetSignificance_, connectionProximity_, connectionMode_, targetTransportChain_, bootstrapTransportChain_ };
            return MfpCodec.EncodeStrings((short)TrmFirstContactMessageType.ClientBootstrapRequest, fields);
        }

        /// <summary>
        /// Expects the buffer positioned just after the i16 type. Reads exactly eleven strings and
        /// leaves any bytes after them unread.
        /// </summary>
        internal static TrmClientBootstrapRequestImpl Decode(IByteBuffer buffer)
        {
            TrmClientBootstrapRequestImpl request = new TrmClientBootstrapRequestImpl();
            request.busName_ = MfpCodec.ReadString(buffer);
            request.userId_ = MfpCodec.ReadString(buffer);
            request.password_ = MfpCodec.ReadString(buffer);
            request.credentialType_ = MfpCodec.ReadString(buffer);
            request.targetGroupName_ = MfpCodec.ReadString(buffer);
            request.targetGroupType_ = MfpCodec.ReadString(buffer);
            request.targetSignificance_ = MfpCodec.ReadString(buffer);
            request.connectionProximity_ = MfpCodec.ReadString(buffer);
            request.connectionMode_ = MfpCodec.ReadString(buffer);
            request.targetTransportChain_ = MfpCodec.ReadString(buffer);
            request.bootstrapTransportChain_ = MfpCodec.ReadString(buffer);
            return request;
        }
    }
}
