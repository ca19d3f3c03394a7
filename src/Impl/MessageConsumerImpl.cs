/*
 * Wraps one SICore consumer session. Start and Stop, called through the owning session, start and
 * stop it and record the state under lock_. The MessageListener setter uses that state to stop the
 * consumer while it swaps the asynchronous callback and to restart it afterwards. Synchronous
 * receives convert each message with MessageImpl.Create, and ConsumeMessages hands each locked
 * message to the current listener.
 */
using System;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A message consumer: an SICore consumer session, started while the connection is, and read synchronously
    /// or, with a message listener, through an asynchronous consumer callback.
    /// </summary>
    internal class MessageConsumerImpl : IMessageConsumer
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(MessageConsumerImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private SessionImpl session_;
        private IConsumerSession consumerSession_;
        private MessageListener messageListener_;
        /// <summary>
        /// Records whether the core consumer is running; it is read and written only under lock_,
        /// so the setter and Start or Stop never interleave.
        /// </summary>
        private bool started_;
        private object lock_ = new object();

        internal MessageConsumerImpl(SessionImpl session, IConsumerSession consumerSession)
        {
            session_ = session;
            consumerSession_ = consumerSession;
        }

        public MessageListener MessageListener
        {
            get { return messageListener_; }
            set
            {
                if (tc.EntryEnabled) Tr.Entry(tc, "MessageListener", value);

                lock (lock_)
                {
                    try
                    {
                        // Read once so the restart below matches the stop, since started_ itself
                        // is not changed here.
                        bool started = started_;
                        if (started)
                        {
                            // The callback registration is changed only while the consumer is
                            // stopped, so a running consumer is paused first and restarted
                            // afterwards.
                            consumerSession_.Stop();
                        }
                        if (value != null)
                        {
                            consumerSession_.RegisterAsynchConsumerCallback(new AsynchConsumeMessagesCallback(ConsumeMessages), 0, 0, 1, null);
                        }
                        else
                        {
                            consumerSession_.DeregisterAsynchConsumerCallback();
                        }
                        // Set only after the registration change succeeded, so a failure leaves
                        // the previous listener in place.
                        messageListener_ = value;
                        if (started)
                        {
                            consumerSession_.Start(false);
                        }
                    }
                    catch (Exception e)
                    {
                        throw ExceptionMapper.Map(e, "MessageListener", "XMS_IMPL_7", this);
                    }
                }

                if (tc.EntryEnabled) Tr.Exit(tc, "MessageListener");
            }
        }

        public IMessage Receive()
        {
            // A receive with no timeout is passed to ReceiveWithWait as a zero timeout.
            return Receive(0);
        }

        public IMessage Receive(long timeout)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Receive", timeout);

            IMessage message = null;
            try
            {
                message = MessageImpl.Create((IJsJmsMessage)consumerSession_.ReceiveWithWait(null, (int)timeout));
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "Receive", "XMS_IMPL_8", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Receive", message);
            return message;
        }

        public IMessage ReceiveNoWait()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ReceiveNoWait");

            IMessage message = null;
            try
            {
                message = MessageImpl.Create((IJsJmsMessage)consumerSession_.ReceiveNoWait(null));
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "ReceiveNoWait", "XMS_IMPL_9", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "ReceiveNoWait", message);
            return message;
        }

        public void Close()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Close");

            // The consumer leaves the session's list before the core close, so it is removed even
            // if that close throws.
            session_.RemoveConsumer(this);
            try
            {
                consumerSession_.Close();
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "Close", "XMS_IMPL_10", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Close");
        }

        public void Dispose()
        {
            Close();
        }

        internal void Start()
        {
            lock (lock_)
            {
                try
                {
                    consumerSession_.Start(false);
                    // started_ changes only after the core call succeeds, so a failed Start or
                    // Stop leaves the recorded state as it was.
                    started_ = true;
                }
                catch (Exception e)
                {
                    throw ExceptionMapper.Map(e, "Start", "XMS_IMPL_11", this);
                }
            }
        }

        internal void Stop()
        {
            lock (lock_)
            {
                try
                {
                    consumerSession_.Stop();
                    started_ = false;
                }
                catch (Exception e)
                {
                    throw ExceptionMapper.Map(e, "Stop", "XMS_IMPL_12", this);
                }
            }
        }

        private void ConsumeMessages(ILockedMessageEnumeration lockedMessages)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "ConsumeMessages", lockedMessages);

            ISIBusMessage message;
            while ((message = lockedMessages.NextLocked()) != null)
            {
                // Copied for each message so that a listener swap between the null check and the
                // call cannot lead to calling null.
                MessageListener listener = messageListener_;
                try
                {
                    if (listener != null)
                    {
                        listener(MessageImpl.Create((IJsJmsMessage)message));
                    }
                }
                catch (Exception e)
                {
                    // A listener failure is logged and swallowed so the remaining locked messages
                    // are still delivered.
                    FFDCFilter.ProcessException(e, "IBM.XMS.Impl.MessageConsumerImpl.ConsumeMessages", "XMS_IMPL_13", this);
                }
                // Every message is deleted after its turn, whether the listener succeeded, threw
                // or was absent.
                lockedMessages.DeleteCurrent(null);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "ConsumeMessages");
        }
    }
}
