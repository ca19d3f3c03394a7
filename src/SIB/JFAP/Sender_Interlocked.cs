/*
 * Moves outgoing JFAP data from callers onto an IConnection. AsyncSendHandler puts a SendRequest
 * on a priority queue and tries to drain it on the calling thread. Whichever thread wins two
 * interlocked flags dequeues SendPacket objects, which write their headers with the next packet
 * number and pass header and payload buffers to the connection. A static 100 ms timer walks a
 * global list of live senders and queues pool work for any queue left undrained, and Suspend
 * pauses draining until a pool thread resumes it. RequestTable maps request ids to pooled listener
 * entries, and SendCompleteListener turns a send outcome into a signalled event.
 */
namespace IBM.XMS.SIB.JFAP
{
   using System;
   using System.Collections;
   using IBM.XMS.Util;
   using IBM.XMS.SIB.JFAP.Packets;
   using IBM.XMS.Comms;
   using IBM.XMS.Core;
   using System.Threading;
   using IBM.XMS.Impl;

   // =================================================================================
   // -------------------------------- PacketNumberGenerator --------------------------
   // =================================================================================
   //! \class PacketNumberGenerator
   //! \brief Generates the next packet number. It's as simple as that!
   //!
   //! Purpose : Each time a packet is sent over the JFAP physical connection, a count
   //! of the number of packets sent is included in the packet header. This class
   //! provides the next packet number, and takes care of wrapping the packet. Packet
   //! numbers range from 0 - 255.
   //! \nosubgrouping
   internal class PacketNumberGenerator
   {
      /// <summary>
      /// Starts at 0. Next returns the current value and then increments it, so calls yield 0, 1,
      /// ..., 255, and in the default unchecked context the byte wraps back to 0 on the 257th call.
      /// Within Sender_Interlocked, Next is reached only by the thread that set sending_ in
      /// DriveQueuedSends.
      /// </summary>
      byte numGen_;

      public byte Next()
      {
         return numGen_++;
      }
   }

   // =================================================================================
   // -------------------------------- RequestTable -----------------------------------
   // =================================================================================
   internal class RequestTable
   {
      /// <summary>
      /// Size passed to the pool of recycled TableEntry objects, so Add can reuse entries freed by
      /// Remove and Clear instead of always allocating.
      /// </summary>
      private const int MAX_POOLED_TABLE_ENTRIES = 10;
      
