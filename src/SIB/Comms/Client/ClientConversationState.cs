/*
 * Holds the client's state for one conversation, stored as the conversation's Attachment: the core
 * connection, the comms connection, the proxy queue group, a listener group, a CommsString pool
 * and the subscription settings. ClientSideConnection.Connect casts the Attachment to this type
 * and sets the multicast and unicast flags and the interface from the core connection properties.
 * SendUserIdentity borrows two CommsStrings from here and hands them back after sending. Request
 * numbers come from a locked counter.
 */
using IBM.XMS.Formats.MFP;
using IBM.XMS.Comms;
using IBM.XMS.Core;
using IBM.XMS.Util;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;

namespace IBM.XMS.SIB.Comms.Client
{
    internal sealed class ClientConversationState : IConversationState
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ClientConversationState), "XmsSibComms", "IBM.XMS.CWSICMessages");

        private IProxyQueueConversationGroup proxyQConvGroup_ = null;
        private CatConnectionListenerGroup catConnectionGroup_ = null;
        private IBM.XMS.Core.ISICoreConnection siCoreConnection_ = null;
        private IBM.XMS.Core.ICommsConnection cc_ = null;
        private readonly CommsStringPool csPool_;

        /// <summary>
        /// Stays -1 until a caller assigns an ID.
        /// </summary>
        private int connectionObjectID_ = -1;
        private ushort reqNum_ = 0;
        private bool multicastEnabled_ = false;
        /// <summary>
        /// Defaults are unicast on, multicast off and interface "none". Connect changes the flags
        /// only for the three SubscriptionProtocol values it handles, and changes the interface
        /// only when one is given.
        /// </summary>
        private bool unicastEnabled_ = true;
        private string multicastInterface_ = "none";

        public ClientConversationState()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "ctor()");
            }

            this.catConnectionGroup_ = new CatConnectionListenerGroup();
            this.csPool_ = new CommsStringPool();

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "ctor()");
            }
        }

        /// <summary>
        /// Returns the next request number.
        /// 0 is used for the restart message number
        /// The maximum value is 65535 (maximum of a 16bit short)
        /// </summary>
        public ushort NextRequestNumber()
        {
            // The lock makes the increment and wrap one step, so concurrent callers get distinct
            // numbers. The ushort cast wraps 65535 + 1 to 0, which is replaced by 1, so the
            // sequence runs 1, 2, ..., 65535, 1 and 0 is never handed out.
            lock (this)
            {
                reqNum_ = (ushort)(reqNum_ + 1);

                // check for rollover of ushort
                if (reqNum_ == 0)
                {
                    reqNum_ = 1;
                }
                return reqNum_;
            }
        }

        #region Access methods for per-connection objects

        public int ConnectionObjectID
        {
            get { return connectionObjectID_; }
            set { connectionObjectID_ = value; }

        }

        public IBM.XMS.Core.ISICoreConnection ISICoreConnection
        {
            get { return siCoreConnection_; }
            set { siCoreConnection_ = value; }
        }

        /// <summary>
        /// Each string taken here should come back through ReleaseCommsString, which clears its
        /// value before pooling it.
        /// </summary>
        public CommsString GetCommsString()
        {
            return csPool_.GetCommsString();
        }

        public void ReleaseCommsString(CommsString cs)
        {
            csPool_.ReturnCommsString(cs);
        }

        public CatConnectionListenerGroup CatConnectionListeners
        {
            get { return catConnectionGroup_; }
        }


        public IProxyQueueConversationGroup ProxyQueueConversationGroup
        {
            get { return proxyQConvGroup_; }
            set { proxyQConvGroup_ = value; }
        }


        public ICommsConnection CommsConnection
        {
            get { return cc_; }
            set { cc_ = value; }
        }

        public bool MulticastEnabled
        {
            get { return multicastEnabled_; }
            set { multicastEnabled_ = value; }
        }

        public bool UnicastEnabled
        {
            get { return unicastEnabled_; }
            set { unicastEnabled_ = value; }
        }

        /// <summary>
        /// The multicast network interface to use
        /// </summary>
        public string MulticastInterface
        {
            get { return multicastInterface_; }
            set { multicastInterface_ = value; }
        }

        #endregion
    }
}
