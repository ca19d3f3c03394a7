using System;
using IBM.XMS.Util;
using IBM.XMS.SIB.Comms;

using IBM.XMS.SIB.JFAP;

using IBM.XMS.Core;

using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;

namespace IBM.XMS.SIB.Comms.Client
{
    /// <summary>
    /// Encapsulates state associated with message ordering context.
    /// </summary>
    class OrderingContextProxy : Proxy, IOrderingContext
    {
        // Trace this class
        private static readonly TraceComponent tc =
            Tr.Register(typeof(OrderingContextProxy), "XmsSibComms", "IBM.XMS.CWSICMessages");

        static OrderingContextProxy()
        {
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Comms/Impl/Client/OrderingContextProxy.cs, netClient, nn00 1.11");
            }
        }

        /// <summary>
        /// Both fields change only under lock(this). dead_ is set when the use count falls to zero,
        /// and cleared when the next increment recreates the context.
        /// </summary>
        int useCount_;
        bool dead_;

        /// <summary>
        /// Constructor for the proxy that takes the JFAP conversation and the
        /// connection proxy.
        /// <p>
        /// When an ordering context is created it is not explicitly closed and its resources released.
        /// This constructor can be called by other classes to make the JFAP call to the server to create
        /// the associated resources there.
        /// </summary>
        /// <param name="con"></param>
        /// <param name="cp"></param>
        public OrderingContextProxy(IConversation con, ConnectionProxy cp)
        : base(con, cp)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, ".ctor");

            // The constructor makes a server round trip. The use count starts at zero and dead_
            // starts false, so the first IncrementUseCount does not call Create again.
            Create();

            if (tc.EntryEnabled)
                Tr.Exit(tc, ".ctor");
        }

        /// <summary>
        /// Special constructor to be used only for
        /// OC proxies that need to be wrapped up for
        /// passing into the coreSPI.
        /// </summary>
        /// <param name="id"></param>
        public OrderingContextProxy(int id) : base(null, null)
        {
            // No conversation or connection proxy is given here and no server call is made. The
            // object only carries the supplied id.
            SetProxyId((short)id);
        }

        /// <summary>
        /// Gets the ordering context's ID.
        /// </summary>
        public virtual short Id
        {
            get
            {
                return ProxyId;
            }
        }

        /// <summary>
        ///  Gets the ordering context's use count.
        /// </summary>
        public virtual int UseCount
        {
            get
            {
                return useCount_;
            }
        }

        /// <summary>
        /// Increments the use count of the ordering context.
        /// <p>
        /// If the ordering context was dead (its use count was zero) then the proxy itself will
        /// be brought back to life by making a call to its <code>Create</code> method.
        /// A dead proxy may be brought back to life, but the handle is lost.
        /// </summary>
        public void IncrementUseCount()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "IncrementUseCount");

            // Reviving and counting happen under the same lock as DecrementUseCount. This stops a
            // close at zero from interleaving with a concurrent revive.
            lock (this)
            {
                if (dead_)
                {
                    // Create stores the id returned by the server, so an Id read before the
                    // context died may no longer match.
                    Create();
                    dead_ = false;
                }

                useCount_ += 1;
            }

            if (tc.DebugEnabled)
                Tr.Debug(tc, "Use count is now: " + useCount_);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "IncrementUseCount");
        }

        /**
         * Decrements the use count of the ordering context.
         * <p>
         * If the decremented count of the ordering context is zero, then it is no longer required by
         * any proxies. It can therefore be explicitly closed, and resources released remotely.
         */
        public void DecrementUseCount()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "DecrementUseCount");

            lock (this)
            {
                // There is no lower bound here. Decrementing from zero gives -1, and Close runs
                // only on the exact step from 1 to 0.
                useCount_ -= 1;
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Use count is now: " + useCount_);

                if (useCount_ == 0)
                {
                    // Close is a blocking high-priority server round trip made while the lock is
                    // held.
                    Close();
                    // Close rethrows only connection loss and records other failures through FFDC,
                    // so dead_ is also set when the remote close failed.
                    dead_ = true;
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "DecrementUseCount");
        }

        /**
         * Creates the ordering context, issuing the appropriate JFAP call to the server.
         */
        public void Create()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Create");

            // The 2-byte payload holds only the connection object id. The server chooses the
            // ordering context id.
            IByteBuffer buffer = GetByteBuffer(2);
            buffer.WriteShort((short)ConnectionObjectId);
            buffer.Flip();

            /*
             * Force this request to use the high priority exchange
             * since we need to ensure that we will get a reply before
             * any other medium or low priority actions (createProducer etc).
             */
            ReplyData rd = RequestReplyExchange(
                buffer,
                JFAPSegmentType.CreateOrderContext,
                MessagePriority.High,
                true);

            try
            {
                CheckCommandCompletionStatus(
                    rd,
                    JFAPSegmentType.CreateOrderContextReply);

                // The reply body starts with the 2-byte id assigned by the server. It is read only
                // after the completion status check has passed.
                short id = rd.data.ReadShort();
                if (tc.DebugEnabled)
                    Tr.Debug(tc, "Created the order proxy. ID: " + id);
                SetProxyId(id);
            }
            catch (SIConnectionLostException e)
            {
                // No FFDC code needed
                throw new SIConnectionDroppedException("",e);
            }
            catch (Exception ex)
            {
                // FFDC
                FFDCFilter.ProcessException(
                    ex,
                    "IBM.XMS.SIB.Comms.Client.OrderingContextProxy.Create",
                    "XMS_SIBCOMMS_24",
                    this);
                // A bare throw keeps the original stack trace after the exception is recorded
                // through FFDC.
                throw;
            }
            finally
            {
                rd.data.Release();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Create");
        }

        public void Close()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Close");

            // The 4-byte payload is a 2-byte connection object id followed by the 2-byte proxy id
            // being closed.
            IByteBuffer buffer = GetByteBuffer(4);
            buffer.WriteShort((short)ConnectionObjectId);
            buffer.WriteShort(ProxyId);
            buffer.Flip();

            ReplyData rd = RequestReplyExchange(
                buffer,
                JFAPSegmentType.CloseOrderContext,
                MessagePriority.High,
                true);

            try
            {
                CheckCommandCompletionStatus(
                    rd,
                    JFAPSegmentType.CloseOrderContextReply);
            }
            catch (SIConnectionLostException e)
            {
                // No FFDC code needed
                throw new SIConnectionDroppedException("", e);
            }
            catch (Exception ex)
            {
                // FFDC
                FFDCFilter.ProcessException(
                    ex,
                    "IBM.XMS.SIB.Comms.Client.OrderingContextProxy.Close",
                    "XMS_SIBCOMMS_25",
                    this);
            }
            finally
            {
                // The reply buffer is released whichever catch branch runs.
                rd.data.Release();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close");
        }

        /// <see cref="Object">
        /// </see>
        /// <returns>
        /// A debug representation of this orderingcontext.
        /// </returns>
        public override String ToString()
        {
            // The hash code is written in hexadecimal, so a hash of 255 appears as "ff".
            String s =
                "CommsOrderContext@"
                    + Convert.ToString(GetHashCode(), 16)
                    + ". Id: "
                    + ProxyId
                    + ". Use count: "
                    + useCount_
                    + ". Dead: "
                    + dead_;
            return s.ToString();
        }

        /// <summary>
        /// This is set only through AssociateWithQueue and is returned unchanged by
        /// AssociatedQueue. Create and Close never read it.
        /// </summary>
        IQueue queue;

        /// <summary>
        /// Makes it known which queue this ordering context is associated with
        /// </summary>
        /// <param name="queue"></param>
        public void AssociateWithQueue(IQueue queue)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "AssociateWithQueue", queue);

            this.queue = queue;

            if (tc.EntryEnabled)
                Tr.Exit(tc, "AssociateWithQueue");
        }

        /// <summary>
        /// Gets the queue which the ordering context is associated with
        /// </summary>
        public IQueue AssociatedQueue
        {
            get
            {
                return queue;
            }
        }
    }
}