      private static TraceComponent tc = Tr.Register(typeof(RequestTable), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");    
      /// <summary>
      /// Keys are boxed ushort request ids and values are TableEntry objects. Every access to the
      /// table is made under lock(this).
      /// </summary>
      private Hashtable reqTable_ = new Hashtable();
      private ObjectPool tableEntryPool_ = new ObjectPool("RequestTableEntryPool", MAX_POOLED_TABLE_ENTRIES);

      /// <summary>
      /// Holds the listeners and caller state for one request id. Equality and hash code use only
      /// the id, and the two Reset overloads let a pooled instance be cleared or refilled in place.
      /// </summary>
      private class TableEntry : IRequestTableEntry
      {
         private ushort id_;
         private IReceiveListener recvListener_;
         private ISendListener sendListener_;
         private object state_;

         public TableEntry(ushort id, IReceiveListener receiveListener, ISendListener sendListener, object state)
         {
            id_ = id;
            recvListener_ = receiveListener;
            sendListener_ = sendListener;
            state_ = state;
         }

         public override string ToString()
         {
            return "";
         }

         public override int GetHashCode()
         {
            return id_;
         }

         public override bool Equals(object obj)
         {
             if (obj == this)
             {
                 return true;
             }
            TableEntry entry = obj as TableEntry;

            if (entry != null)
            {
               if (entry.id_ == id_)
               {
                  return true;
               }
            }
            return false;
         }

         public void Reset()
         {
            id_ = 0;
            recvListener_ = null;
            sendListener_ = null;
            state_ = null;
         }

         public void Reset(ushort id, IReceiveListener receiveListener, ISendListener sendListener, object state)
         {
            id_ = id;
            recvListener_ = receiveListener;
            sendListener_ = sendListener;
            state_ = state;
         }

         public IReceiveListener ReceiveListener
         {
             get { return recvListener_; }
         }

         public ISendListener SendListener
         {
             get { return sendListener_; }
         }

         public ushort Id
         {
             get { return id_; }
         }

         public object State
         {
             get { return state_; }
         }
      }

      public RequestTable()
      {
      }

      /// <summary>
      /// Takes a pooled entry if the pool yields one, otherwise builds a new one, then inserts it
      /// under the request id. A null receive listener is rejected before anything is taken from
      /// the pool. A duplicate id makes Hashtable.Add throw ArgumentException; that is recorded
      /// through FFDC, the entry goes back to the pool and an SIException is thrown. Any other
      /// failure is also recorded, the entry is pooled and the exception is rethrown.
      /// </summary>
      public void Add(ushort requestId, IReceiveListener receiveListener, ISendListener sendListener, object state)
      {
         if (receiveListener == null)
         {
            throw new ArgumentNullException("req");
         }
         TableEntry entry = (TableEntry)tableEntryPool_.Remove();

         if (entry == null)
         {
            entry = new TableEntry(requestId, receiveListener, sendListener, state);
         }
         else
         {
            entry.Reset(requestId, receiveListener, sendListener, state);
         }
         // The entry is filled before the lock is taken, so only the hashtable insert itself runs
         // under the lock.
         try
         {
            lock (this)
            {
               reqTable_.Add(requestId, entry);
            }
         }
         catch (ArgumentException e)
         {
            FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.RequestTable.Add", "XMS_JFAP_36", this);
            tableEntryPool_.Add(entry);
            throw new SIException("Request already in table!");
         }
         catch (Exception e)
         {
            FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.RequestTable.Add", "XMS_JFAP_37", this);
            tableEntryPool_.Add(entry);
            throw e;
         }
      }

      /// <summary>
      /// Throws ArgumentException when the id is absent, leaving the table unchanged. Otherwise the
      /// entry is taken out of the table and only then returned to the pool, all under one lock.
      /// </summary>
      public void Remove(ushort requestId)
      {
         lock (this)
         {
            if (!reqTable_.Contains(requestId))
            {
               throw new ArgumentException("RequestTable::Remove() : request (" + requestId.ToString() + ") not contained in table.");
            }

            TableEntry entry = (TableEntry)reqTable_[requestId];

            reqTable_.Remove(requestId);
            tableEntryPool_.Add(entry);
         }
      }

      /// <summary>
      /// Returns null for an unknown id, since the Hashtable indexer yields null for a missing key.
      /// Once the id is removed, the same returned object can be refilled by a later Add.
      /// </summary>
      public IRequestTableEntry Lookup(ushort requestId)
      {
         lock (this)
         {
            return (IRequestTableEntry)reqTable_[requestId];
         }
      }

      /// <summary>
      /// Every entry goes back to the pool before the table is emptied, all under one lock, so no
      /// Add or Lookup sees a half-cleared table.
      /// </summary>
      public void Clear()
      {
         lock (this)
         {
            foreach (TableEntry entry in reqTable_.Values)
            {
               tableEntryPool_.Add(entry);
            }
            reqTable_.Clear();
         }
      }

      /// <summary>
      /// Copies the ids into a new list under the lock and returns an enumerator over that copy.
      /// The caller can then iterate, and even call Remove for each id, without holding the lock or
      /// tripping the Hashtable's modified-during-enumeration check.
      /// </summary>
      public IEnumerator GetIdEnumerator()
      {
         ArrayList keys = null;

         lock (this)
         {
             keys = new ArrayList(reqTable_.Count);

             IDictionaryEnumerator enumerator = reqTable_.GetEnumerator();

             while (enumerator.MoveNext())
             {
                 keys.Add(enumerator.Key);
             }
         }
         return keys.GetEnumerator();
      }
   }

   // =================================================================================
   // -------------------------------- Request ----------------------------------------
   // =================================================================================
   //! \class Request
   //! \brief Associates data with a pending request, including I/O completion information
   //!
   //! 
   internal class Request
   {
      private ISendListener sendListener_;
      private PrimaryHeader priHeader_;
      private ConversationHeader convHeader_;
      /// <summary>
      /// Bytes reserved at the front of every request for the primary and conversation headers.
      /// </summary>
      private static readonly int totalHeaderLen_ = PrimaryHeader.HeaderLength + ConversationHeader.HeaderLength;
      /// <summary>
      /// Slot 0 is the header buffer made in the constructor. The caller's payload buffers follow
      /// from slot 1 in their given order, held by reference rather than copied.
      /// </summary>
      private IByteBuffer[] packetizedData_;
      private object state_;

      /// <summary>
      /// Wraps a single payload buffer. The primary header's payload length counts the bytes
      /// remaining in data at construction plus the conversation header, e.g. 200 bytes remaining
      /// gives 200 + ConversationHeader.HeaderLength. The packet number starts as 0 and is filled
      /// in by Packetize.
      /// </summary>
      public Request(IByteBuffer data, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority, ISendListener sendListener, ushort conversationId, bool pooledBuffers, object state)
      {
         convHeader_ = new ConversationHeader(conversationId, requestNumber);
         sendListener_ = sendListener;
         packetizedData_ = new IByteBuffer[2];
         packetizedData_[1] = data;
         int payloadLength = data.NumberRemaining;
         
         packetizedData_[0] = ByteBufferFactory.Instance.Make(totalHeaderLen_);
         priHeader_ = new PrimaryHeader(payloadLength + ConversationHeader.HeaderLength, priority, (pooledBuffers)? PrimaryHeader.FlagSet.POOLED_STORAGE : PrimaryHeader.FlagSet.NONE, 0, segmentType);
         state_ = state;
      }

