using System;
using System.Threading;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
  /// <summary>
  ///  Class that that represent a dispatcher for a session, since all
  ///  comms are handed via a single thread per connection, we make sure
  ///  that all messages are pushed onto a per session queue for delivery
  ///  to the consumers on that session only
  /// </summary>
  internal sealed class SessionDispatcher : IOrderingContext, IDisposable
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(SessionDispatcher), "XmsWmqi", "IBM.XMS.CWSWIMessages");

    private Thread thread;
    private MessageQueue messageQueue;
    private Thread dispatcherThread;
    private bool stopped;
    /// <summary>
    /// Volatile because Close writes it from another thread while Run reads it outside the lock.
    /// </summary>
    private volatile bool alive;


    public SessionDispatcher(bool enableFlowControl)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "SessionDispatcher");

      // The queue is bounded by MAX_MESSAGE_QUEUE_SIZE. It is also the lock and monitor shared by
      // Start, Stop and Run.
      this.messageQueue = new MessageQueue(SessionConfig.MAX_MESSAGE_QUEUE_SIZE, enableFlowControl);

      this.alive = true;

      // The thread is created here but only started by Start.
      thread = new Thread(new ThreadStart(Run));

      if (tc.EntryEnabled) Tr.Exit(tc, "SessionDispatcher");
    }

    public bool IsStopped { get { return this.stopped; } }
    public MessageQueue MessageQueue { get { return this.messageQueue; } }

    /// <summary>
    ///  Start the work on this session.
    /// </summary>
    public void Start()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Start");

      // Start and Stop lock the queue object, so they must not be called after Close has set it to
      // null.
      lock (messageQueue)
      {
        if (alive)
        {
          // if the thread instance is not alive, start it up
          if (!thread.IsAlive)
          {
            // ok, time to start the thread work for this session
            thread.Start();
          }

          this.stopped = false;

          this.messageQueue.Start();

          // kick the thread
          Monitor.PulseAll(messageQueue);
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Start");
    }

    public void Close(Exception e, bool appClose)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Close");

      // Cleared before the queue is closed, so Run leaves its loop and a later Start does nothing.
      this.alive = false;

      // Close the session queue
      if (this.messageQueue != null)
        this.messageQueue.Close(e, appClose);
      this.messageQueue = null;

      if (tc.EntryEnabled) Tr.Exit(tc, "Close");
    }

    /// <summary>
    /// Stop the dispatcher from doing any more work and waits for it to finish.
    /// </summary>
    public void Stop()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Stop");

      lock (messageQueue)
      {
        if (!stopped)
        {
          // stop the dispatcher
          stopped = true;

          // mark no new messages allowed in, and flush pending stuff
          messageQueue.Stop();

          // Wait until we are sure the session thread has detected the sessions stopped state
          // This is needed to ensure that no other threads are processing messages on the session
          // when this method exists.
          while (dispatcherThread != null && dispatcherThread != Thread.CurrentThread)
          {
            try
            {
              // Wait releases the lock, letting Run's finally block clear dispatcherThread and
              // pulse.
              Monitor.Wait(messageQueue);
            }
            catch (Exception)
            {
            }
          }
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Stop");
    }

    /// <summary>
    /// Does the actual work of the thread main loop. This takes a message
    /// from the queue and passes it to its consumer to deal with acknowledgement
    /// and delivery.
    /// </summary>
    public void Run()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Run");

      while (alive)
      {
        try
        {
          RTTMessage message = null;

          lock (messageQueue)
          {
            message = messageQueue.Dequeue();

            // A null from Dequeue ends the dispatch thread for good.
            if (message == null)
              break;

            // Mark busy prior to delivering the message so that Stop()
            // waits for the delivery to finish
            dispatcherThread = Thread.CurrentThread;
          }

          try
          {
            message.consumer.Dispatch(message);
          }
          catch (Exception e)
          {
            // A failing consumer is logged via FFDC, and the loop goes on with the next message.
            FFDCFilter.ProcessException(e, "IBM.XMS.WMQI.SessionDispatcher.Run", "XMS_WMQI_7", this);
          }
          finally
          {
            lock (messageQueue)
            {
              dispatcherThread = null;

              // We are all done dispatching this message, allow the stop thread to continue
              Monitor.PulseAll(messageQueue);
            }
          }
        }
        catch (Exception)
        {
          // Any failure outside delivery, such as the queue being nulled by Close, ends the
          // thread.
          break;
        }
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Run");
    }

    public void Dispose()
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Dispose");

      if (thread != null)
      {
        thread.Abort();
        thread = null;
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Dispose");
    }
  }
}
