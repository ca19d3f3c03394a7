/*
 * Carries a client attach request. Encode passes its six strings to MfpCodec.EncodeStrings behind
 * the ClientAttachRequest code, and Decode reads them back in the same order from a buffer already
 * positioned past that code.
 */
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Encoded as [i16 ClientAttachRequest] then six strings in the order of the properties.
    /// </summary>
    internal class TrmClientAttachRequestImpl : ITrmClientAttachRequest
    {
        private string busName_;
        private string userId_;
        private string password_;
        private string credentialType_;
        private string meName_;
        private string subnetName_;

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

        public string MeName
        {
            get { return meName_; }
            set { meName_ = value; }
        }

        public string SubnetName
        {
            get { return subnetName_; }
            set { subnetName_ = value; }
        }

        public byte[] Encode(ICommsConnection connection)
        {
            // The order of this array is the wire order and must stay the same as the order in
            // Decode; because every field is a string, swapping two entries would swap their
            // values at the receiver without any error. With all six fields null, the message is 2
            // + 6 × 3 = 20 bytes.
            string[] fields = new string[] { busName_, userId_, password_, credentialType_, meName_, subnetName_ };
            return MfpCodec.EncodeStrings((short)TrmFirstContactMessageType.ClientAttachRequest, fields);
        }

        /// <summary>
        /// Reads exactly six strings and leaves any later bytes unread; a field sent as null comes
        /// back as null.
        /// </summary>
        internal static TrmClientAttachRequestImpl Decode(IByteBuffer buffer)
        {
            TrmClientAttachRequestImpl request = new TrmClientAttachRequestImpl();
            request.busName_ = MfpCodec.ReadString(buffer);
            request.userId_ = MfpCodec.ReadString(buffer);
            request.password_ = MfpCodec.ReadString(buffer);
            request.credentialType_ = MfpCodec.ReadString(buffer);
            request.meName_ = MfpCodec.ReadString(buffer);
            request.subnetName_ = MfpCodec.ReadString(buffer);
            return request;
        }
    }
}
