/*
 * Provides send and receive over a channel in two styles: asynchronous calls that report to a
 * caller-supplied completion callback, and blocking calls that return the byte count. Each call
 * takes a pooled IoRequest, binds it to the shared channel and one of two completion delegates
 * built once in the constructor, and starts it. The asynchronous delegate forwards the result to
 * the caller's callback and then returns the request to the pool. The blocking path waits on an
 * event that the sync delegate sets. A disposal counter makes the channel be disposed once, and
 * every I/O call checks that counter first.
 */
using System;
using System.Threading;
using IBM.XMS.Util;


namespace IBM.XMS.Comms
{

   internal sealed class Connection: IConnection, IDisposable
   {
      #region Static data members

      private static readonly TraceComponent tc =
                        Tr.Register(  typeof(Connection),
                                      ConstantStrings.ComponentNameXmsComms,
                                      ConstantStrings.ComponentMessageFile);
      #endregion Static data members

      #region Non static data members

      /// <summary>
      /// Built once in the constructor and reused by every asynchronous request, so no delegate is
      /// allocated per call.
      /// </summary>
      private IoRequest.RequestCompleteCallback  asyncIoComplete_;
      private IoRequest.RequestCompleteCallback  syncIoComplete_;
      private IChannel                           channel_;
      /// <summary>
      /// Counts Dispose calls; only changed through Interlocked.Increment, and any value above zero
      /// means the connection is disposed.
      /// </summary>
      private int                                disposed_;
      #endregion Non static data members


      #region Private methods

      /* =============================================================== */
      /* Private methods                                                 */
      /* =============================================================== */
      private void ThrowIfDisposed()
      {
         if (disposed_ > 0)
         {
            // Thrown before any request is allocated, so a disposed connection never reaches the
            // channel.
            throw new ObjectDisposedException(GetType().FullName);
         }
      }


      #endregion Private methods

      #region Constructor and Destructor

      /// <summary>
      /// The delegates are assigned before the null check, but a null channel still fails
      /// construction with ArgumentNullException.
      /// </summary>
      public Connection(IChannel channel)
      {
         asyncIoComplete_ = new IoRequest.RequestCompleteCallback(AsyncIoCompleteCallback);
         syncIoComplete_ = new IoRequest.RequestCompleteCallback(SyncIoCompleteCallback);
         channel_ = channel;

         if (channel_ == null)
         {
            ArgumentNullException e = new ArgumentNullException(nameof(channel));
            throw e;
         }
      }


      #endregion Constructor and Destructor

      #region Public methods

      public void Send(IByteBuffer buffer, Object state, IoCompletionCallback completionCallback)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Send()");

         ThrowIfDisposed();

         // transferAll is true, so the request keeps restarting itself until the buffer has no
         // bytes remaining before the callback runs.
         IoRequest ioreq = IoRequest.Allocate(IoRequest.Operation.Send, channel_, buffer, true, asyncIoComplete_, 
                                               completionCallback, state);

         ioreq.StartIo();

         if (tc.EntryEnabled) Tr.Exit(tc, "Send()");
      }


      public void Send(IByteBuffer[] bufferList, Object state, IoCompletionCallback completionCallback)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Send()");

         ThrowIfDisposed();

         // Each buffer in the list becomes a sub-request with transferAll false, so each buffer's
         // part completes after its first successful transfer, even if that transfer is partial.
         IoRequest ioreq = IoRequest.Allocate(IoRequest.Operation.Send, channel_, bufferList,
                                               asyncIoComplete_, completionCallback, state);

         ioreq.StartIo();

