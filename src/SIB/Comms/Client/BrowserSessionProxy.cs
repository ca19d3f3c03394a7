namespace IBM.XMS.SIB.Comms.Client
{
    using IBM.XMS;
    using IBM.XMS.Core;
    using IBM.XMS.Formats.MFP;
    using IBM.XMS.SIB.Comms.Client.ProxyQueue;
    using IBM.XMS.SIB.JFAP;
    using IBM.XMS.Util;
    using System.Threading;
    
    /// <summary>
    /// Proxy browser session.
    /// </summary>
    class BrowserSessionProxy : DestinationSessionProxy, IBrowserSession
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(BrowserSessionProxy), "XmsSibComms", "IBM.XMS.CWSICMessages");

        /// <summary>
        /// Proxy queue that represents the queue the browser is browsing.
        /// </summary>
        private IBrowserProxyQueue proxyQueue_;

        /// <summary>
        /// Allow the reader-writer lock from the connection to be used by this
        /// class when closing down.
        /// </summary>
        private ReaderWriterLock closeLock_;

        /// <summary>
        /// Lock object to prevent the proxy queue for this browser being used
        /// in a Close/ Next/ Reset sequence.
        /// Although this should happen normally because XMS doesn't allow two simultaneous Next threads on a single browser,
        /// it is possible when restrt logic is fitted.
        /// </summary>
        private readonly object lock_ = new object();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="destinationAddress">Description of the remote
        /// queue - including queue name, bus name, routing information.</param>
        public BrowserSessionProxy(IConversation conv, ConnectionProxy connProxy, IByteBuffer data, IBrowserProxyQueue proxy,
                                   ISIDestinationAddress destinationAddress) : base(conv, connProxy)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "BrowserSessionProxy()");
            }

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "ctor(): conv = " + conv);
                Tr.Debug(tc, "ctor(): connProxy = " + connProxy);
                Tr.Debug(tc, "ctor(): proxy = " + proxy);
                Tr.Debug(tc, "ctor(): destinationAddress = " + destinationAddress);
            }

            /* Retain a reference to the remote queue description. */
            SetDestinationAddress(destinationAddress);

            InflateData(data);

            // The lock belongs to the connection, not this session. Next and Reset hold it as
            // readers and Close as writer, so a close waits for browse calls in progress under the
            // same lock.
            closeLock_ = connProxy.CloseLock;
            proxyQueue_ = proxy;

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "ctor()");
            }
        }

        /// <summary>
        /// Called to reset the browser, so that subsequent Next() calls
        /// will start from the beginning again.
        /// </summary>
        public void Reset()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Reset()");
            }

            CheckAlreadyClosed();

            // lock_ serialises Next, Reset and Close on this browser. The connection's close lock
            // is always taken inside it, in that order.
            lock (lock_)
            {
                try
                {
                    // This waits with no time limit while a writer holds the lock. An interrupt
                    // during the wait lands in the catch below.
                    closeLock_.AcquireReaderLock(Timeout.Infinite);
                    try
                    {
                        proxyQueue_.Reset();
                    }
                    finally
                    {
                        // This is released in finally so a failing proxy queue call cannot leave
                        // the reader lock held and block Close's writer lock indefinitely.
                        closeLock_.ReleaseReaderLock();
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Reset(): Thread interrupted exception : " + e);
                    }
                }
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Reset()");
            }
        }

        /// <summary>
        /// Called to close the browser session.
        /// </summary>
        public override void Close()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Close()");
            }

            // No exception necessary if already closed.
            lock (lock_)
            {
                // This is checked under lock_ so concurrent Close calls close the proxy queue
                // once, and a second Close returns quietly.
                if (!IsClosed)
                {
                    try
                    {
                        // Acquire the writer lock to stop any other threads
                        // using resources provided by base class.
                        closeLock_.AcquireWriterLock(Timeout.Infinite);
                        try
                        {
                            proxyQueue_.Close();

                            // This is set only after the proxy queue closes. If closing the queue
                            // throws, the session stays open.
                            Closed = true;
                        }
                        finally
                        {
                            closeLock_.ReleaseWriterLock();
                        }
                    }
                    catch (ThreadInterruptedException e)
                    {
                        if (tc.DebugEnabled)
                        {
                            Tr.Debug(tc, "Close(): Interrupted exception : " + e);
                        }
                    }
                }
            }
            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Close()");
            }
        }

        /// <summary>
        /// Called to get the next message on the queue. Returns null if there
        /// is not another message available.
        /// </summary>
        /// <returns>The next message on the queue; or null if there are no
        /// more messages.</returns>
        public ISIBusMessage Next()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Next()");
            }

            CheckAlreadyClosed();

            ISIBusMessage msg = null;

            lock (lock_)
            {
                try
                {
                    closeLock_.AcquireReaderLock(Timeout.Infinite);

                    try
                    {
                        msg = proxyQueue_.Next();
                    }
                    catch (MessageDecodeFailedException e)
                    {
                        // A decode failure is recorded through FFDC and rethrown wrapped in
                        // SIException. The finally still releases the reader lock.
                        FFDCFilter.ProcessException(e,
                                                    "IBM.XMS.SIB.Comms.Client.BrowserSessionProxy.Next",
                                                    "XMS_SIBCOMMS_5",
                                                    this);

                        if (tc.DebugEnabled)
                        {
                            Tr.Debug(tc, "Next(): MessageDecodeFailedException Caught: " + e);
                        }
                        
                        throw new SIException(e);
                    }
                    finally
                    {
                        closeLock_.ReleaseReaderLock();
                    }
                }
                catch (ThreadInterruptedException)
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Next(): Interrupted exception.");
                    }
                }

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Next(): msg = " + msg);
                }

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "Next()");
                }

                return msg;
            }
        }
    }
}