      /// <summary>
      /// Same as the single-buffer form, but sums NumberRemaining over every buffer: 100 and 50
      /// bytes remaining give a payload length of 150 + ConversationHeader.HeaderLength. An empty
      /// array yields a request whose payload is just the conversation header.
      /// </summary>
      public Request(IByteBuffer[] data, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority, ISendListener sendListener, ushort conversationId, bool pooledBuffers, object state)
      {
         convHeader_ = new ConversationHeader(conversationId, requestNumber);
         sendListener_ = sendListener;
         
         int numberOfBuffers = data.Length;

         packetizedData_ = new IByteBuffer[numberOfBuffers + 1];
         int payloadLength = 0;

         for (int i = 0; i < numberOfBuffers; i++)
         {
            packetizedData_[i + 1] = data[i];
            payloadLength += data[i].NumberRemaining;
         }
         packetizedData_[0] = ByteBufferFactory.Instance.Make(totalHeaderLen_);
         priHeader_ = new PrimaryHeader(payloadLength + ConversationHeader.HeaderLength, priority, (pooledBuffers) ? PrimaryHeader.FlagSet.POOLED_STORAGE : PrimaryHeader.FlagSet.NONE, 0, segmentType);
         state_ = state;
      }

      public ushort RequestNumber
      {
         get { return convHeader_.RequestNumber; }
      }

      public JFAPSegmentType SegmentType
      {
         get { return priHeader_.SegmentType; }
      }

      public ushort ConversationId
      {
         get { return convHeader_.Id; }
      }

      public IoPriority Priority
      {
         get { return priHeader_.Priority; }
      }

      public ISendListener SendListener
      {
         get { return sendListener_; }
      }

      public bool PooledBufferHint
      {
         get { return priHeader_.PooledStorage; }
      }

      public object State
      {
         get { return state_; }
      }

      /// <summary>
      /// Takes the next packet number and writes the primary header, then the conversation header,
      /// into slot 0. It then rewinds slot 0 so the connection reads the headers from the start.
      /// The returned array is the object's own, not a copy.
      /// </summary>
      public IByteBuffer[] Packetize(PacketNumberGenerator packetNumGen)
      {
         priHeader_.PacketNumber = packetNumGen.Next();
         priHeader_.Write(packetizedData_[0]);
         convHeader_.Write(packetizedData_[0]);
         packetizedData_[0].Rewind();
         return packetizedData_;
      }
   }

   // =================================================================================
   // -------------------------------- SendCompleteListener ---------------------------
   // =================================================================================
   internal class SendCompleteListener : ISendListener
   {
      /// <summary>
      /// Set by whichever of OnSendComplete or OnError runs. The fields below are written before
      /// the event is set, so a thread that waited on the event reads the recorded outcome.
      /// </summary>
      System.Threading.ManualResetEvent completionEvent_;
      int bytesTransferred_;
      JFAPSegmentType segmentType_;
      ushort requestNumber_;
      IoPriority priority_;
      IConversation conversation_;
      bool pooledBufferedHint_;
      /// <summary>
      /// Null after a successful send and set by OnError, so a waiter tells success from failure by
      /// checking Exception.
      /// </summary>
      SIConnectionLostException exception_;
      object state_;

      /// <summary>
      /// The event is supplied by the caller, who waits on it. It is never reset here, so a
      /// ManualResetEvent stays signalled after the first outcome until the caller resets it.
      /// </summary>
      public SendCompleteListener(ManualResetEvent completionEvent)
      {
       if (completionEvent == null) {
         throw new ArgumentNullException("completionEvent");
       }
       completionEvent_ = completionEvent;
      }

      public int BytesTransferred
      {
         get { return bytesTransferred_; }
      }

      public JFAPSegmentType Segment
      {
         get { return segmentType_; }
      }

      public ushort RequestNumber
      {
         get { return requestNumber_; }
      }

      public IoPriority Priority
      {
         get { return priority_; }
      }

      public IConversation Conversation
      {
         get { return conversation_; }
      }

      public bool PooledBufferHint
      {
         get { return pooledBufferedHint_; }
      }

      public object State
      {
         get { return state_; }
      }

      public SIConnectionLostException Exception
      {
         get { return exception_; }
      }

      public void OnSendComplete(int bytesTransferred, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority, IConversation conversation, bool pooledBufferHint, object state)
      {
         bytesTransferred_ = bytesTransferred;
         segmentType_ = segmentType;
         requestNumber_ = requestNumber;
         priority_ = priority;
         conversation_ = conversation;
         pooledBufferedHint_ = pooledBufferHint;
         state_ = state;
         exception_ = null;
         completionEvent_.Set();
      }

      /// <summary>
      /// Records a failed send. Zero bytes and a false pooled-buffer hint are stored whatever
      /// happened, then the event is set just as on success.
      /// </summary>
      public void OnError(SIConnectionLostException exception, JFAPSegmentType segmentType, ushort requestNumber, IoPriority priority, IConversation conversation, object state)
      {
         bytesTransferred_ = 0;
         segmentType_ = segmentType;
         requestNumber_ = requestNumber;
         priority_ = priority;
         conversation_ = conversation;
         pooledBufferedHint_ = false;
         state_ = state;
         exception_ = exception;
         completionEvent_.Set();
      }
   }

