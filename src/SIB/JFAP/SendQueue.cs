using System;
using System.Threading;
using System.Collections;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP
{
  // A priority queue of outgoing JFAP requests
  class SendQueue
  {
    /// <summary>
    /// Bounded to 32 because queuedItems_ is an int with one bit per priority level.
    /// </summary>
    private int numPriorities_;

    // Which priorities *may* contain requests
    private int queuedItems_;

    // One queue for each priority level
    private Queue[] queues_;

    // Lock for state field
    private ReaderWriterLock stateLock_ = new ReaderWriterLock();

    // Monitor for calls waiting for State.Closed
    private Object closeWaitersMonitor_ = new Object();

    // Possible values of state_
    private enum State
    {
      Open = 1,
      Closing = 2,
      Closed = 3
    }

    // Special priority which means: queue somewhere and remember to put it in
    // the right place when it gets dequeued by the connection.

    public const Int32 LOWEST_OF_ALL_QUEUED = -1;

    // State of queue
    private State state_ = State.Open;


    // Constructs a new send queue
    public SendQueue(Int32 numPriorities)
    {
      // Zero is accepted, but then no queues exist and every enqueue fails the priority range
      // check.
      if (numPriorities > 32 || numPriorities < 0)
      {
        throw new ArgumentOutOfRangeException(nameof(numPriorities), numPriorities, null);
      }

      numPriorities_ = numPriorities;
      queues_ = new Queue[numPriorities_];
      for (Int32 i = 0; i < numPriorities_; i++)
      {
        queues_[i] = new Queue();
      }
    }


    public bool Empty
    {
      get { return (queuedItems_ == 0); }
    }


    // Adds a send to the queue
    public void Enqueue(Int32 priority, SendRequest obj)
    {
      if (obj == null)
      {
        throw new ArgumentNullException(nameof(obj));
      }

      // A terminate request moves the queue from Open to Closing; a second terminate, or one
      // arriving after closing has begun, is dropped without being queued.
      bool okToQueue = true;

      // We have to lock this state change (as well as the similar one
      // in Dequeue) so that we don't lose track of whether we have actually
      // queued any received.

      if (obj.Terminate)
      {
        stateLock_.AcquireWriterLock(Timeout.Infinite);
        if (state_ == State.Open)
        {
          state_ = State.Closing;
        }
        else
        {
          okToQueue = false;
        }
        stateLock_.ReleaseWriterLock();
      }

      if (okToQueue)
      {
        stateLock_.AcquireReaderLock(Timeout.Infinite);
        try
        {
          if (okToQueue)
          {
            // -1 is allowed as the special lowest-of-all-queued value; any other value must index
            // a queue.
            if (priority < LOWEST_OF_ALL_QUEUED || priority >= numPriorities_)
            {
              throw new ArgumentOutOfRangeException(nameof(priority), priority, null);
            }

            // Add our object to the required queue
            lock (this)
            {
              // Handle special "lowest of all queued" priority
              if (priority == LOWEST_OF_ALL_QUEUED)
              {
                // Dequeue takes the left-most bit first, so the right-most set bit is the lowest
                // priority that currently holds requests.
                priority = BitSet.FindRightMostBitNo(queuedItems_);
                // Stamps the resolved level on the request so its priority matches the queue it
                // actually sits in.
                obj.Priority = (IoPriority)priority;
              }

              queues_[priority].Enqueue(obj);
              // Marks the level as non-empty so Dequeue will look at it.
              BitSet.SetBit(ref queuedItems_, priority);
            }
          }
        }
        finally
        {
          stateLock_.ReleaseReaderLock();
        }
      }
    }


    // Removes an object from the queue          
    public SendPacket Dequeue()
    {
      bool notifyWaiters = false;

      // Locks are taken as lock(this) and then stateLock_; the queues and the bit set are only
      // changed under lock(this).
      lock (this)
      {
        stateLock_.AcquireReaderLock(Timeout.Infinite);
        try
        {
          if (state_ != State.Closed)
          {
            // Check for empty queue
            if (queuedItems_ == 0)
            {
              // Only a queue found empty on entry can complete a pending close.
              notifyWaiters = true;
            }

            // Highest priority first. Each call asks the head request for its next packet and
            // returns one packet; the request is removed once it reports its last packet or has
            // none left.
            while (queuedItems_ != 0)
            {
              // Pick the left-most bit
              Int32 onePriority = BitSet.FindLeftMostBitNo(queuedItems_);

              // Have a look at the send
              SendRequestBuilder req = (SendRequestBuilder)((SendRequest)queues_[onePriority].Peek()).GetEnumerator();

              // Have we run off the end?
              if (req.MoveNext())
              {
                // No
                SendPacket o = (SendPacket)req.Current;

                // Is this the end of this request?
                if (req.EnumerationComplete)
                {
                  RemoveRequest(onePriority);
                }
                return o;
              }
              else
              {
                RemoveRequest(onePriority);
              }
            } // while more queues
          }
        }
        finally
        {
          stateLock_.ReleaseReaderLock();
        }
      } // lock(this)

      // The Closing to Closed step happens only here, when a dequeue finds nothing left, or in
      // Close itself.
      if (notifyWaiters)
      {
        stateLock_.AcquireWriterLock(Timeout.Infinite);
        if (state_ == State.Closing)
        {
          state_ = State.Closed;
          // The writer lock is released before pulsing so waiters can read the state as soon as
          // they wake.
          stateLock_.ReleaseWriterLock();

          // Since we are not calling a delegate (inside which we might legitimately
          // get the lock), we can wait for the lock forever
          lock (closeWaitersMonitor_)
          {
            Monitor.PulseAll(closeWaitersMonitor_);
          }
        }
        else
        {
          stateLock_.ReleaseWriterLock();
        }
      }
      return null;
    }


    // Specifically for use by connection.
    // Atomically removes the highest priority send request, whilst
    // adding a new send request to the list of those queued.
    // Given request will be highest priority since we have
    // been called.

    public SendPacket ExchangeForHighestPriority(Int32 priority, SendRequest request)
    {
      // Monitor locks are re-entrant, so the nested calls take lock(this) again without blocking,
      // and no other thread can run between the enqueue and the dequeue.
      lock (this)
      {
        Enqueue(priority, request);
        return Dequeue();
      }
    }


    // Removes the given request after it has been dequeued
    private void RemoveRequest(Int32 index)
    {
      // Clears the level's bit once its queue empties so Empty and the left-most bit search stay
      // accurate.
      queues_[index].Dequeue();
      if (queues_[index].Count == 0)
      {
        BitSet.ResetBit(ref queuedItems_, index);
      }
    }


    // Called by Connection.Close().
    // Tells the queue to close.

    public void Close(bool immediate)
    {
      stateLock_.AcquireWriterLock(Timeout.Infinite);
      // An immediate close makes Dequeue return null at once; anything still queued is never sent.
      if (immediate)
      {
        state_ = State.Closed;
      }
      else
      {
        // A gentle close stays in Closing until a dequeue finds the queue empty, unless it is
        // already empty now.
        state_ = State.Closing;
        // If queue is empty, flip to Closed
        if (Empty)
        {
          state_ = State.Closed;
        }
      }
      stateLock_.ReleaseWriterLock();

      // Waiters re-check the state after every pulse, so pulsing when nothing has finished is
      // harmless.
      lock (closeWaitersMonitor_)
      {
        Monitor.PulseAll(closeWaitersMonitor_);
      }
    }


    // Called by Connection.Close().
    // Waits until the queue notifies us that it has finished emptying
    // itself.

    public void WaitForCloseToComplete()
    {
      bool closedOrNot = false;
      do
      {
        // The state is read while holding the monitor, and Close and Dequeue pulse only under that
        // monitor after setting the state, so a pulse cannot fall between the check and the Wait.
        lock (closeWaitersMonitor_)
        {
          stateLock_.AcquireReaderLock(Timeout.Infinite);
          closedOrNot = (state_ == State.Closed);
          stateLock_.ReleaseReaderLock();
          // Check that we are not already closed before we wait
          if (!closedOrNot)
          {
            // Block until a pulse is received - during which we will receive the monitor
            Monitor.Wait(closeWaitersMonitor_);
          }
        }
      } while (!closedOrNot);
    }
  }
}
