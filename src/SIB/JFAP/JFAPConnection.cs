using System;
using System.Collections;
using System.Threading;
using IBM.XMS.Comms;
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.SIB.JFAP.Packets;


namespace IBM.XMS.SIB.JFAP
{
    /// <summary>
    /// Carries many conversations over one comms connection: reassembles incoming packets and
    /// multi-segment messages from pooled receive buffers, sends through an ISender, and runs a
    /// heartbeat liveliness timer.
    /// </summary>
    internal abstract class JFAPConnection : IDisposable
    {
        #region Conversation-factory

        // JFAP ids are two bytes in size.
        private const uint CONVERSATION_ID_LIMIT        = (uint) ushort.MaxValue + (uint) 1;

        private static TraceComponent tc;

        // Allow the heartbeat settings to be changed by the user.
        private readonly object connValidStatusLock_ = new object();              // Lock for accessing status of connection.
        private readonly object heartbeatLock_       = new object();              // Lock for controlling changes to heartbeat properties.
        private int heartbeatInterval_       = HeartbeatDefs.DEFAULT_HEARTBEAT_INTERVAL;    // The heartbeat interval in seconds.
        /// <summary>
        /// Must stay equal to heartbeatInterval_ times 1000; the liveliness check compares elapsed
        /// timer milliseconds against it.
        /// </summary>
        private int heartbeatIntervalms_     = HeartbeatDefs.DEFAULT_HEARTBEAT_INTERVAL * 1000;
        private int heartbeatResponseTimeout_ = HeartbeatDefs.DEFAULT_HEARTBEAT_TIMEOUT;        // The heartbeat response timeout in seconds.
        /// <summary>
        /// Kept in step with heartbeatResponseTimeout_ under heartbeatLock_.
        /// </summary>
        private TimeSpan heartbeatResponseTimeoutTimeSpan_ = new TimeSpan(0, 0 , HeartbeatDefs.DEFAULT_HEARTBEAT_TIMEOUT);
        private int maxTransmissionSize_ = IoDefaults.DEFAULT_MAX_TRANSMISSION_SIZE;

        // Connection timers
        //  Timer is setup when the first conversation is created.
        //  Timer state is recorded in a state object that is passed in to the timer function each time the timer expires.
        //  The timer period is chosen such that any missed hertbeat responses won't cause unecessary pings/heartbeats to
        //  be sent to compensate - we don't want to flood the jfap network with more pings/heartbests just because the messages
        //  were delayed somewhere.
        private int timerPeriod_ = DEFAULT_TIMER_PERIOD;
        /// <summary>
        /// Due time and period are in milliseconds; the liveliness check counts whole periods with
        /// no received packets.
        /// </summary>
        private int timerDueTime_ = DEFAULT_TIMER_DUETIME;
        // Controls creation of new conversation when there are zero.
        private readonly object convCreateLock_ = new object();
        // Set when the first conversation has done the link's handshake; the other conversations wait for it.
        internal readonly ManualResetEvent handshakeComplete_ = new ManualResetEvent(false);
        // State of JFAPConnection
        private ConnectionState state_ = ConnectionState.Open;

        // Lock to guard against state changes while in the middle of sending
        private ReaderWriterLock stateChangeLock_ = new ReaderWriterLock();