   // =================================================================================
   // -------------------------------- Send_InterlockedFactory --------------------------------
   // =================================================================================
   internal class Sender_InterlockedFactory : ISenderFactory
   {
       static Sender_InterlockedFactory instance_ = new Sender_InterlockedFactory();
       static public Sender_InterlockedFactory Instance
       {
         get { return instance_; }
       }

      /// <summary>
      /// Each call builds a new Sender_Interlocked, which registers itself on the global active
      /// list and so starts the watchdog timer if it is the first.
      /// </summary>
      public ISender Make(IConnection connection)
      {
         return new Sender_Interlocked(connection);
      }
   }

   // =================================================================================
   // -------------------------------- Send_Interlocked -------------------------------
   // =================================================================================
   internal class Sender_Interlocked : ISender
   {
      private static TraceComponent tc = Tr.Register(typeof(Sender_Interlocked), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");    
      private SendQueue queue_ = new SendQueue(16); // One queue, order by priority
      /// <summary>
      /// Shared by every sender. It is created disabled in the static constructor, started when the
      /// first sender joins the active list and stopped when the last one leaves.
      /// </summary>
      static private System.Threading.Timer checkSendersWatchdogTimer_ = null;
       
      /// <summary>
      /// Milliseconds before the first watchdog tick and between ticks, passed to Timer.Change.
      /// </summary>
      private const int WATCHDOG_TIME_DUETIME = 100;
      private const int WATCHDOG_TIMER_PERIOD = 100;
      private static TimerCallback checkSendersTimerCallback_ = new TimerCallback(CheckSendersTimerHandler);
       
      private PacketNumberGenerator pktNumGen = new PacketNumberGenerator();

      // Sender instances end up on a global list which is
      // scanned periodically to check that bytes are moving
      // over the network
      static private WaitCallback resumeCallback_ = new WaitCallback(ResumeWorkerFunc);
      static private WaitCallback tryDriveQueuedSendsCallback_ = new WaitCallback(TryDriveQueuedSendsHandler);
      static private Sender_Interlocked activeSenderList_ = null;
       
      /// <summary>
      /// Links of the doubly linked active list headed by activeSenderList_, changed only under
      /// lock(typeof(Sender_Interlocked)).
      /// </summary>
      private Sender_Interlocked next_;
      private Sender_Interlocked prev_;
      private IoCompletionCallback sendCompleteCallback_;
      private IoCompletionCallback sendCompleteClientCallback_;
      /// <summary>
      /// Set by Suspend(true); while it is set, DriveQueuedSends stops before its next dequeue.
      /// Only ResumeWorkerFunc clears it.
      /// </summary>
      private int suspended_;
      /// <summary>
      /// Set while one thread is inside the draining loop of DriveQueuedSends, so a second caller
      /// returns at once. ResumeWorkerFunc waits for it to be clear before resuming.
      /// </summary>
      private int sending_;
      /// <summary>
      /// Claimed by TryToDriveQueuedSends with an exchange and released in the finally block of
      /// DriveQueuedSends. KickStartQueuedSends skips senders whose lock is held.
      /// </summary>
      private int sendLock_ = 0;
      private int numSendsOutstanding_ = 0;
      private IConnection conn_;
      /// <summary>
      /// Set once a terminating packet has been dequeued. After that, DriveQueuedSends returns at
      /// once and the watchdog no longer queues work for this sender.
      /// </summary>
      private bool terminated_ = false;
      /// <summary>
      /// Stops the watchdog from queuing a second pool work item while one is pending. It is
      /// cleared by TryDriveQueuedSendsHandler after its drain.
      /// </summary>
      private bool workItemQueued_ = false;

      /// <summary>
      /// A thread calling AsyncSendHandler sends at most this many packets before returning, and
      /// the rest wait for the watchdog's pool work or a resume. E.g. with 5 packets queued, the
      /// caller sends 3 and the other 2 wait for the next tick.
      /// </summary>
      private const int MAX_SENDS_PER_USER_THREAD = 3;

      static Sender_Interlocked()
      {
         // A due time of Infinite leaves the timer disabled until AddToActiveSenderList starts it.
         checkSendersWatchdogTimer_ = new Timer(checkSendersTimerCallback_, null, Timeout.Infinite, 0);
      }

      /// <summary>
      /// Wires the private completion callback used by AsyncSendHandler and puts the sender on the
      /// active list, so the watchdog visits it from then on.
      /// </summary>
      public Sender_Interlocked(IConnection conn)
      {
        if (conn == null) {
          throw new ArgumentNullException("conn");
        }
        sendCompleteCallback_ = new IoCompletionCallback(AsyncSendComplete);
        conn_ = conn;
        AddToActiveSenderList(this);
      }

      /// <summary>
      /// Pushes the sender on the head of the list under the type lock. The timer handler takes the
      /// same lock, so a tick never sees a half-linked list.
      /// </summary>
      private static void AddToActiveSenderList(Sender_Interlocked sender)
      {
         lock (typeof(Sender_Interlocked))
         {
            // If list is empty..
            bool start = (activeSenderList_ == null);

            sender.next_ = activeSenderList_;
            activeSenderList_ = sender;
            if (sender.next_ != null)
            {
               sender.next_.prev_ = sender;
            }
            
            // If list was empty and we add to the list start the watchdog
            if (start)
            {
               checkSendersWatchdogTimer_.Change(WATCHDOG_TIME_DUETIME, WATCHDOG_TIMER_PERIOD);
            }
         }
      }

      /// <summary>
      /// Unlinks the sender under the type lock, whether it is the head or further along, and
      /// leaves the sender's own links as they were. DriveQueuedSends calls this when a terminating
      /// packet is sent.
      /// </summary>
      private static void RemoveFromActiveSenderList(Sender_Interlocked sender)
      {
         lock (typeof(Sender_Interlocked))
         {
            if (activeSenderList_ == sender)
            {
               activeSenderList_ = sender.next_;
               if (sender.next_ != null)
               {
                  sender.next_.prev_ = null;
               }
            }
            else
            {
               sender.prev_.next_ = sender.next_;
               if (sender.next_ != null)
               {
                  sender.next_.prev_ = sender.prev_;
               }
            }

            // If removing the last sender from the list stop the watchdog
            if (activeSenderList_ == null)
            {
               checkSendersWatchdogTimer_.Change(Timeout.Infinite, Timeout.Infinite);
            }
         }
      }

      /// <summary>
      /// Runs on a pool thread queued by setting Suspend to false. CompareExchange with equal
      /// comparand and value acts as an atomic read. It spins, yielding with Sleep(0) after each
      /// thousand checks, until no drive is in progress. It then clears suspended_ by
      /// compare-exchange and, if that succeeded, drains the whole queue on this worker thread. If
      /// suspended_ is already clear, another resume has won and it returns.
      /// </summary>
      private static void ResumeWorkerFunc(object state)
      {
         // state is the sender which is suspended ..
         Sender_Interlocked sender = (Sender_Interlocked) state;

         while (true)
         {
            for (int i = 0; i < XMSC.ONE_THOUSAND; i++)
            {
               if (Interlocked.CompareExchange(ref sender.suspended_, XMSC.I_ONE, XMSC.I_ONE) == XMSC.I_ONE)
               {
                  if (Interlocked.CompareExchange(ref sender.sending_, XMSC.I_ZERO, XMSC.I_ZERO) == XMSC.I_ZERO)
                  {
                     // If suspended_ was 1, now is 0
                     if (Interlocked.CompareExchange(ref sender.suspended_, XMSC.I_ZERO, XMSC.I_ONE) == XMSC.I_ONE)
                     {
                        sender.TryToDriveQueuedSends(true);

                        // We have finished off what was queued .. time to exit
                        return;
                     }
                  }
               }
               else
               {
                  // suspended was not 1, it was 0
                  return;
               }
            }
            Thread.Sleep(0);
         }
      }

      // This routine sends queued data until the queue is exhausted.
      // This is done by its existing thread, e.g. it does not off the
      // sends over to a worker thread - the thread that was called in, for
      // example, an I/O complete Handler
      private int DriveQueuedSends(bool calledOnWorkerThread)
      {
          // Only one thread drains at a time. If sending_ was already set, another thread is in
          // the loop and will keep going, so this call sends nothing and returns 0.
          if (Interlocked.CompareExchange(ref sending_, XMSC.I_ONE, XMSC.I_ZERO) == XMSC.I_ONE)
          {
              return XMSC.I_ZERO;
          }

          if (terminated_)
          {
              return XMSC.I_ZERO;
          }

          try
          {
              int numSends = XMSC.I_ZERO;

              // On a worker thread the loop runs until the queue is empty or suspension is seen.
              // On a user thread it also stops after MAX_SENDS_PER_USER_THREAD sends.
              while (calledOnWorkerThread || !calledOnWorkerThread && numSends < MAX_SENDS_PER_USER_THREAD)
              {
                  // Suspension is checked before every dequeue, so Suspend(true) takes effect
                  // between packets.
                  if (Interlocked.CompareExchange(ref suspended_, XMSC.I_ONE, XMSC.I_ONE) == XMSC.I_ONE)
                  {
                      break;
                  }

                  SendPacket request = queue_.Dequeue();

                  // A null from Dequeue is taken as an empty queue.
                  if (request == null)
                  {
                      break;
                  }

                  bool terminate = false;

                  try
                  {
                      // Terminate is read before Send, so a terminating packet still ends the
                      // sender even if its send throws.
                      terminate = request.Terminate;
                      request.Send(conn_, pktNumGen);
                      numSends++;
                  }
                  catch (Exception e)
                  {
                      FFDCFilter.ProcessException(e, "IBM.XMS.SIB.JFAP.Sender_Interlocked.DriveQueuedSends", "XMS_JFAP_39", this);
                      if (tc.DebugEnabled)
                      {
                          Tr.Debug(tc, "Sender_Interlocked::DriveQueuedSends() : exception occurred " + e.ToString());
                      }
                  }

                  // Marks the sender terminated, so later drive attempts return at once, and
                  // unlinks it so the watchdog stops visiting it.
                  if (terminate)
                  {
                      terminated_ = true;
                      RemoveFromActiveSenderList(this);
                  }
              }
              return numSends;
          }
          finally
          {
              // Both flags are cleared on every exit from the loop, including by exception, so the
              // next TryToDriveQueuedSends or watchdog tick can claim the lock again.
              Interlocked.Exchange(ref sending_, 0);
              Interlocked.Exchange(ref sendLock_, 0);
          }
      }

      /// <summary>
      /// Claims sendLock_ with an exchange and drains only if it was free; otherwise it returns 0
      /// at once without waiting. The lock is released in DriveQueuedSends, not here. Returns the
      /// number of packets sent.
      /// </summary>
      private int TryToDriveQueuedSends(bool calledOnWorkerThread)
      {
        int numSends = 0;

        bool haveLock = Interlocked.Exchange(ref sendLock_, 1) == 0;

        if (haveLock)
        {
           numSends = DriveQueuedSends(calledOnWorkerThread);
        }
        return numSends;
      }

      /// <summary>
      /// Setting true stops draining at the next packet boundary. Setting false does not clear the
      /// flag directly. Instead it queues ResumeWorkerFunc, which clears the flag once no drive is
      /// running and then drains whatever queued up meanwhile.
      /// </summary>
      public bool Suspend
      {
          set
          {
              if (value)
              {
                  Interlocked.Exchange(ref suspended_, 1);
              }
              else
              {
                  ThreadPool.QueueUserWorkItem(resumeCallback_, this);
              }
          }
          get
          {
              return suspended_ == XMSC.I_ONE;
          }
      }

      public SendQueue Queue
      {
          get
          {
              return queue_;
          }
      }

      public int OutstandingSendCount
      {
         get
         {
            return numSendsOutstanding_;
         }
      }

      public IoCompletionCallback SendCompleteCallback
      {
          set { sendCompleteClientCallback_ = value; }
          get { return sendCompleteClientCallback_; }
      }

      /// <summary>
      /// Replaces the request's completion handler with this sender's own callback, so each
      /// completion passes through AsyncSendComplete before reaching SendCompleteCallback. The
      /// request is queued at its priority. The calling thread then tries to send up to
      /// MAX_SENDS_PER_USER_THREAD packets itself, and if another thread holds the lock it returns
      /// at once, leaving the packet queued.
      /// </summary>
      public void AsyncSendHandler(SendRequest request)
      {
         // We intercept the callback, then call the client's callback 
          request.RequestCompleteHandler = sendCompleteCallback_;
          queue_.Enqueue((int) request.Priority, request);
          TryToDriveQueuedSends(false);
      }

      private void AsyncSendComplete(int bytesTransferred, Exception ex, object state)
      {
          Interlocked.Decrement(ref numSendsOutstanding_);
          // Copied to a local first, so a concurrent change of SendCompleteCallback to null
          // between the check and the call cannot cause a NullReferenceException.
          IoCompletionCallback handler = sendCompleteClientCallback_;
          if (handler != null)
          {
             handler(bytesTransferred, ex, state);
          }
      }

      /// <summary>
      /// Pool work item queued by KickStartQueuedSends. It drains the sender's queue without a send
      /// limit, then clears workItemQueued_ so the watchdog may queue again.
      /// </summary>
      private static void TryDriveQueuedSendsHandler(Object state)
      {
         if (state != null)
         {
            Sender_Interlocked sender = (Sender_Interlocked) state;

            sender.TryToDriveQueuedSends(true);
            sender.workItemQueued_ = false;
         }
      }

      /// <summary>
      /// Called for each active sender on every watchdog tick. It queues pool work only when the
      /// sender is not terminated, not suspended, has no work item pending, has queued packets and
      /// no thread holds sendLock_. These are plain reads; if the state changes after the check,
      /// the queued work either finds the lock taken and returns 0 or drains normally.
      /// </summary>
      private void KickStartQueuedSends()
      {
         if (!terminated_ && suspended_ == 0 && !workItemQueued_ && queue_.Empty == false)
         {
            if (sendLock_ == 0)
            {
               workItemQueued_ = true;
               ThreadPool.QueueUserWorkItem(tryDriveQueuedSendsCallback_, this);
            }
         }
      }

      /// <summary>
      /// Timer callback, run every WATCHDOG_TIMER_PERIOD ms while any sender is active. It holds
      /// the same type lock as add and remove, so the list cannot change during the walk.
      /// </summary>
      private static void CheckSendersTimerHandler(Object state)
      {
         lock (typeof(Sender_Interlocked))
         {
            for (Sender_Interlocked next = activeSenderList_; next != null; next = next.next_)
            {
               next.KickStartQueuedSends();
            }
         }
      }
   }

