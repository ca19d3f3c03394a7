using System;

using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;
using IBM.XMS.SIB.Comms;

namespace IBM.XMS.SIB.Comms.Client
{
    /// <summary>
    /// Proxy base class. Performs the will-be-needed-by-all-proxies functionality,
    /// and sub-classes do the rest. A particular Proxy uses a JFAPConversation that
    /// is passed in with the constructor. Any common functions between these Proxies
    /// are pushed to the inheritance hierarchy for reuse. In this way, a JFAP
    /// conversation maps onto a Proxy class.
    /// </summary>
    abstract class Proxy : JFAPClientCommunicator
    {
        private static readonly TraceComponent tc =
            Tr.Register(typeof(Proxy), "XmsSibComms", "IBM.XMS.CWSICMessages");

        private bool proxyIdSet_;
        /// <summary>
        /// Volatile so a close made on one thread is seen by IsClosed on others.
        /// </summary>
        private volatile bool closed_;

        private ConnectionProxy connectionProxy_;

        private short proxyId_ = -1;

        public Proxy(IConversation conn, ConnectionProxy connProxy)
        {
            Conversation = conn;
            connectionProxy_ = connProxy;
        }

        public bool IsClosed
        {
            get
            {
                // With no connection proxy, only this proxy's own close counts; otherwise closing
                // the connection also makes this proxy closed.
                if (connectionProxy_ == null)
                    return closed_;
                return closed_ || connectionProxy_.IsClosed;
            }
        }


        protected bool Closed
        {
            set
            {
                closed_ = true;
            }
        }

        public short ProxyId
        {
            get
            {
                // Reading before SetProxyId throws, so the initial -1 is never handed out.
                if (!proxyIdSet_)
                    throw new InvalidOperationException("Internal Error. Proxy Id not set for object.");

                return proxyId_;
            }
        }

        protected ConnectionProxy ConnectionProxy
        {
            get
            {
                // The constructor accepts a null connection proxy, but subclasses needing it fail
                // here.
                if (connectionProxy_ == null)
                    throw new InvalidOperationException("Internal Error. ConnectionProxy not set.");

                return connectionProxy_;
            }
        }

        protected void SetProxyId(short s)
        {
            proxyId_ = s;
            proxyIdSet_ = true;
        }
    }
}
