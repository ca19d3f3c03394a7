/*
 * Browses a queue through a core browser session. Each GetEnumerator call resets the session,
 * reads every message until Next returns null, wraps each one with MessageImpl.Create and returns
 * an enumerator over that list. The enumeration therefore does not see messages that arrive after
 * the call. Close unregisters the browser from the session and then closes the core session.
 */
using System;
using System.Collections;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A queue browser: an SICore browser session. Each enumeration browses the queue from its start.
    /// </summary>
    internal class QueueBrowserImpl : IQueueBrowser
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(QueueBrowserImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private SessionImpl session_;
        private IBrowserSession browserSession_;

        internal QueueBrowserImpl(SessionImpl session, IBrowserSession browserSession)
        {
            session_ = session;
            browserSession_ = browserSession;
        }

        public IEnumerator GetEnumerator()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "GetEnumerator");

            ArrayList messages = new ArrayList();
            try
            {
                // Resetting first makes every enumeration start from the head of the queue, even
                // after an earlier enumeration has read to the end.
                browserSession_.Reset();
                ISIBusMessage message;
                while ((message = browserSession_.Next()) != null)
                {
                    // A message that is not an IJsJmsMessage fails the cast, and the failure is
                    // mapped with XMS_IMPL_16. The loop condition guarantees that Create never
                    // receives null here.
                    messages.Add(MessageImpl.Create((IJsJmsMessage)message));
                }
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "GetEnumerator", "XMS_IMPL_16", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "GetEnumerator", messages.Count);
            // The whole list is built before anything is returned, so memory grows with the number
            // of messages on the queue.
            return messages.GetEnumerator();
        }

        public void Close()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Close");

            // Unregistering comes first, so a failing core close still leaves the browser removed
            // from the session.
            session_.RemoveBrowser(this);
            try
            {
                browserSession_.Close();
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "Close", "XMS_IMPL_17", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Close");
        }
    }
}
