/*
 * Sends messages through a core producer session and closes that session. Closing also unregisters
 * the producer from its owning session. Errors from the core layer are rethrown through
 * ExceptionMapper with a message key per operation.
 */
using System;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A message producer: an SICore producer session.
    /// </summary>
    internal class MessageProducerImpl : IMessageProducer
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(MessageProducerImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private SessionImpl session_;
        private IProducerSession producerSession_;

        internal MessageProducerImpl(SessionImpl session, IProducerSession producerSession)
        {
            session_ = session;
            producerSession_ = producerSession;
        }

        public void Send(IMessage message)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Send", message);

            try
            {
                // The message must be a MessageImpl. Any other IMessage fails the cast inside the
                // try block, so the failure is mapped with XMS_IMPL_14 like a send error.
                producerSession_.Send(((MessageImpl)message).JsMessage, null);
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "Send", "XMS_IMPL_14", this);
            }

            // The exit trace is written only on success, because a thrown exception skips it.
            if (tc.EntryEnabled) Tr.Exit(tc, "Send");
        }

        public void Close()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Close");

            // The producer is unregistered before the core close. If that close throws, the
            // session no longer tracks this producer, so SessionImpl.Close will not try to close
            // it again.
            session_.RemoveProducer(this);
            try
            {
                producerSession_.Close();
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "Close", "XMS_IMPL_15", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Close");
        }

        public void Dispose()
        {
            Close();
        }
    }
}
