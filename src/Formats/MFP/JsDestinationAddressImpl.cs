/*
 * Holds a destination's name, local-only flag, messaging engine uuid and bus name, all fixed at
 * construction. It also has two multicast flags that start false and can be changed only from
 * within the assembly.
 */
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP
{
    internal class JsDestinationAddressImpl : IJsDestinationAddress
    {
        private string destinationName_;
        private bool localOnly_;
        private SIBUuid8 me_;
        private string busName_;
        private bool multicastEnabled_;
        private bool reliableMulticast_;

        internal JsDestinationAddressImpl(string destinationName, bool localOnly, SIBUuid8 me, string busName)
        {
            destinationName_ = destinationName;
            localOnly_ = localOnly;
            me_ = me;
            busName_ = busName;
        }

        public string DestinationName
        {
            get { return destinationName_; }
        }

        public bool LocalOnly
        {
            get { return localOnly_; }
        }

        public SIBUuid8 ME
        {
            get { return me_; }
        }

        public string BusName
        {
            get { return busName_; }
        }

        /// <summary>
        /// The constructor does not set this flag, so it stays false unless assembly code assigns
        /// it.
        /// </summary>
        public bool MulticastEnabled
        {
            get { return multicastEnabled_; }
            internal set { multicastEnabled_ = value; }
        }

        public bool ReliableMulticast
        {
            get { return reliableMulticast_; }
            internal set { reliableMulticast_ = value; }
        }

        public override string ToString()
        {
            // The multicast flags are left out of the text, and a null bus name or uuid appears as
            // an empty value.
            return "JsDestinationAddress: name=" + destinationName_ + ", bus=" + busName_ + ", me=" + me_ + ", localOnly=" + localOnly_;
        }
    }
}