   // =================================================================================
   // -------------------------------- SendPacket -------------------------------------
   // =================================================================================
   internal class SendPacket
   {
      /// <summary>
      /// Sized for the largest header set: primary, conversation and segment start. BuildPacket
      /// replaces it with a new buffer of the same capacity for each packet.
      /// </summary>
      IByteBuffer headerBuffer_;
      /// <summary>
      /// Chosen by the last SetLayoutTo call. It is Unknown after ClearLayout, in which case
      /// BuildPacket returns null.
      /// </summary>
      TransmissionLayout layout_;
      PrimaryHeader primaryHeader_;
      /// <summary>
      /// Created on first use and refilled by later layouts, since ClearLayout keeps the header
      /// objects.
      /// </summary>
      ConversationHeader conversationHeader_;
      SegmentStartHeader segmentStartHeader_;
      SendRequest owningRequest_;
      IConversation conversation_;
      IByteBuffer[] data_;

      public SendPacket()
      {
         primaryHeader_ = new PrimaryHeader();
         headerBuffer_ = ByteBufferFactory.Instance.Make(PrimaryHeader.HeaderLength + ConversationHeader.HeaderLength + SegmentStartHeader.HeaderLength);
      }

      /// <summary>
      /// Writes the primary header with the given packet number into the header buffer and returns
      /// that buffer at slot 0, followed by the data buffers, or alone if there are none. Called
      /// with true, it owns the buffer: it sets position 0 and a limit of one primary header, then
      /// rewinds. Called with false by the larger builders, it writes at the current position so
      /// they can append their headers after it.
      /// </summary>
      private IByteBuffer[] BuildPrimaryPacket(byte packetNumber, bool setHeaderBufferLimit)
      {
         primaryHeader_.PacketNumber = packetNumber;
         if (setHeaderBufferLimit)
         {
            headerBuffer_.Position = 0;
            headerBuffer_.Limit = PrimaryHeader.HeaderLength;
         }
         IByteBuffer[] retval;

         if (data_ != null)
         {
            retval = new IByteBuffer[data_.Length + 1];
         }
         else
         {
            retval = new IByteBuffer[1];
         }

         primaryHeader_.Write(headerBuffer_);
         retval[0] = headerBuffer_;
         for (int i = 1; i < retval.Length; i++)
         {
            retval[i] = data_[i - 1];
         }

         if (setHeaderBufferLimit)
         {
            headerBuffer_.Rewind();
         }
        
         return retval;
      }

