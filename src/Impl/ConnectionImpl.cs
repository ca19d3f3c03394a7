/*
 * Wraps one SICore connection and tracks its sessions in a list guarded by that list's lock. Start
 * and Stop set the started flag and pass the call to each tracked session, and Close closes every
 * session before closing the core connection. Sessions leave the list through RemoveSession.
 */
using System;
using System.Collections;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A connection: an SICore connection and the sessions made on it.
    /// </summary>
    internal class ConnectionImpl : IConnection
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ConnectionImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private ISICoreConnection coreConnection_;
        private ArrayList sessions_ = new ArrayList();
        /// <summary>
        /// Set true by Start and false by Stop, always under the sessions_ lock, together with the
        /// calls to the sessions.
        /// </summary>
        private bool started_;

        internal ConnectionImpl(ISICoreConnection coreConnection)
        {
            coreConnection_ = coreConnection;
        }

        internal ISICoreConnection CoreConnection
        {
            get { return coreConnection_; }
        }

        internal bool Started
        {
            get { return started_; }
        }

        public ISession CreateSession(bool transacted, AcknowledgeMode acknowledgeMode)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateSession", transacted, acknowledgeMode);

            // Only non-transacted sessions can be made; asking for a transacted one throws before
            // any session is created.
            if (transacted)
            {
                throw ExceptionHelper.Create(typeof(NotSupportedException), "TRANSACTED_SESSION_NOT_SUPPORTED", null, tc.NLSHelper, this);
            }

            SessionImpl session = new SessionImpl(this);
            // Added under the lock so a concurrent Start, Stop or Close sees either the whole list
            // or the list without this session.
            lock (sessions_)
            {
                sessions_.Add(session);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateSession", session);
            return session;
        }

        public void Start()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Start");

            lock (sessions_)
            {
                started_ = true;
                foreach (SessionImpl session in sessions_)
                {
                    session.Start();
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Start");
        }

        public void Stop()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Stop");

            lock (sessions_)
            {
                started_ = false;
                foreach (SessionImpl session in sessions_)
                {
                    session.Stop();
                }
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Stop");
        }

        public void Close()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Close");

            object[] sessions;
            lock (sessions_)
            {
                // Closing works on a copy so the list can change, for example through
                // RemoveSession, while each session closes, without disturbing the loop and
                // without holding the lock during the closes.
                sessions = sessions_.ToArray();
            }
            foreach (SessionImpl session in sessions)
            {
                session.Close();
            }

            try
            {
                // Reached only after every session's Close has returned.
                coreConnection_.Close();
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "Close", "XMS_IMPL_2", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Close");
        }

        internal void RemoveSession(SessionImpl session)
        {
            lock (sessions_)
            {
                sessions_.Remove(session);
            }
        }
    }
}