         if (tc.EntryEnabled) Tr.Exit(tc, "Send()");
      }


      public void Receive(IByteBuffer buffer, Object state, bool partialFillCompletion, IoCompletionCallback completionCallback)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Receive()");

         ThrowIfDisposed();

         // The flag is inverted: partialFillCompletion true completes on the first bytes received,
         // and false keeps reading until the buffer is full.
         IoRequest ioreq = IoRequest.Allocate(IoRequest.Operation.Receive, channel_, buffer, !partialFillCompletion, 
                                               asyncIoComplete_, completionCallback, state);
         // If the channel throws while starting, StartIo dispatches completion on this thread, so
         // completionCallback can run before Receive returns.
         ioreq.StartIo();

         if (tc.EntryEnabled) Tr.Exit(tc, "Receive()");
      }


      public int Send(IByteBuffer buffer)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Send()");

         ThrowIfDisposed();

         // Blocks the calling thread until the request completes; a transfer error is rethrown
         // here instead of being returned.
         int actualCompleted = HandleSyncIo(IoRequest.Operation.Send, buffer);

         if (tc.EntryEnabled) Tr.Exit(tc, "Send()");
         return actualCompleted;
      }


      public int Receive(IByteBuffer buffer)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Receive()");

         ThrowIfDisposed();

         int actualCompleted = HandleSyncIo(IoRequest.Operation.Receive, buffer);

         if (tc.EntryEnabled) Tr.Exit(tc, "Receive()");
         return actualCompleted;
      }

      public void Close()
      {
         Dispose();
      }


      public void Dispose()
      {
         // Only the call that moves the counter from 0 to 1 disposes the channel, so repeated or
         // concurrent Dispose and Close calls return without touching it.
         if (Interlocked.Increment(ref disposed_) != 1)
         {
            return;
         }

         channel_.Dispose();
      }


      /// <summary>
      /// Turns an asynchronous request into a blocking one. The request carries an unsignalled
      /// event as its user state and has no user callback; the sync delegate sets the event, and
      /// this thread waits on it.
      /// </summary>
      private int HandleSyncIo(IoRequest.Operation operation, IByteBuffer buffer)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "HandleSyncIo()");

         // Create a request that translates a async IO operation to a sync IO operation ...
         ManualResetEvent userEvent = new ManualResetEvent(false);

         //  Allocate a request to start the io operation and block waiting for it to complete
         IoRequest ioreq = IoRequest.Allocate(operation, channel_, buffer, true, syncIoComplete_, 
                                                null, userEvent);

         ioreq.StartIo();
         // If completion was dispatched inside StartIo on this thread, the event is already set
         // and WaitOne returns at once.
         userEvent.WaitOne();
         userEvent.Close();
         Exception ex = ioreq.Exception;

         // Save return values and free the request object
         if (ex != null)
         {
            throw ex;
         }

         // Read before Free, because Free clears the request and resets its byte count to zero.
         int actualTransferred = ioreq.BytesTransferred;
         IoRequest.Free(ioreq);

         if (tc.EntryEnabled) Tr.Exit(tc, "HandleSyncIo()");
         return actualTransferred;
      }


      private void SyncIoCompleteCallback(IoRequest iorq)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "SyncIoCompleteCallback()");

         // Unblock the thread performing the io ...
         ManualResetEvent userEvent = (ManualResetEvent)iorq.UserState;
         // Releases the WaitOne in HandleSyncIo; this may run on an I/O completion thread or on
         // the caller's thread inside StartIo.
         userEvent.Set();
         
         if (tc.EntryEnabled) Tr.Exit(tc, "SyncIoCompleteCallback()");
      }


      private void AsyncIoCompleteCallback(IoRequest iorq)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "AsyncIoCompleteCallback()");

         // Pass the results on to the completion handler registered on the request and then free
         // the request object ...
         IoCompletionCallback userCallback = iorq.UserCallback;
         
         // Exceptions from the caller's callback are caught and traced so they do not escape into
         // the request's completion path, and Free below still runs.
         try
         {
            userCallback(iorq.BytesTransferred, iorq.Exception, iorq.UserState);
         }
         catch (Exception e)
         {
             if (tc.DebugEnabled)
             {
                 Tr.Debug(tc, "AsyncIoCompleteCallback(): Exception thrown: " + e);
             }
         }

         // The caller's callback received plain values rather than the request, so the request can
         // be recycled here.
         IoRequest.Free(iorq);

         if (tc.EntryEnabled) Tr.Exit(tc, "AsyncIoCompleteCallback()");
      }
      #endregion Public methods
   }

}