      /// <summary>
      /// Same pattern one level up: when it owns the buffer, the limit covers the primary plus
      /// conversation headers. The conversation header lands right after the primary header because
      /// the primary build is called with false.
      /// </summary>
      private IByteBuffer[] BuildConversationPacket(byte packetNumber, bool setHeaderBufferLimit)
      {
         if (setHeaderBufferLimit)
         {
            headerBuffer_.Position = 0;
            headerBuffer_.Limit = PrimaryHeader.HeaderLength + ConversationHeader.HeaderLength;
         }
         IByteBuffer[] retval = BuildPrimaryPacket(packetNumber, false);
        
         conversationHeader_.Write(headerBuffer_);

         if (setHeaderBufferLimit)
         {
            headerBuffer_.Rewind();
         }
         return retval;
      }

      /// <summary>
      /// Always owns the buffer. The limit spans all three headers, which are written back to back
      /// (primary, conversation, then segment start), and the buffer is rewound once at the end.
      /// </summary>
      private IByteBuffer[] BuildSegmentStartPacket(byte packetNumber)
      {
         headerBuffer_.Position = 0;
         headerBuffer_.Limit = PrimaryHeader.HeaderLength + ConversationHeader.HeaderLength + SegmentStartHeader.HeaderLength;
         IByteBuffer[] retval = BuildConversationPacket(packetNumber, false);
         segmentStartHeader_.Write(headerBuffer_);
         headerBuffer_.Rewind();
         return retval;
      }