        // Static initializer block.
        static JFAPConnection()
        {
            tc = Tr.Register(typeof(JFAPConnection), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");

            // Set here because the pool manager on the next line is built with this count; the
            // field has no initializer.
            NUM_RECEIVE_BUFFER_POOLS = 4;
            // Static, so one pool manager serves every connection in the process.
            receiveBufferPoolManager_ = new PoolManager(NUM_RECEIVE_BUFFER_POOLS, new CreatePoolHandler(CreateReceiveBufferPool), null, typeof(ReceiveBuffer), null, "ReceiveBufferPoolManager");
        }

        /// <summary>
        /// Receiving does not start here; the creator calls StartReceive once construction is
        /// complete.
        /// </summary>
        public JFAPConnection(IBM.XMS.Comms.IConnection connection, ISenderFactory senderFactory)
        {
            if (Tr.isEntryEnabled(tc))
                Tr.Entry(tc, "ctor ");

            if (connection == null && Tr.isDebugEnabled(tc))
            {
                Tr.Debug(tc, "JFAPConnection ctor: connection == null");
                throw new ArgumentNullException("connection");
            }
            if (senderFactory == null && Tr.isDebugEnabled(tc))
            {
                Tr.Debug(tc, "JFAPConnection ctor: senderFactory == null");
                throw new ArgumentNullException("senderFactory");
            }

            sendRequestPool_ = new ObjectPool("SendRequestPool_" + ToString(), MAX_POOLED_SEND_REQUESTS, typeof(SendRequest));
            recvIoCallback_ = new IoCompletionCallback(ReceiveIoCompletionCallback);
            sendIoCallback_ = new IoCompletionCallback(SendIoCompletionCallback);
            // Single operations are thread safe; enumeration and check-then-remove still take
            // SyncRoot.
            conversations_ = Hashtable.Synchronized(new Hashtable());
            connection_ = connection;
            sender_ = senderFactory.Make(connection_);
            // The completion callback is set before any send can be made through this connection.
            sender_.SendCompleteCallback = sendIoCallback_;
        }

        /// <summary>
        /// Passes false, so the finalizer thread leaves the timer, conversations and connection
        /// alone.
        /// </summary>
        ~JFAPConnection()
        {
            Dispose(false);
        }

        /// <summary>
        /// A buffer goes Initialized, then Inflight when posted, then Completed when its receive
        /// finishes; Clear returns it to Initialized.
        /// </summary>
        private enum ReceiveBufferState
        {
            Initialized = 0,
            Inflight,
            Completed
        }

        // Implementation of a linked list of ReceiveBuffers
        private sealed class ReceiveBufferList
        {
            // Head of list.
            private ReceiveBuffer head_ = null;
            // Tail of list.
            private ReceiveBuffer tail_ = null;

            // Add the buffer to the end of the list.
            public void AddToTail(ReceiveBuffer buffer)
            {
                if (head_ == null)
                {
                    // A pooled buffer's Next is cleared so it cannot drag an old chain into the
                    // list.
                    head_ = buffer;
                    head_.Next = null;
                    tail_ = head_;
                }
                else
                {
                    buffer.Next = null;
                    tail_.Next = buffer;
                    tail_ = buffer;
                }
            }

            // Top of the list.
            public ReceiveBuffer Head
            {
                get { return head_; }
            }

            // Remove the item from the list.
            // Return a pointer to the item or null
            // if there are no items in the list.
            public ReceiveBuffer RemoveFromHead()
            {
                if (head_ != null)
                {
                    ReceiveBuffer ret = head_;
                    head_ = head_.Next;
                    // Removing the last element also clears the tail so the next add starts a new
                    // list.
                    if (head_ == null)
                    {
                        tail_ = null;
                    }
                    ret.Next = null;
                    return ret;
                }
                return null;
            }

            // Removes a specific item from the list.
            public void Remove(ReceiveBuffer remove)
            {
                if ((remove == null) || (head_ == null))
                    return;

                // Is the item at the head?
                if (head_ == remove)
                {
                    head_ = remove.Next;
                    // A single-element list becomes empty.
                    if (tail_ == remove)
                    {
                        tail_ = null;
                    }
                    remove.Next = null;
                }
                else
                {
                    // Iterate over the list looking for a match.
                    for (ReceiveBuffer prev = head_; prev.Next != null; prev = prev.Next)
                    {
                        // A buffer not in the list leaves the list unchanged.
                        if (prev.Next == remove)
                        {
                            prev.Next = remove.Next;
                            if (tail_ == remove)
                            {
                                // Removing the tail moves the tail back to its predecessor.
                                tail_ = prev;
                            }
                            return;
                        }
                    }
                }
            }

            // Indicate whether there are any elements in the list.
            public bool Empty
            {
                get { return (head_ == null); }
            }
        };


        /// <summary>
        /// Pairs an I/O view, filled by the receive, with a consumption view read by the parser;
        /// the consumption view only exposes bytes the receive has completed.
        /// </summary>
        private sealed class ReceiveBuffer : IPoolManagerHelper, IPooledObject
        {
            private IByteBuffer buffer_;
            private IByteBuffer ioBuffer_;
            private ReceiveBuffer next_;
            private ReceiveBufferState state_;

            /// <summary> 
            /// Variable for a generated pool id. 
            /// </summary> 
            private System.Int16 poolId_ = PoolManager.InvalidPoolIdValue;

            public ReceiveBuffer(IByteBuffer buffer)
            {
                buffer_ = buffer;
                ioBuffer_ = buffer.Clone();
                ioBuffer_.Rewind();
                buffer_.Empty();
                state_ = ReceiveBufferState.Initialized;
            }

            public void Clear()
            {
                // Position and Limit of 0 leave nothing readable until a completed receive sets
                // Limit.
                buffer_.Position = 0;
                buffer_.Limit = 0;
                ioBuffer_.Clear();
                state_ = ReceiveBufferState.Initialized;
                next_ = null;
            }

            public IByteBuffer IoBuffer
            {
                get { return ioBuffer_; }
            }

            public IByteBuffer ConsumptionBuffer
            {
                get { return buffer_; }
            }

            public ReceiveBuffer Next
            {
                get { return next_; }
                set { next_ = value; }
            }

            public ReceiveBufferState State
            {
                get { return state_; }
                set { state_ = value; }
            }
            #region PooledObject
            short IPoolManagerHelper.PoolId
            {
                get
                {
                    return poolId_;
                }
                set
                {
                    poolId_ = value;
                }
            }

            void IPooledObject.RemovedFromPoolNotification()
            {
            }

            void IPooledObject.AttemptToPoolNotication()
            {
                // Buffers going back into a pool are always cleared first.
                Clear();
            }
            #endregion PooledObject
        };

        /// <summary>
        /// Tracks one message being reassembled from SegmentStart, SegmentMiddle and SegmentEnd
        /// packets on a single priority.
        /// </summary>
        private sealed class InflightMultiSegmentReceiveEntry
        {
            /// <summary>
            /// totalLength comes from the start header; an end segment requires totalBuffered to
            /// equal it.
            /// </summary>
            public long totalLength;
            public long totalBuffered;

            public JFAPSegmentType segmentType;

            public IByteBuffer buffer;

            public ushort convId;
            public ushort requestNumber;
        };

        // Returns the next conversation id, 0 once the id range has rolled over.
        private ushort NextConversationId()
        {
            uint id;

            do
            {
                // Interlocked gives concurrent callers distinct values.
                id = (uint) Interlocked.Increment(ref nextConversationIdGenerator_);
            }
            // 0 is reserved for handshaking.
            while (id == 0) ;

            // Example: the counter reaching 65535 gives id 65535, and the next call gives 65536 %
            // 65536 = 0, which NewConversation treats as the id range being used up. The loop
            // above only rejects a raw counter of 0, so multiples of 65536 still reach this modulo
            // and yield 0.
            return (ushort) (id % CONVERSATION_ID_LIMIT);
        }

        #endregion

        public event NewConversationEventHandler NewConversationEvent;
        protected virtual void OnNewConversation(IConversation conv)
        {
            // Raised synchronously on the caller's thread; the NewConversation methods catch
            // handler exceptions.
            if( NewConversationEvent != null)
            {
                NewConversationEvent(this, new ConversationEventArgs(conv));
            }
        }

        public event CloseConversationEventHandler CloseConversationEvent;
        protected virtual void OnCloseConversation(IConversation conv)
        {
            if (CloseConversationEvent != null)
            {
                CloseConversationEvent(this, new ConversationEventArgs(conv));
            }
        }

        // Metadata related to session negotiation.
        //
        public abstract IConversationMetaData MetaData
        {
            // The client subclass returns the meta data given to its constructor.
            get;
        }

        // Handles data for a conversation id that is not in the table.
        protected abstract bool UnknownConversationHandler(PrimaryHeader primaryHdr, ConversationHeader convHdr, IByteBuffer payloadBuffer);

        public int MaxTransmissionSize
        {
            get
            {
                // Check its not already disposed.
                ThrowIfDisposed();
                return maxTransmissionSize_;
            }
            set
            {
                ThrowIfDisposed();
                // Smaller values are ignored without an error.
                if( value >= IoDefaults.MIN_MAX_TRANSMISSION_SIZE )
                {
                    maxTransmissionSize_ = value;
                }
            }
        }

        public object Attachment
        {
            get
            {
                ThrowIfDisposed();
                return attachment_;
            }
            set
            {
                ThrowIfDisposed();
                attachment_ = value;
            }
        }

        public IConnectionClosedListener ConnectionClosedListener
        {
            // Write only; PhysicalClose and Invalidate each notify it at most once and then clear
            // it.
            set { closeListener_ = value; }
        }

        public IConversation[] Conversations
        {
            get
            {
                ThrowIfDisposed();

                IConversation[] ret;
                // The array is a snapshot taken under SyncRoot, unaffected by later adds or
                // removes.
                lock (conversations_.SyncRoot)
                {
                    ret = new IConversation[conversations_.Count];
                    IDictionaryEnumerator e = conversations_.GetEnumerator();
                    int retIndex = 0;
                    while (e.MoveNext())
                        ret[retIndex++] = ((ConversationTableEntry)e.Value).conversation;
                }
                return ret;
            }
        }

        public int HeartbeatInterval
        {
            // Returns the current heartbeat interval.
            get
            {
                ThrowIfDisposed();
                return heartbeatInterval_;
            }
            // Sets the current heart interval. A value of zero indicates that heartbeats are disabled.
            set
            {
                ThrowIfDisposed();
                // Negative values are ignored.
                if (value >= 0)
                {
                    lock (heartbeatLock_)
                    {
                        // A non-zero interval restarts the timer; 0 stops it unless a heartbeat
                        // response is still awaited, in which case ProcessHeartbeatResponse stops
                        // it. livelinessTimer_ exists only after StartReceive.
                        if (value != HEARTBEAT_DISABLED)
                        {
                            heartbeatInterval_ = value;
                            heartbeatIntervalms_ = value * 1000;
                            livelinessTimer_.Change(timerDueTime_, timerPeriod_);
                        }
                        else
                        {
                            heartbeatInterval_ = HEARTBEAT_DISABLED;
                            // CompareExchange with equal values is used as an atomic read.
                            if (Interlocked.CompareExchange(ref awaitingHeartbeatResponse_, 0, 0) == 0)
                            {
                                livelinessTimer_.Change(-1, -1);
                            }
                        }
                    }
                }
            }
        }

        public int HeartbeatTimeout
        {
            // Returns the current heartbeat response timeout value.
            get
            {
                ThrowIfDisposed();
                return heartbeatResponseTimeout_;
            }

            // Sets the current heartbeat response timeout value.
            set
            {
                ThrowIfDisposed();
                // Zero or negative values are ignored.
                if (value > 0)
                {
                    lock (heartbeatLock_)
                    {
                        heartbeatResponseTimeout_ = value;
                        // Example: 15 gives 00:00:15. It applies to the next heartbeat request,
                        // not one already waiting.
                        heartbeatResponseTimeoutTimeSpan_ = new TimeSpan(0, 0, value);
                    }
                }
            }
        }

        /// <summary>
        /// Creates a conversation with a locally generated id; unlike the ushort overload it does
        /// not Activate it. Running out of ids throws SILimitExceededException and invalidates the
        /// connection.
        /// </summary>
        public IConversation NewConversation(IConversationReceiveListener conversationReceiveListener)
        {
            if (Tr.isEntryEnabled(tc))
                Tr.Entry(tc, "NewConversation(IConversationReceiveListener)");

            ThrowIfDisposed();

            ushort id = NextConversationId();

            // 0 means the id range has rolled over.
            if (id == (uint)0) 
            {
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "JFAPConnection NewConversation(IConversationReceiveListener) : Conversation limit reached:throwing exception");
                }
                SILimitExceededException e = new SILimitExceededException(
                    "Number of connections exceeded the limit of 65536.");
                // Invalidate this JFAP conversation - there's no way to recover since we can no longer talk to the server
                // over this connection.
                Invalidate(true, e);
                throw e;
            }
            ConversationTableEntry entry = new ConversationTableEntry();
            // convCreateLock_ keeps the count check and the increment together, so only one
            // conversation ever sees a count of 0 and becomes primary.
            lock (convCreateLock_)
            {
                // Its the first conversation when the count is zero, so mark it as primary one
                bool primaryConversation = (Interlocked.CompareExchange(ref conversationCount_, 0, 0) == 0) ? true : false;
                entry.conversation = new ConversationImpl(id, primaryConversation, this, conversationReceiveListener);
                // The id is now valid and should be inserted into the table
                // before activating, since activation/conversationId enabled
                // transition may occur asynchronously.
                try
                {
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "NewConversation(IConversationReceiveListener): Waiting for the lock");
                    // Waits in 100 ms slices until SyncRoot is free, with no overall time limit.
                    while (!Monitor.TryEnter(conversations_.SyncRoot, 100)) { }
                    try
                    {
                        // conversations_.SyncRoot is always the mutex for conversation_, so take the syncroot before adding to the hashtable.
                        conversations_.Add(id, entry);
                    }
                    finally
                    {
                        Monitor.Exit(conversations_.SyncRoot);
                    }

                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "NewConversation(IConversationReceiveListener): Added the conversation id into the table");

                    // Incremented only after Add succeeds; Hashtable.Add throws on a duplicate id,
                    // which skips this and leaves the count unchanged.
                    Interlocked.Increment(ref conversationCount_);
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "NewConversation(IConversationReceiveListener): Incremented the ref count");