      /// <summary>
      /// Takes the packet number first and swaps in a fresh header buffer, so the buffer given to
      /// an earlier connection.Send is not written over. Middle and end segments carry the same
      /// headers as a plain conversation packet; only a start segment adds the segment start
      /// header.
      /// </summary>
      private IByteBuffer[] BuildPacket(PacketNumberGenerator packetNumGen)
      {
         byte packetNumber = packetNumGen.Next();
         headerBuffer_ = ByteBufferFactory.Instance.Make(headerBuffer_.Capacity);

         switch (layout_)
         {
            case TransmissionLayout.PrimaryOnly :
               return BuildPrimaryPacket(packetNumber, true);
            case TransmissionLayout.Conversation :
               return BuildConversationPacket(packetNumber, true);
            case TransmissionLayout.SegmentStart :
               return BuildSegmentStartPacket(packetNumber);
            case TransmissionLayout.SegmentMiddle :
               return BuildConversationPacket(packetNumber, true);
            case TransmissionLayout.SegmentEnd :
               return BuildConversationPacket(packetNumber, true);
            default :
               return null;
         }
      }

      /// <summary>
      /// Unlinks the request, data and conversation but keeps the header objects for reuse. Until a
      /// new SetLayoutTo call, BuildPacket returns null and Terminate is false.
      /// </summary>
      public void ClearLayout()
      {
         layout_ = TransmissionLayout.Unknown;
         owningRequest_ = null;
         // We do not own the buffers pointed to by data_, just unlink them
         data_ = null;
         conversation_ = null;
      }

      /// <summary>
      /// payloadLength is the full primary-header payload, and the callers below add their own
      /// header lengths to it. owningRequest_ is assigned before the null check, so a null request
      /// leaves the field null and the header and layout untouched when the exception is thrown.
      /// </summary>
      public void SetLayoutToPrimarySegment(int payloadLength, IoPriority priority, PrimaryHeader.FlagSet flags, JFAPSegmentType segmentType, IByteBuffer[] data, SendRequest owningRequest)
      {
         owningRequest_ = owningRequest;
         if (owningRequest_ == null)
         {
            throw new ArgumentNullException("owningRequest");
         }

         primaryHeader_.SegmentType = segmentType;
         primaryHeader_.PayloadLength = payloadLength;
         primaryHeader_.Priority = priority;
         primaryHeader_.Flags = flags;
         data_ = data;
         layout_ = TransmissionLayout.PrimaryOnly;
      }

      /// <summary>
      /// Counts the conversation header in the primary payload length: 500 data bytes give a
      /// primary payload of 500 + ConversationHeader.HeaderLength. The conversation id is narrowed
      /// to ushort, and the conversation header is refilled if one exists, otherwise created.
      /// </summary>
      public void SetLayoutToConversation(int payloadLength, IoPriority priority, PrimaryHeader.FlagSet flags, JFAPSegmentType segmentType, IByteBuffer[] data, ushort requestNumber, IConversation conversation, SendRequest owningRequest)
      {
         SetLayoutToPrimarySegment(payloadLength + ConversationHeader.HeaderLength, priority, flags, segmentType, data, owningRequest);
         conversation_ = conversation;

         if (conversationHeader_ != null)
         {
            conversationHeader_.Id = (ushort)conversation.Id;
            conversationHeader_.RequestNumber = requestNumber;
         }
         else
         {
            conversationHeader_ = new ConversationHeader((ushort) conversation.Id, requestNumber);
         }
         layout_ = TransmissionLayout.Conversation;
      }

      /// <summary>
      /// Adds the segment start header length on top, so the primary payload for 500 data bytes is
      /// 500 + SegmentStartHeader.HeaderLength + ConversationHeader.HeaderLength. The primary
      /// header is typed SegmentStart, while the caller's segment type and the total length go into
      /// the segment start header.
      /// </summary>
      public void SetLayoutToStartSegment(int payloadLength, IoPriority priority, PrimaryHeader.FlagSet flags, JFAPSegmentType segmentType, IByteBuffer[] data, ushort requestNumber, IConversation conversation, int totalLength, SendRequest owningRequest)
      {
         SetLayoutToConversation(payloadLength + SegmentStartHeader.HeaderLength, priority, flags, JFAPSegmentType.SegmentStart, data, requestNumber, conversation, owningRequest);

         if (segmentStartHeader_ != null)
         {
            segmentStartHeader_.SegmentType = segmentType;
            segmentStartHeader_.TotalLength = totalLength;
         }
         else
         {
            segmentStartHeader_ = new SegmentStartHeader(totalLength, segmentType);
         }
         layout_ = TransmissionLayout.SegmentStart;
      }

      public void SetLayoutToMiddleSegment(int payloadLength, IoPriority priority, PrimaryHeader.FlagSet flags, IByteBuffer[] data, ushort requestNumber, IConversation conversation, int totalLength, SendRequest owningRequest)
      {
         // Uses the conversation layout with a fixed segment type; layout_ is then set last,
         // overriding the Conversation value written by SetLayoutToConversation.
         SetLayoutToConversation(payloadLength, priority, flags, JFAPSegmentType.SegmentMiddle, data, requestNumber, conversation, owningRequest);
         layout_ = TransmissionLayout.SegmentMiddle;
      }

      public void SetLayoutToEndSegment(int payloadLength, IoPriority priority, PrimaryHeader.FlagSet flags, IByteBuffer[] data, ushort requestNumber, IConversation conversation, int totalLength, SendRequest owningRequest)
      {
         SetLayoutToConversation(payloadLength, priority, flags, JFAPSegmentType.SegmentEnd, data, requestNumber, conversation, owningRequest);
         layout_ = TransmissionLayout.SegmentEnd;
      }

      public void Send(IConnection connection, PacketNumberGenerator packetNumberGenerator)
      {
         // Builds the headers with the next packet number and passes the buffers, the owning
         // request and that request's completion handler to the connection.
         connection.Send(BuildPacket(packetNumberGenerator), owningRequest_, owningRequest_.AsyncIoCompleteHandler);
      }

      public bool Terminate
      {
         // True only when a request is attached and reports Terminate. DriveQueuedSends reads this
         // to end the sender.
         get { return ((owningRequest_ != null) && owningRequest_.Terminate); }
      }
   }
}