                    try
                    {
                        // Handler exceptions are logged and swallowed; the new conversation is
                        // still returned.
                        OnNewConversation(entry.conversation);
                    }
                    catch (Exception ex)
                    {
                        FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.NewConversation",
                            "XMS_JFAP_20", this);
                        if (Tr.isDebugEnabled(tc))
                        {
                            Tr.Debug(tc, "JFAPConnection NewConnection(IConversationReceiveListener) : OnNewConversation(" + id.ToString() + ") threw exception:");
                            Tr.Debug(tc, ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.NewConversation",
                        "XMS_JFAP_21", this);
                    if (Tr.isDebugEnabled(tc))
                    {
                        Tr.Debug(tc, "JFAPConnection NewConnection(" + id.ToString() + ") : Caught exception adding conversation to hashtable:");
                        Tr.Debug(tc, ex.ToString());
                    }
                    // The caller gets null when the conversation could not be added to the table.
                    entry.conversation = null; // Invalidate the conversation
                }
            }
            if (Tr.isEntryEnabled(tc))
                Tr.Exit(tc, "NewConversation(IConversationReceiveListener)");
            return entry.conversation;
        }

        /// <summary>
        /// Creates a conversation for a given id with no receive listener and activates it. Returns
        /// null if adding or activating fails.
        /// </summary>
        protected IConversation NewConversation(ushort id)
        {
            ThrowIfDisposed();

            ConversationTableEntry entry = new ConversationTableEntry();
            lock (convCreateLock_)
            {
                // Its the first conversation when the count is zero, so mark it as primary one
                bool primaryConversation = (Interlocked.CompareExchange(ref conversationCount_, 0, 0) == 0) ? true : false;
                entry.conversation = new ConversationImpl(id, primaryConversation, this, null);
                // The id is now valid and should be inserted into the table
                // before activating, since activation/conversationId enabled
                // transition may occur asynchronously.
                try
                {
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "NewConversation(ushort): Waiting for the lock");

                    while (!Monitor.TryEnter(conversations_.SyncRoot, 100)) { }
                    try
                    {
                        // conversations_.SyncRoot is always the mutex for conversation_, so take the syncroot before adding to the hashtable.
                        conversations_.Add(id, entry);
                    }
                    finally
                    {
                        Monitor.Exit(conversations_.SyncRoot);
                    }

                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "NewConversation(ushort): Added the conversation id into the table");

                    // Increment to keep track of the number of conversations enabled on this connection
                    Interlocked.Increment(ref conversationCount_);
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "NewConversation(ushort): Incremented the ref count");

                    try
                    {
                        OnNewConversation(entry.conversation);
                    }
                    catch (Exception ex)
                    {
                        FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.NewConversation",
                            "XMS_JFAP_22", this);
                        if (Tr.isDebugEnabled(tc))
                        {
                            Tr.Debug(tc, "JFAPConnection NewConnection(" + id.ToString() + ") : OnNewConversation threw exception:");
                            Tr.Debug(tc, ex.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.NewConversation",
                        "XMS_JFAP_23", this);
                    if (Tr.isDebugEnabled(tc))
                    {
                        Tr.Debug(tc, "JFAPConnection NewConnection(" + id.ToString() + ") : Caught exception adding conversation to hashtable:");
                        Tr.Debug(tc, ex.ToString());
                    }
                    Interlocked.Decrement(ref conversationCount_);
                    return null;
                }
            }
            try
            {
                // Activated after convCreateLock_ is released so a slow activation does not block
                // other conversation creation.
                entry.conversation.Activate();
            }
            catch (Exception ex)
            {
                FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.NewConversation",
                    "XMS_JFAP_24", this);
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "JFAPConnection NewConnection(" + id.ToString() + ") : Exception caught while activating conversation.");
                    Tr.Debug(tc, ex.ToString());
                }
                // Rollback keeps the table and conversationCount_ matched when activation fails.
                conversations_.Remove(id);
                Interlocked.Decrement(ref conversationCount_);
                entry.conversation = null;
            }
            return entry.conversation;
        }

        /// <summary>
        /// An unknown id, such as one closed already, throws ArgumentException.
        /// </summary>
        public void CloseConversation(ushort convId)
        {
            ThrowIfDisposed();

            // Remove the entry for this conversation id from the table.
            ConversationTableEntry entry;
            lock (conversations_.SyncRoot)
            {
                entry = (ConversationTableEntry)conversations_[convId];
                if (entry == null)
                {
                    throw new ArgumentException("conversationId");
                }
                conversations_.Remove(convId);
            }

            // Handlers run before conversationCount_ is decremented, and exceptions from them
            // reach this method's caller.
            OnCloseConversation(entry.conversation);
            Interlocked.Decrement(ref conversationCount_);
        }

        public void RegisterConversationCallbacks(ushort conversationId, ISendListener sendListener, IConversationReceiveListener recvListener)
        {
            ThrowIfDisposed();

            // Listeners can be replaced at any time; dispatch and send completion read them once
            // per packet.
            ConversationTableEntry entry = (ConversationTableEntry)conversations_[conversationId];
            if (entry == null)
            {
                 throw new ArgumentException("conversationId");
            }
            entry.recvListener = recvListener;
            entry.sendListener = sendListener;
        }

        //
        // Close this JFAP connection. All conversations are closed.
        //
        public void Close()
        {
            // Same as Dispose; repeated calls do nothing after the first.
            Dispose();
        }

        //
        // Dispose implementation.
        //
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Conversation send with userRequest and terminate both false; requires the connection to
        /// be Open.
        /// </summary>
        public void Send(IByteBuffer[] data, IoPriority priority,
            bool pooled, bool exchange, JFAPSegmentType segmentType,
            ushort requestNumber, IConversation conversation,
            ISendListener sendListener, object state)
        {
            Send(data, priority,
                pooled, exchange, segmentType,
                requestNumber, conversation,
                sendListener, false, false, state);
        }

        public void Send(IByteBuffer[] data, IoPriority priority,
            bool pooled, bool exchange, JFAPSegmentType segmentType,
            ushort requestNumber, IConversation conversation,
            ISendListener sendListener, bool userRequest, bool terminate, object state)
        {
            ThrowIfDisposed();

            // Stop state (like this CLoseHandler being invoked from another tread) from changing while preparing to send this
            stateChangeLock_.AcquireReaderLock(-1);
            try
            {
                // Invalidating and Closed both reject conversation sends.
                if (state_ != ConnectionState.Open)
                {
                    // This JFAPConnection is closed (or about to be!), we cannot send on it.
                    throw new SIConnectionDroppedException("CONNECTION_CLOSED_SICJ0044");
                }

                // Send performance mods
                SendRequest req = (SendRequest)sendRequestPool_.Remove();
                // An empty pool yields null, so a new request is made; it is returned to the pool
                // in SendIoCompletionCallback.
                if (req == null)
                {
                    req = new SendRequest();
                }

                req.Reset(this, data, priority,
                    pooled, exchange, segmentType,
                    requestNumber, conversation,
                    sendListener, userRequest, terminate, state);

                // Asynchronous; completion arrives in SendIoCompletionCallback, possibly on
                // another thread.
                sender_.AsyncSendHandler(req);
            }
            finally
            {
                stateChangeLock_.ReleaseReaderLock();
            }
        }

        public void Send(IByteBuffer[] data, IoPriority priority,
            bool pooled, bool exchange, JFAPSegmentType segmentType,
            ISendListener sendListener, object state)
        {
            Send(data, priority,
                pooled, exchange, segmentType,
                sendListener, false, state);
        }

        /// <summary>
        /// Connection-level send with no conversation. Only Closed rejects it, so heartbeats still
        /// go while Invalidating.
        /// </summary>
        public void Send(IByteBuffer[] data, IoPriority priority,
            bool pooled, bool exchange, JFAPSegmentType segmentType,
            ISendListener sendListener, bool terminate, object state)
        {
            ThrowIfDisposed();

            // Stop state (like this CLoseHandler being invoked from another thread) from changing while preparing to send this
            stateChangeLock_.AcquireReaderLock(-1);
            try
            {

                // A terminating send is allowed even after the connection is Closed.
                if(!terminate)
                {
                    if (state_ == ConnectionState.Closed)
                    {
                        // This JFAPConnection is closed, we cannot send on it.
                        throw new SIConnectionDroppedException("CONNECTION_CLOSED_SICJ0044",
                            null);
                    }
                }
                
                // Send performance mods
                SendRequest req = (SendRequest)sendRequestPool_.Remove();
                if (req == null)
                {
                    req = new SendRequest();
                }

                req.Reset(this, data, priority,
                    pooled, exchange, segmentType,
                    sendListener, false, terminate, state);

                sender_.AsyncSendHandler(req);
            }
            finally
            {
                stateChangeLock_.ReleaseReaderLock();
                // The wait happens after the reader lock is released, so a writer changing state_
                // is not held up by it.
                if (terminate)
                {
                    sender_.Queue.WaitForCloseToComplete();
                }
            }
        }

        //
        // Start receiving on the connection. This must be called once
        // this object is fully constructed. The creator must do this
        // rather than the constructor so no call-backs are triggered
        // before its fully instantiated instance.
        //
        public void StartReceive()
        {
            ThrowIfDisposed();

            // Only the first call starts receiving and creates the timer; later calls do nothing.
            if (Interlocked.CompareExchange(ref receiving_, 1, 0) == 0)
            {
                try
                {
                    // Two receives are posted so one is always pending while the other's data is
                    // processed; each completion posts a replacement.
                    PostReceive();
                    PostReceive();
                }
                catch (Exception ex)
                {
                    FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.StartReceive",
                        "XMS_JFAP_35", this);
                    // Reset so a later StartReceive can try again; the liveliness timer below is
                    // still created.
                    receiving_ = 0;
                }

                // Create the connection liveliness timer.
                livelinessTimer_ = new Timer(new TimerCallback(CheckConnectionLiveliness), null, timerDueTime_, timerPeriod_);
            }
        }

        // Send i/o callback.
        // Processed in thread context.
        //
        private void SendIoCompletionCallback(Int32 bytesTransferred, System.Exception ex, object state)
        {
            // For conversation sends the listener comes from the conversation table, not the
            // request; if the conversation was removed before completion, no listener is called.
            SendRequest request = (SendRequest) state;

            IConversation conv = request.Conversation;

            if (conv != null)
            {
                ConversationTableEntry entry = (ConversationTableEntry) conversations_[conv.Id];
                if (entry != null)
                {
                    ISendListener sendListener = entry.sendListener;

                    if (sendListener != null)
                    {
                        try
                        {
                            if(ex == null)
                            {
                                sendListener.OnSendComplete(bytesTransferred,
                                    request.JFAPSegmentType, request.RequestNumber,
                                    request.Priority, conv, false,
                                    request.State
                                );
                            }
                            else
                            {
                                // The I/O exception is wrapped so listeners always receive an
                                // SIConnectionLostException.
                                sendListener.OnError(
                                    new SIConnectionLostException("Send Failed.", ex),
                                    request.JFAPSegmentType, request.RequestNumber,
                                    request.Priority, conv, request.State
                                );
                            }
                        }
                        catch (System.Exception ex2)
                        {
                            FFDCFilter.ProcessException(ex2, "IBM.XMS.SIB.JFAP.JFAPConnection.SendIoCompletionCallback",
                                "XMS_JFAP_33", this);
                            if (Tr.isDebugEnabled(tc))
                                Tr.Debug(tc, "SendIoCompletionCallback(): Send listener threw an exception: " + ex2);
                        }
                    }
                }
            }
            else // No conversation listener.
            {
                ISendListener sendListener = request.SendListener;

                if (sendListener != null)
                {
                    try
                    {
                        if (ex == null)
                        {
                            sendListener.OnSendComplete(bytesTransferred,
                                request.JFAPSegmentType,
                                request.RequestNumber,
                                request.Priority, null, false, request.State
                            );
                        }
                        else
                        {
                            sendListener.OnError(
                                new SIConnectionLostException("Send Failed.",
                                    ex),
                                request.JFAPSegmentType,
                                request.RequestNumber,
                                request.Priority,
                                null, request.State
                            );
                        }
                    }
                    catch (System.Exception ex2)
                    {
                        FFDCFilter.ProcessException(ex2, "IBM.XMS.SIB.JFAP.JFAPConnection.SendIoCompletionCallback",
                            "XMS_JFAP_34", this);
                        if (Tr.isDebugEnabled(tc))
                            Tr.Debug(tc, "SendIoCompletionCallback(): Send listener threw an exception: " + ex2);
                    }
                }
                else
                {
                    if (Tr.isDebugEnabled(tc))
                    {
                        string txt = string.Format("SendIoCompletionCallback(): No listener for completed send segment {0}",
                            request.JFAPSegmentType);
                        Tr.Debug(tc, txt);
                    }
                }
            }

            // The request returns to the pool only after listeners have run, so listeners must not
            // keep a reference to it.
            request.Clear();
            sendRequestPool_.Add(request);
        }


        // Receive i/o callback.
        private void ReceiveIoCompletionCallback(int bytesTransferred, Exception ex, object state)
        {
            if (IsDisposed && Tr.isDebugEnabled(tc))
                Tr.Debug(tc, "ReceiveIoComplation(): Called but object is disposed.  Returning.");

            ReceiveBuffer receiveBuffer = (ReceiveBuffer) state;

            // Increment the received packet count.
            if (bytesTransferred > 0)
                Interlocked.Increment(ref packetsReceivedCounter_);

            if (ex == null)
            {
                // Bytes written by the I/O become readable: the consumption limit is set to how
                // far the receive advanced the I/O buffer.
                receiveBuffer.ConsumptionBuffer.Limit = receiveBuffer.IoBuffer.Position;
                // The buffer stays in the inflight list until every buffer posted ahead of it has
                // also completed.
                receiveBuffer.State = ReceiveBufferState.Completed;

                try
                {
                    bool messagesArrived = TransferBuffersFromInflightToCompletedList();
                    // This should always be called before processing data, so utility receives
                    // allocated by the consumers of the data, are serviced quickly.
                    PostReceive();
                    if (messagesArrived)
                    {
                        ProcessReceivedData();
                    }
                }
                catch (System.Exception i_ex)
                {
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "ReceiveIoCompletionCallback(): Exception caught while processing jfap data: " + i_ex);

                    // Any failure while parsing or dispatching invalidates the connection without
                    // notifying the peer.
                    Invalidate(false, i_ex);
                }
            }
            else
            {
                // The io failed, remove the receive buffer from the inflight list.
                lock (inflightReceiveBufferList_)
                {
                    inflightReceiveBufferList_.Remove(receiveBuffer);
                }
                // Cleared before check-in so a pooled buffer never carries stale data or a Next
                // link.
                receiveBuffer.Clear();
                receiveBufferPoolManager_.Checkin(receiveBuffer);

                // Assume that this is a comms related exception.
                Invalidate(false, ex);
            }
        }

        // 
        // This function moves any of the buffer that
        // have completed i/o from the inprocess list
        // to the completed list.
        //  
        // This function returns whether data was added
        // to the completed list.
        private bool TransferBuffersFromInflightToCompletedList()
        {
            // Only the completed prefix moves: with A still inflight ahead of a completed B, B
            // waits until A completes, so bytes are parsed in the order the receives were posted.
            bool ret = false;
            lock (inflightReceiveBufferList_)
            {
                ReceiveBuffer currBuffer = inflightReceiveBufferList_.Head;
                if ((currBuffer != null) && (currBuffer.State == ReceiveBufferState.Completed))
                {
                    ret = true;
                    // Lock order is inflightReceiveBufferList_, then receivedBytesCountLock_, then
                    // completedReceiveBufferList_; taking them in any other order elsewhere can
                    // deadlock.
                    lock (receivedBytesCountLock_)
                    {
                        lock (completedReceiveBufferList_)
                        {
                            while ((currBuffer != null) && (currBuffer.State == ReceiveBufferState.Completed))
                            {
                                inflightReceiveBufferList_.RemoveFromHead();
                                completedReceiveBufferList_.AddToTail(currBuffer);
                                totalReceiveBytesCompleted_ += currBuffer.ConsumptionBuffer.NumberRemaining;
                                currBuffer = inflightReceiveBufferList_.Head;
                            }
                        }
                    }
                }
            }
            return ret;
        }

        //
        // Reads the next primary header from the completed data list.
        // Returns null while not enough data has been received.
        //
        private PrimaryHeader ParseForPrimaryHeader()
        {
            // The header's bytes are taken off the count before they are read, so the count always
            // holds bytes not yet claimed by a header or payload.
            lock (receivedBytesCountLock_)
            {
                if (totalReceiveBytesCompleted_ < PrimaryHeader.HeaderLength)
                {
                    return null;
                }
                totalReceiveBytesCompleted_ -= PrimaryHeader.HeaderLength;
            }

            // On the first call, or once the current buffer is exhausted, it is freed and the next
            // completed buffer taken.
            if ((currCompletedBuffer_ == null) || (currCompletedBuffer_.ConsumptionBuffer.NumberRemaining <= 0))
            {
                if (currCompletedBuffer_ != null)
                {
                    FreeReceiveBuffer(currCompletedBuffer_);
                }
                lock (completedReceiveBufferList_)
                {
                    currCompletedBuffer_ = completedReceiveBufferList_.RemoveFromHead();
                }
            }

            // The whole header is in the current buffer.
            if (currCompletedBuffer_.ConsumptionBuffer.NumberRemaining > PrimaryHeader.HeaderLength)
            {
                return PrimaryHeader.Make(currCompletedBuffer_.ConsumptionBuffer);
            }

            // The header spans buffers, gather it into a buffer of its own.
            IByteBuffer headerBuffer = ByteBufferFactory.Instance.Make(PrimaryHeader.HeaderLength);
            // Write copies as much as fits; if only 3 bytes remain in the current buffer, those 3
            // are copied, the buffer is freed, and the rest comes from the next completed buffer.
            do
            {
                headerBuffer.Write(currCompletedBuffer_.ConsumptionBuffer);
                if (currCompletedBuffer_.ConsumptionBuffer.NumberRemaining <= 0)
                {
                    // Move to the next buffer.
                    FreeReceiveBuffer(currCompletedBuffer_);
                    lock (completedReceiveBufferList_)
                    {
                        currCompletedBuffer_ = completedReceiveBufferList_.RemoveFromHead();
                    }
                }
            } while ((headerBuffer.NumberRemaining > 0) && (currCompletedBuffer_ != null));
            // Flipped so PrimaryHeader.Make reads the gathered bytes from the start.
            headerBuffer.Flip();
            return PrimaryHeader.Make(headerBuffer);
        }

        //
        // Dispatch any packets that have been received and are
        // waiting in the completed data list.
        //
        private void ProcessReceivedData()
        {
            // Only one thread parses at a time; currPrimaryHeader_ and currCompletedBuffer_
            // persist across calls, so a header whose payload has not fully arrived is resumed on
            // a later completion.
            lock (receivedDataParseLock_)
            {
                while (true)
                {
                    if (currPrimaryHeader_ == null)
                    {
                        currPrimaryHeader_ = ParseForPrimaryHeader();
                        if (currPrimaryHeader_ == null)
                        {
                            // Still waiting for more data, return.
                            return;
                        }
                        // Check the packet number of this packet.
                        if (receivePacketNumberGenerator_.Next() != currPrimaryHeader_.PacketNumber)
                        {
                            if (Tr.isDebugEnabled(tc))
                            {
                                string txt = "ProcessReceivedData(): Expected packet number {0}, received " +
                                    "packet number {1}!";
                                Tr.Debug(tc, txt);
                            }
                            // A skipped or repeated packet number means the byte stream can no
                            // longer be framed, so the whole connection is invalidated.
                            Invalidate(false, new SIConnectionLostException());
                            return;
                        }
                    }

                    IByteBuffer payloadBuffer;
                    // A packet with no payload is dispatched with a null buffer.
                    if (currPrimaryHeader_.PayloadLength > 0)
                    {
                        bool hasEnoughData = false;
                        lock (receivedBytesCountLock_)
                        {
                            // Copying starts only once the whole payload is in completed buffers,
                            // so the loop below never runs out of buffers partway through.
                            hasEnoughData = totalReceiveBytesCompleted_ >= currPrimaryHeader_.PayloadLength;
                        }

                        // Do we have the payload yet, if not, return.
                        if (!hasEnoughData)
                        {
                            // Still waiting for more data, return.
                            return;
                        }

                        payloadBuffer = ByteBufferFactory.Instance.Make(currPrimaryHeader_.PayloadLength);
                        if (currCompletedBuffer_ == null)
                        {
                            lock (completedReceiveBufferList_)
                            {
                                currCompletedBuffer_ = completedReceiveBufferList_.RemoveFromHead();
                            }
                        }
                        do
                        {
                            IByteBuffer consumptionBuffer = currCompletedBuffer_.ConsumptionBuffer;
                            if (consumptionBuffer.NumberRemaining <= 0)
                            {
                                // Move to the next buffer.
                                FreeReceiveBuffer(currCompletedBuffer_);
                                lock (completedReceiveBufferList_)
                                {
                                    currCompletedBuffer_ = completedReceiveBufferList_.RemoveFromHead();
                                }
                                consumptionBuffer = currCompletedBuffer_.ConsumptionBuffer;
                            }
                            int position = consumptionBuffer.Position;
                            consumptionBuffer.Read(payloadBuffer);
                            lock (receivedBytesCountLock_)
                            {
                                // The count drops by exactly the bytes Read moved past, measured
                                // by the change in Position, since a single Read may take less
                                // than the payload needs.
                                totalReceiveBytesCompleted_ -= (consumptionBuffer.Position - position);
                            }
                        } while (payloadBuffer.NumberRemaining > 0);
                        // Rewound so dispatch reads the payload from its start.
                        payloadBuffer.Rewind();
                    }
                    else
                    {
                        payloadBuffer = null;
                    }
                    // Dispatch runs under receivedDataParseLock_, so a slow listener holds up
                    // parsing of every later packet on this connection.
                    DispatchDataPacket(currPrimaryHeader_, payloadBuffer);

                    // Ready to process the next primary header in the next loop iteration.
                    currPrimaryHeader_ = null;
                }
            }
        }

        private void PostReceive()
        {
            ThrowIfDisposed();

            // Either a pooled buffer or a new one of IoDefaults.DEFAULT_READ_BUFFER_SIZE.
            ReceiveBuffer receiveBuffer = AllocateReceiveBuffer();

            receiveBuffer.State = ReceiveBufferState.Inflight;

            // Posting is synchronized to make sure packets aren't received out of order.
            lock (postReceiveLock_)
            {
                // Added to the inflight list before the receive is posted, so a completion that
                // fires at once finds it there and ordering by posting is kept.
                lock (inflightReceiveBufferList_)
                {
                    inflightReceiveBufferList_.AddToTail(receiveBuffer);
                }
                try
                {
                    // Post an async receive.
                    connection_.Receive(receiveBuffer.IoBuffer, receiveBuffer, true, recvIoCallback_);
                }
                catch (System.Exception ex)
                {
                    FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.PostReceive",
                        "XMS_JFAP_27", this);
                    lock (inflightReceiveBufferList_)
                    {
                        inflightReceiveBufferList_.Remove(receiveBuffer);
                    }
                    // The buffer is returned to the pool before the connection is invalidated.
                    FreeReceiveBuffer(receiveBuffer);
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "PostReceive(): Caught exception posting receive: " + ex);

                    Invalidate(false, ex);
                }
            }
        }

        // Dispatch primary header.
        private void DispatchDataPacket(
            PrimaryHeader ph, IByteBuffer dataBuffer)
        {
            if (Tr.isDebugEnabled(tc))
            {
                string txt = string.Format("DispatchDataPacket(): Processing segment {0} ({1}).",
                    ph.SegmentType, ((byte)(ph.SegmentType)).ToString("D"));
                Tr.Debug(tc, txt);
            }

            // Segment types that are not known are dropped without any trace.
            if (SegmentHelpers.IsKnown(ph.SegmentType))
            {
                // Reserved types are connection-level and are handled without a conversation
                // header.
                if (SegmentHelpers.IsReserved(ph.SegmentType))
                {
                    switch (ph.SegmentType)
                    {
                        // Connection management messages.
                        case JFAPSegmentType.HeartBeatRequest:
                            ProcessHeartbeat();
                            break;

                        case JFAPSegmentType.HeartBeatResponse:
                            ProcessHeartbeatResponse();
                            break;

                        case JFAPSegmentType.SegmentStart:
                            ProcessSegmentStart(ph, dataBuffer);
                            break;

                        case JFAPSegmentType.SegmentMiddle:
                            ProcessMultiSegmentData(ph, dataBuffer);
                            break;

                        case JFAPSegmentType.SegmentEnd:
                            ProcessMultiSegmentData(ph, dataBuffer);
                            break;

                        case JFAPSegmentType.LogicalClose:
                            ProcessLogicalClose();
                            break;

                        case JFAPSegmentType.Ping:
                            ProcessPing();
                            break;

                        case JFAPSegmentType.PingResponse:
                            ProcessPingResponse();
                            break;

                        case JFAPSegmentType.PhysicalClose:
                            ProcessPhysicalClose();
                            break;

                        default:
                            ProcessUnknownReservedSegment(ph.SegmentType);
                            break;
                    }
                }
                else
                {
                    // Other types carry a conversation header at the front of the payload.
                    ConversationHeader convHdr = new ConversationHeader(dataBuffer);
                    DispatchConversationDataPacket(ph, convHdr, dataBuffer);
                }
            }
        }

        // DispatchData Packet implementation, fn must process the package.
        protected bool DispatchConversationDataPacket(PrimaryHeader primaryHdr, ConversationHeader convHdr, IByteBuffer payloadBuffer)
        {
            // Find the valid conversation for the id.
            ConversationTableEntry entry = (ConversationTableEntry)conversations_[convHdr.Id];
            // Returns true whenever the conversation is known, even if it has no listener or the
            // listener throws.
            if (entry != null)
            {
                IConversationReceiveListener receiveListener = entry.recvListener;

                // Only process conversations that have someone listening. Throw the rest on the floor.
                if (receiveListener != null)
                {
                    try
                    {
                        // Pass in exchange id null for now
                        receiveListener.OnNewData(payloadBuffer, primaryHdr.SegmentType, 
                                convHdr.RequestNumber, primaryHdr.Priority, entry.conversation, 
                                primaryHdr.PooledStorage,primaryHdr.Exchange, null);
                    }
                    catch (System.Exception ex)
                    {
                        // Listener exceptions are logged and swallowed so the receive thread keeps
                        // running.
                        FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.DispatchConversationDataPacket",
                            "XMS_JFAP_18", this);
                        // We have to ignore this error so as not to blow the JFAP thread...
                    }
                }
                return true;
            }
            return UnknownConversationHandler(primaryHdr, convHdr, payloadBuffer);
        }

        // Common re-usable close connection code.
        protected void PhysicalClose(bool notifyPeer, bool fromDispose)
        {
            try
            {
                if (Tr.isEntryEnabled(tc))
                {
                    Tr.Entry(tc, "PhysicalClose()");
                }
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "PhysicalClose(): notifyPeer = " + notifyPeer);
                }

                // Change state to closed and remember if it was open
                stateChangeLock_.AcquireWriterLock(-1);
                // True for both Open and Invalidating, so the call made from Invalidate still does
                // the close work, while any later call finds Closed and does nothing.
                bool openBeforeClose = (state_ != ConnectionState.Closed);
                state_ = ConnectionState.Closed;
                stateChangeLock_.ReleaseWriterLock();

                if (openBeforeClose)
                {
                    // Send a notify close control message to the server if required.
                    // Wait for it to be sent before calling Connection destructor.
                    if (notifyPeer)
                    {
                        // The PhysicalClose segment carries a single byte of value 1.
                        IByteBuffer out_payload = ByteBufferFactory.Instance.Make(1);
                        out_payload.Write((byte) 1);
                        out_payload.Flip();

                        ManualResetEvent notifyCloseSendComplete = new ManualResetEvent(false);
                        ushort requestNumber = 0;
                        SendCompleteListener request_ref = new SendCompleteListener(notifyCloseSendComplete);

                        try
                        {
                            new Request(new IByteBuffer[] { out_payload }, JFAPSegmentType.PhysicalClose,
                                requestNumber, IoPriority.MsgHighMinusOne,
                                request_ref, 0, true, null);
                            // Waits at most 7 milliseconds for the close notification to be sent,
                            // then carries on whether or not it was.
                            notifyCloseSendComplete.WaitOne(7, false);

                            if (fromDispose)
                            {
                                // When disposing, the sender queue is closed after the close
                                // notification.
                                sender_.Queue.Close(true);
                            }
                        }
                        catch (SIException ex)
                        {
                            FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.PhysicalClose",
                                "XMS_JFAP_25", this);
                            if (Tr.isDebugEnabled(tc))
                            {
                                Tr.Debug(tc, "PhysicalClose(): Caught SIException: " + ex);
                            }
                        }
                    }
                    else
                    {
                        // Without notifying the peer, the sender queue is closed at once.
                        sender_.Queue.Close(true);

                    }
                    // Every path waits for the sender queue to finish closing before the
                    // underlying connection is closed below.
                    sender_.Queue.WaitForCloseToComplete();

                    //
                    // Else we close it and cast away all the comms resources.
                    //
                    connection_.Close();
                    // The listener is cleared after its one notification; Invalidate checks the
                    // same field afterwards, so it is not told twice.
                    if (closeListener_ != null)
                    {
                        try
                        {
                            closeListener_.ConnectionClosed(attachment_);
                        }
                        catch (System.Exception ex)
                        {
                            FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.PhysicalClose",
                                "XMS_JFAP_26", this);
                            if (Tr.isDebugEnabled(tc))
                                Tr.Debug(tc, "PhysicalClose(): Exception " + ex);
                       }
                        // One off notification of attached object's eminent demise...
                        closeListener_ = null;
                    }
                } // End of Physically closed previously.
            } // End of try
            finally
            {
                if (Tr.isEntryEnabled(tc))
                {
                    Tr.Exit(tc, "PhysicalClose()");
                }
            }
        }

        //
        // Invalidate the connection. It shouldn't be used after this. Mark the connection as closed and call
        // the closeHandler to notify the rest of the client code.
        //
        internal virtual void Invalidate(bool notifyPeer, System.Exception exception)
        {
            try
            {
                if (Tr.isDebugEnabled(tc))
                    Tr.Entry(tc, "Invalidate()");
                //
                // Lock against any changes to the state of this connection
                // while we're processing the close handler.
                //
                stateChangeLock_.AcquireWriterLock(-1);
                // Only the first caller moves Open to Invalidating and does the wakeup and close;
                // later callers skip straight to the listener check.
                bool openBeforeClose = (state_ == ConnectionState.Open);
                if (openBeforeClose)
                {
                    // Change state to invalidated while holding the lock so that anyone came in afterwards
                    // to try to set the state to Closed (like DispatchCloseConnectionMessage or
                    // CloseConnection) will not do anything.
                    state_ = ConnectionState.Invalidating;
                }
                stateChangeLock_.ReleaseWriterLock();

                if (openBeforeClose)
                {
                    // Send an SIConnectionLostException to all the conversations. No more data will be sent on this connection.
                    JFAPConnectionBrokenException jcbe = new JFAPConnectionBrokenException("Invalidate()", exception);
                    // Conversations are told of the failure before the physical close, while the
                    // table still holds them.
                    WakeupAllConversationsWithException(jcbe, true);

                    // Cancel all pending sends, close the sender
                    PhysicalClose(notifyPeer, false);
                }

                // Runs whether or not this call changed the state; after the first notification
                // the field is null, so this does nothing.
                if (closeListener_ != null)
                {
                    try
                    {
                        closeListener_.ConnectionClosed(attachment_);
                    }
                    catch (System.Exception ex)
                    {
                        FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.Invalidate",
                            "XMS_JFAP_19", this);
                        if (Tr.isDebugEnabled(tc))
                            Tr.Debug(tc, "Invalidate(): Exception " + ex);
                    }
                    // One off notification of attached object's eminent demise...
                    closeListener_ = null;
                }
            } // End of try
            finally
            {
                if (Tr.isDebugEnabled(tc))
                    Tr.Exit(tc, "Invalidate()");
            }
        }

        /// <summary>
        /// Empty in this class; receives reassembled messages that no conversation handled.
        /// </summary>
        protected void UnhandledConversationPacket(PrimaryHeader primaryHeader, ConversationHeader convHdr, IByteBuffer payloadBuffer)
        {
        }

        // Send an exception to all attached conversations.
        // A normal condition where this is called is when a physical
        // close message is received from the remote connection.
        protected void WakeupAllConversationsWithException(SIConnectionLostException exception,
            bool deliverToDefaultConversationReceiveListener)
        {
            // Throws if the connection is already disposed.
            try
            {
                if (Tr.isEntryEnabled(tc))
                    Tr.Entry(tc, "WakeupAllConversationsWithException()");

                ThrowIfDisposed();

                // Iterate over all the conversations, telling each one that its connection
                // has been closed... Note that we can't just wake them up inside the loop
                // since it is not inline and a seperate thread invoking this close could
                // interfere with the enumeration/deletion in the loop.

                // Protect against concurrent new/close conversation while we traverse.
                lock (conversations_.SyncRoot)
                {
                    // Entries are copied before any conversation is invalidated, so invalidation
                    // cannot disturb the enumeration.
                    IDictionaryEnumerator all_conversations_enum = conversations_.GetEnumerator();

                    ArrayList all_conversations_list = new ArrayList();
                    while (all_conversations_enum.MoveNext())
                    {
                        all_conversations_list.Add(all_conversations_enum.Value);
                    }

                    for (int x = 0; x < all_conversations_list.Count; x++)
                    {
                        // Note - when the conversation receives this error it is expected to do any necessary invalidation
                        // of its state. This could include physically closing the connection and removing itself from the
                        // table of conversations in the JFAPConnection - however there is no guarantee that this will happen,
                        // and in some cases it might be useful to keep the connection intact during this time. Therefore to
                        // cover all bases, we will call close on all the conversations that were in the connection.

                        ((ConversationImpl)((ConversationTableEntry) all_conversations_list[x]).conversation).Invalidate(exception);
                        if (this is JFAPClientConnection)
                        {
                            // For client connections the tracker is notified once per
                            // conversation.
                            ClientConversationFactory.Instance.tracker_.CloseConversationHandler(this, null);
                        }
                    }
                    // Afterwards no conversation is reachable by id on this connection.
                    conversations_.Clear();
                }
            } // End of try
            finally
            {
                if (Tr.isEntryEnabled(tc))
                    Tr.Exit(tc, "WakeupAllConversationsWithException()");
            }
        }


        /////////////////////////////////////////////////////////////////////////////////////////////////////
        // Non-Public
        ///////////////////////////////////
        // Instance variables
        //

        // IO callback registration.
        private IoCompletionCallback recvIoCallback_;
        private IoCompletionCallback sendIoCallback_;

        // Attachment points for connection object.
        // May be used by server transport level code to help it identify the connection.
        private object attachment_;

        // Keep track of the number of packets received.
        private int packetsReceivedCounter_;
        /// <summary>
        /// Last packet count seen by the liveliness check, and how many consecutive ticks saw no
        /// change.
        /// </summary>
        private int lastPacketCounterObserved_;
        private int numPeriodsOfNoChange_;

        // Status of connection hertbeat.
        private const int HEARTBEAT_DISABLED                =  0;
        private const int DEFAULT_TIMER_DUETIME             =  1000;
        private const int DEFAULT_TIMER_PERIOD              =  1000;
        /// <summary>
        /// 1 while a heartbeat request is unanswered, otherwise 0; read and written only with
        /// Interlocked.
        /// </summary>
        private int awaitingHeartbeatResponse_;
        private TimeSpan currentHeartbeatResponseTimeout_;
        private DateTime heartbeatReqSentTime_;

        // Liveliness check timer.
        private System.Threading.Timer livelinessTimer_;

        // Send performance mods.
        private const int MAX_POOLED_SEND_REQUESTS = 10;
        private ObjectPool sendRequestPool_;

        // SICoreConnection to invalidate on closure.
        private IConnectionClosedListener closeListener_;

        // List of i/o buffers for inprocess (but possibly completed) receives.
        private ReceiveBufferList inflightReceiveBufferList_ = new ReceiveBufferList();

        // List of i/o buffers for receives that have succeeded and completed.
        private ReceiveBufferList completedReceiveBufferList_ = new ReceiveBufferList();

        // Keep track of how much data is in the completed buffers.
        private readonly object receivedBytesCountLock_ = new object();
        /// <summary>
        /// Bytes in completed buffers not yet consumed; guarded by receivedBytesCountLock_.
        /// </summary>
        private int totalReceiveBytesCompleted_ = 0;

        // The next attempt to consume data resumes with this buffer list element.
        private ReceiveBuffer currCompletedBuffer_ = null;
        // The next attempt to process data resumes with this primary header.
        private PrimaryHeader currPrimaryHeader_ = null;
        static private PoolManager receiveBufferPoolManager_;

        // Table of conversations on this connection.
        internal Hashtable conversations_;

        // Connection object that is wrapped by this JFAP connection
        // to provide communication with another JFAP endpoint.
        private IBM.XMS.Comms.IConnection connection_;

        // Object to handle send throughput.
        private ISender sender_;

        // Lock for parsingData
        private readonly object receivedDataParseLock_ = new object();

        // Generator for the next packet number.
        private PacketNumberGenerator receivePacketNumberGenerator_ = new PacketNumberGenerator();

        // Enforce one multi segment receive per priority.
        private InflightMultiSegmentReceiveEntry[] inflightMultiSegmentReceives =
            new InflightMultiSegmentReceiveEntry[16];

        // Receive buffer pool.
        private const int MAX_RECEIVE_BUFFER_POOL_SIZE = 10;
        private static int NUM_RECEIVE_BUFFER_POOLS;

        /// <summary>
        /// Non-zero once Dispose has started.
        /// </summary>
        private int disposed_;

        /// <summary>
        /// Starts at 0, so the first conversation id is 1.
        /// </summary>
        private int nextConversationIdGenerator_;

        // Lock for synchronizing calls to PostReceive
        private readonly object postReceiveLock_ = new object();

        /// <summary>
        /// Number of conversations; a value of 0 makes the next conversation primary.
        /// </summary>
        private int conversationCount_;

        /// <summary>
        /// 1 once StartReceive has begun receiving.
        /// </summary>
        private int receiving_;
        /// <summary>
        /// 1 while a liveliness check is running, so overlapping timer calls return at once.
        /// </summary>
        private int timerFuncBusy_;

        #region ConversationTableEntry
        /// <summary>
        /// Listeners are null until RegisterConversationCallbacks sets them.
        /// </summary>
        private sealed class ConversationTableEntry
        {
            public IConversation conversation;
            public IConversationReceiveListener recvListener;
            public ISendListener sendListener;
        };
        #endregion ConversationTableEntry

        // Check that this object isn't already disposed,
        private void ThrowIfDisposed()
        {
            if (disposed_ != 0)
            {
                if (Tr.isDebugEnabled(tc))
                    Tr.Debug(tc, "ThrowIfDisposed(): Object disposed, throwing exception.");

                throw new ObjectDisposedException(GetType().FullName);
            }
        }

        private bool IsDisposed
        {
            get
            {
                return disposed_ != 0;
            }
        }

        // Dispose implemententation.
        protected virtual void Dispose(bool disposing)
        {
            // Interlocked makes only the first Dispose, from any thread or the finalizer, do the
            // work.
            if (Interlocked.Increment(ref disposed_) == 1)
            {
                if (disposing)
                {
                    // Dispose timer.
                    livelinessTimer_.Dispose();

                    // Close conversation.
                    lock (conversations_.SyncRoot)
                    {
                        IDictionaryEnumerator convEnumerator = conversations_.GetEnumerator();
                        while (convEnumerator.MoveNext())
                        {
                            IConversation baseConv = ((ConversationTableEntry)convEnumerator.Value).conversation;
                            if (baseConv != null)
                            {
                                baseConv.Close();
                            }
                        }
                        conversations_.Clear();
                    }

                    // Close (cut) connection.
                    PhysicalClose(true, true);
                }
                // Set even when called from the finalizer, where nothing else is touched.
                state_ = ConnectionState.Closed;
            }
        }

        private void HandleIoException(int bytesTransferred, Exception ex)
        {
        }

        // Send a heartbeat request to check that the server is still running.
        private void SendHeartbeatRequest()
        {
            // The timeout is copied at send time so changing HeartbeatTimeout does not alter a
            // request already in flight.
            currentHeartbeatResponseTimeout_ = heartbeatResponseTimeoutTimeSpan_;
            // setting it to 1 lets the callback know heartbeat response needs to checked.
            Interlocked.Exchange(ref awaitingHeartbeatResponse_, 1);

            // The waiting flag is set before sending so a response that arrives at once still
            // finds it set.
            try
            {
                if (Tr.isDebugEnabled(tc))
                    Tr.Debug(tc, "Sending Heartbeat Request to server.");

                // This does cause exceptions if the connection is in the process of closing.
                Send(null, IoPriority.HeartBeat, false, false, JFAPSegmentType.HeartBeatRequest, null, false, null);
                // CheckConnectionLiveliness measures the response timeout from this moment.
                heartbeatReqSentTime_ = System.DateTime.Now;
            }
            catch (SIConnectionLostException ex)
            {
                // This is all that ProcessHeartbeat will ever
                // do in reply, so its harmless at all times to
                // consume this exception.
                FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.SendHeartbeatRequest",
                    "XMS_JFAP_38", this);
            }
            catch(SIConnectionDroppedException ex)
            {
                FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.SendHeartbeatRequest",
                    "XMS_JFAP_38", this);
            }
        }

        // Sends a heartbeat response at the request of the server.
        private void ProcessHeartbeat()
        {
            try
            {
                if (Tr.isEntryEnabled(tc))
                    Tr.Entry(tc, "ProcessHeartbeat()");

                if (Tr.isDebugEnabled(tc))
                    Tr.Debug(tc, "Heartbeat request received from server.");

                try
                {
                    // This always needs to be sent to the remote in case this side has attempted to send a request on
                    // this virtual connection - regardless of the checkConnectionValid=false flag.
                    Send(null, IoPriority.HeartBeat, false, false, JFAPSegmentType.HeartBeatResponse, null, false, null);
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "Heartbeat response sent back to server.");
                }
                catch (SIConnectionLostException ex)
                {
                    FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.ProcessHeartbeat",
                        "XMS_JFAP_28", this);
                    // Failing to answer a heartbeat invalidates the connection.
                    Invalidate(false, ex);
                }
                catch (System.Exception ex)
                {
                    FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.ProcessHeartbeat",
                        "XMS_JFAP_29", this);
                    Invalidate(false, ex);
                }
            }
            finally
            {
                if (Tr.isEntryEnabled(tc))
                    Tr.Exit(tc, "ProcessHeartbeat()");
            }
        }

        // Processes the response to the heartbeat request sent by the client.
        private void ProcessHeartbeatResponse()
        {
            try
            {
                if (Tr.isEntryEnabled(tc))
                    Tr.Entry(tc, "ProcessHeartbeatResponse()");

                // Clears the flag only if it was set, so the response to one request is counted
                // once.
                if (Interlocked.CompareExchange(ref awaitingHeartbeatResponse_, 0, 1) == 1)
                {
                    // Cancel the liveliness timer only if heartbeating has been
                    // disabled since we last enabled it...
                    if (heartbeatInterval_ == HEARTBEAT_DISABLED)
                    {
                        // Checked again under heartbeatLock_ because the interval may be changed
                        // concurrently by HeartbeatInterval.
                        lock (heartbeatLock_)
                        {
                            // Test again under the heartbeat settings change lock.
                            if (heartbeatInterval_ == HEARTBEAT_DISABLED)
                            {
                                // Stop the liveliness timer (disabled hbt).
                                livelinessTimer_.Change(-1, -1);
                            }
                        }
                    }
                }
                else
                {
                    // Received a spurious heartbeat response - this can happen if the server happens
                    // to get a heartbeat from us at the same time as it sent its own request, ending
                    // up with two heartbeat responses for one request...?
                    if (Tr.isDebugEnabled(tc))
                        Tr.Debug(tc, "ProcessHeartbeatResponse(): Suprious hearbeat response.");
                }
            }
            finally
            {
                if (Tr.isEntryEnabled(tc))
                    Tr.Exit(tc, "ProcessHeartbeatResponse()");
            }
        }

        // Process Multi-Segment Data.
        private void ProcessSegmentStart(
            PrimaryHeader primaryHeader, IByteBuffer data)
        {
            ConversationHeader convHdr;
            try
            {
                convHdr = new ConversationHeader(data);
            }
            catch (Exception ex)
            {
                FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.ProcessSegmentStart",
                    "XMS_JFAP_31", this);
                // Header parse failures propagate as SIConnectionLostException;
                // ReceiveIoCompletionCallback catches it and invalidates the connection.
                throw new SIConnectionLostException(ex);
            }
            SegmentStartHeader segStartHdr;
            try
            {
                segStartHdr = new SegmentStartHeader(data);
            }
            catch (Exception ex)
            {
                FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.ProcessSegmentStart",
                    "XMS_JFAP_32", this);
                throw new SIConnectionLostException(ex);
            }
            if (segStartHdr.TotalLength <= 0)
            {
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "ProcessSegmentStart(): Segment start total length error: " +
                        segStartHdr.TotalLength);
                }
                Invalidate(false, new SIConnectionLostException());
            }
            // One reassembly slot per priority, so priority must index into 16 slots and only one
            // message per priority can be reassembled at a time.
            if (inflightMultiSegmentReceives[(int)primaryHeader.Priority] != null)
            {
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "ProcessSegmentStart(): Inflight multi-segment receive already started for " +
                        "priority " + primaryHeader.Priority);
                }
                Invalidate(false, new SIConnectionLostException());
            }

            InflightMultiSegmentReceiveEntry entry = new InflightMultiSegmentReceiveEntry();
            entry.segmentType = segStartHdr.SegmentType;
            entry.convId = convHdr.Id;
            entry.requestNumber = convHdr.RequestNumber;
            entry.totalLength = segStartHdr.TotalLength;
            // The buffer is sized to the whole message length given in the start header.
            entry.buffer = ByteBufferFactory.Instance.Make((int) entry.totalLength);
            // reset the postion to 0 and set the limit to the total length.
            entry.buffer.Position = 0;
            entry.buffer.Limit = (int) entry.totalLength;
            // Set total buffered = buffer.position.
            entry.buffer.Write(data);
            // totalBuffered begins as the bytes copied from the start segment.
            entry.totalBuffered = entry.buffer.Position;
            inflightMultiSegmentReceives[(int) primaryHeader.Priority] = entry;
        }

        private void ProcessMultiSegmentData(
            PrimaryHeader primaryHeader, IByteBuffer data)
        {
            ConversationHeader convHdr;
            try
            {
                convHdr = new ConversationHeader(data);
            }
            catch (Exception ex)
            {
                FFDCFilter.ProcessException(ex, "IBM.XMS.SIB.JFAP.JFAPConnection.ProcessMultiSegmentData",
                    "XMS_JFAP_30", this);
                Invalidate(false, new SIConnectionLostException(ex));
                return;
            }

            // Find the entry for this message and ensure its the same.
            // Note - this assumes that the exchanges are fully interleaved across
            // the priorities - only an up to 64K limitation on concurrently sent
            // full messages is imposed on the client...
            InflightMultiSegmentReceiveEntry entry = inflightMultiSegmentReceives[(int) primaryHeader.Priority];
            if (inflightMultiSegmentReceives[(int) primaryHeader.Priority] == null)
            {
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "ProcessMultiSegmentData(): Inflight multi-segment receive entry NOT found for priority " +
                        primaryHeader.Priority);
                }
                Invalidate(false, new SIConnectionLostException());
                return;
            }
            if (convHdr.Id != entry.convId)
            {
                if (Tr.isDebugEnabled(tc))
                {
                    string txt =
                        string.Format("ProcessMultiSegmentData(): Conversation header id ({0}) doesn't match " +
                            "multi-segment entry {1}", convHdr.Id, entry.convId);
                    Tr.Debug(tc, txt);
                }
                Invalidate(false, new SIConnectionLostException());
                return;
            }
            if (convHdr.RequestNumber != entry.requestNumber)
            {
                if (Tr.isDebugEnabled(tc))
                {
                    string txt =
                        string.Format("ProcessMultiSegmentData(): Conversation header request number ({0}) " +
                            "doesn't match multi-segment entry {1}", convHdr.RequestNumber, entry.requestNumber);
                    Tr.Debug(tc, txt);
                }
                Invalidate(false, new SIConnectionLostException());
                return;
            }
            // Message bytes in this segment are the packet payload minus the conversation header
            // that precedes them.
            int payloadLength = primaryHeader.PayloadLength - ConversationHeader.HeaderLength;
            if (payloadLength <= 0)
            {
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "ProcessMultiSegmentData(): Invalid payload size : " +
                        payloadLength);
                }
                Invalidate(false, new SIConnectionLostException());
                return;
            }
            // A segment that would overflow the space left for the declared total is rejected.
            if (payloadLength > entry.buffer.NumberRemaining)
            {
                if (Tr.isDebugEnabled(tc))
                {
                    Tr.Debug(tc, "ProcessMultiSegmentData(): entry.buffer too small.");
                }
                Invalidate(false, new SIConnectionLostException());
                return;
            }

            // Write data to the entry.
            entry.buffer.Write(data);
            entry.totalBuffered += payloadLength;

            // Example: total 5000, start 2000, middle 2000 gives 4000, which is allowed; an end of
            // 1000 reaches exactly 5000. A middle segment that reaches the total, or an end that
            // misses it, invalidates the connection.
            if (primaryHeader.SegmentType == JFAPSegmentType.SegmentMiddle)
            {
                // Check for overflow.
                if (entry.totalBuffered >= entry.totalLength)
                {
                    if (Tr.isDebugEnabled(tc))
                    {
                        Tr.Debug(tc, "ProcessMultiSegmentData(): Segment is Middle and entry.Buffer is full.");
                    }
                    Invalidate(false, new SIConnectionLostException());
                    return;
                }
            }
            else
            {
                // Remove entry.
                inflightMultiSegmentReceives[(int) primaryHeader.Priority] = null;

                // Process full message.
                if (entry.totalBuffered != entry.totalLength)
                {
                    if (Tr.isDebugEnabled(tc))
                    {
                        string txt = string.Format("ProcessMultiSegmentData(): SegmentEnd received and " +
                            "entry.totalBuffered ({0}) != entry.totalLength ({1}).", entry.totalBuffered, entry.totalLength);
                        Tr.Debug(tc, txt);
                    }
                    Invalidate(false, new SIConnectionLostException());
                    return;
                }
                // Rewound so the listener reads the message from its start.
                entry.buffer.Rewind();

                // Pass on a modified primary header - its segment type is that which was used to start this message's entry,
                // not the segment type found in the header grabbed above.
                primaryHeader.SegmentType = entry.segmentType;

                // Inspect the conversation header to find the right processor for this message...
                if (!DispatchConversationDataPacket(primaryHeader, convHdr, entry.buffer))
                {
                    UnhandledConversationPacket(primaryHeader, convHdr, entry.buffer);
                }
            }
        }

        // Handles a logical close sent by the peer.
        private void ProcessLogicalClose()
        {
            // Logical close, ping and physical close segments from the peer are only traced.
            UnimplementedSegmentHandler(JFAPSegmentType.LogicalClose);
        }

        // Handles a ping request from the peer.
        private void ProcessPing()
        {
            UnimplementedSegmentHandler(JFAPSegmentType.Ping);
        }

        // Handles a ping response from the peer.
        private void ProcessPingResponse()
        {
            UnimplementedSegmentHandler(JFAPSegmentType.PingResponse);
        }

        private void ProcessPhysicalClose()
        {
            UnimplementedSegmentHandler(JFAPSegmentType.PhysicalClose);
        }

        private void ProcessUnknownReservedSegment(JFAPSegmentType seg)
        {
            UnimplementedSegmentHandler(seg);
        }

        // Handler for all segments that have not been implemented yet in the client.
        private static void UnimplementedSegmentHandler(JFAPSegmentType seg)
        {
            if (Tr.isDebugEnabled(tc))
            {
                string txt = string.Format("Handler for segment {0} = {1} is NOT implemented.",
                    seg, ((byte)seg).ToString("D"));
                Tr.Debug(tc, txt);
            }
        }

        // Called from the liveliness check timer.
        private void CheckConnectionLiveliness(object state)
        {
            try
            {
                if (Tr.isEntryEnabled(tc))
                    Tr.Entry(tc, "CheckConnectionLiveliness()");

                // If we are already in a call to this function do not start another one - it is possible
                // on some of the devices supported by MQ that the timer function is invoked more than once.
                if (Interlocked.CompareExchange(ref timerFuncBusy_, 1, 0) != 0)
                {
                    return;
                }

                // We are waiting for a response from earlier sent heartbeat
                // request, check to see if its timed out.
                if (Interlocked.CompareExchange(ref awaitingHeartbeatResponse_, 1, 1) == 1)
                {
                    // If there is nothing to send in heartbeatTimeout seconds the connection is deemed not-alive.
                    if (System.DateTime.Now - heartbeatReqSentTime_ > currentHeartbeatResponseTimeout_)
                    {
                        // Timed out: the peer is treated as gone and the connection is
                        // invalidated.
                        if (Tr.isDebugEnabled(tc))
                        {
                            Tr.Debug(tc, "CheckConnectionLiveliness(): Heartbeat Request timed out!");
                        }
                        // Ok, we give up trying to talk to the server and invalidate the connection.
                        Invalidate(false, new JFAPConnectionBrokenException("Heartbeat timed out."));
                    }
                }
                else
                {
                    // No heartbeat pending, has anything been received from the peer in the
                    // last heartbeatInterval seconds. If so, send a heartbeat request to check
                    // that the peer hasn't gone down.

                    int currentPacketCounter = packetsReceivedCounter_;
                    // Any packet received since the last tick resets the quiet-period count.
                    if (currentPacketCounter != lastPacketCounterObserved_)
                    {
                        lastPacketCounterObserved_ = currentPacketCounter;
                        numPeriodsOfNoChange_ = 0;
                    }
                    else
                    {
                        // No change has been observed, increase the counter.
                        if ((timerPeriod_ * (++numPeriodsOfNoChange_)) >= heartbeatIntervalms_)
                        {
                            // Example: with a 1000 ms period and a 60 s interval, the request goes
                            // out on the 60th tick with no new packets. From then on ticks check
                            // the response timeout instead.
                            SendHeartbeatRequest();
                        }
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref timerFuncBusy_, 0);

                if (Tr.isEntryEnabled(tc))
                    Tr.Exit(tc, "CheckConnectionLiveliness()");
            }
        }

        public ConversationImpl GetConversationById(int id)
        {
            // Keys are boxed ushort values; a boxed int never equals a boxed ushort, so the id
            // must be cast. An id above 65535 wraps, e.g. 65537 becomes 1.
            ConversationTableEntry entry = (ConversationTableEntry)conversations_[(ushort)id];
            return (entry == null) ? null : (ConversationImpl)entry.conversation;
        }

        internal void RemoveConversationById(ushort id)
        {
            if (Tr.isEntryEnabled(tc)) Tr.Debug(tc, "RemoveConversationById:" + id);
            conversations_.Remove(id);
            if (Tr.isEntryEnabled(tc)) Tr.Debug(tc, "PMR:Conversationcount after removing the ID is " + conversations_.Count);
        }

        #region Pool-manager-handlers
        private static IPool CreateReceiveBufferPool(string name, object context)
        {
            return new ObjectPool(name, MAX_RECEIVE_BUFFER_POOL_SIZE, null);
        }

        private static void FreeReceiveBuffer(ReceiveBuffer receiveBuffer)
        {
            // A buffer the pool manager will not take has its I/O buffer released instead.
            if (receiveBufferPoolManager_.Checkin(receiveBuffer) == false)
            {
                receiveBuffer.IoBuffer.Release();
            }
        }

        private static ReceiveBuffer AllocateReceiveBuffer()
        {
            // Null when no pooled buffer is free, so a new one is made.
            ReceiveBuffer ret = (ReceiveBuffer)receiveBufferPoolManager_.Checkout();
            if (ret == null)
            {
                ret = new ReceiveBuffer(ByteBufferFactory.Instance.Make(IoDefaults.DEFAULT_READ_BUFFER_SIZE));
            }
            return ret;
        }
        #endregion
    }
}
