/*
 * Runs one asynchronous send or receive on a channel, or spreads a list of buffers over chained
 * sub-requests, using objects recycled through a static pool manager. Allocate checks out an
 * object, or constructs one when checkout returns null, and initialises it. StartIo begins the
 * channel operation with a single static AsyncCallback. IoCompleteCallback ends the operation and
 * passes the count or exception to IoCompleteInternal, which either restarts the transfer for the
 * remaining bytes or dispatches the request's completion delegate. For a buffer list, the head has
 * no buffer, and each sub-request's completion decrements a counter on the head; the last one
 * aggregates results and completes the head. Free clears the whole chain and checks it back in.
 */
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using IBM.XMS.Util;


namespace IBM.XMS.Comms
{
   public class IoRequest : IPoolManagerHelper
   {
      /// <summary>
      /// Cleared after Free, Initialized after Allocate, Pending while a channel operation is in
      /// flight, Continue while restarting for remaining bytes, and Complete just before the
      /// completion delegate runs.
      /// </summary>
      public enum State
      {
         Cleared = 0,
         Initialized = 1,
         Pending = 2,
         Continue = 3,
         Complete = 4
      }

      /// <summary>
      /// Invoked with the finished request itself; the callee reads BytesTransferred, Exception and
      /// UserState from it.
      /// </summary>
      public delegate void RequestCompleteCallback(IoRequest iorq);
      public enum Operation
      {
          Send,
          Receive
      }
      #region Static Data Members

      static private readonly TraceComponent tc =
                        Tr.Register(typeof(IoRequest),
                                    ConstantStrings.ComponentNameXmsComms,
                                    ConstantStrings.ComponentMessageFile);

      private const int INITIAL_POOL_CAPACITY = 25; // Initial number of elements in the pool.
      private const int NUM_POOLS = 4;

      static private PoolManager poolManager_;
      /// <summary>
      /// One delegate is shared by every BeginSend and BeginReceive; the request is recovered from
      /// AsyncState, because the request itself is passed as the state object.
      /// </summary>
      static AsyncCallback callback_ = new AsyncCallback(IoCompleteCallback);
      /// <summary>
      /// Completion delegate given to every sub-request of a buffer list, so that sub-request
      /// results reach the head request.
      /// </summary>
      static private RequestCompleteCallback assocReqCompleteCallback =
                      new RequestCompleteCallback(AssocRequestCompleteCallback);

      /// <summary>
      /// Pool factory handed to the PoolManager; context is ignored, and each pool starts at
      /// INITIAL_POOL_CAPACITY.
      /// </summary>
      private static IPool CreateObjectPool(string name, object context)
      {
          return new UnboundedObjectPool(INITIAL_POOL_CAPACITY, name, null);
      }

      static IoRequest()
      {
         if (tc.DebugEnabled) {
            Tr.Debug(tc, "@(#) 1.9 clients/dotnetclient/src/code/Comms/Api/IoRequest.cs, netClient, nn00 09/03/09 14:48:43");
         }

         // Created once in the static constructor, before any Allocate or Free can use it.
         poolManager_ = new PoolManager(NUM_POOLS, new CreatePoolHandler(CreateObjectPool),
                 null, typeof(IoRequest), null, "IoRequestPoolMgr");
      }
      #endregion Static Data Members

      #region Static Methods to allocate and free request

      static public IoRequest Allocate(IoRequest.Operation op,
                                       IChannel channel,
                                       IByteBuffer buffer,
                                       bool transferAll,
                                       RequestCompleteCallback requestCompleteCallback,
                                       IoCompletionCallback userCallback,
                                       object userState)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Allocate");

         // Checkout may return null; in that case a new request is constructed, which runs the
         // same Initialize overload.
         IoRequest iorq = (IoRequest) poolManager_.Checkout();

         if (iorq != null)
         {
            iorq.Initialize(op, channel, buffer, transferAll, requestCompleteCallback, userCallback, userState);
         }
         else
         {
            iorq = new IoRequest(op, channel, buffer, transferAll, requestCompleteCallback, userCallback, userState);
         }

         if (tc.EntryEnabled) Tr.Exit(tc, "Allocate");
         return iorq;
      }


      static public IoRequest Allocate(IoRequest.Operation op,
                                       IChannel channel,
                                       IByteBuffer[] buffers,
                                       RequestCompleteCallback requestCompleteCallback,
                                       IoCompletionCallback userCallback,
                                       object userState)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Allocate");

         // A pooled object is reinitialised here, and that overload may itself call Allocate for
         // every buffer in the list.
         IoRequest iorq = (IoRequest) poolManager_.Checkout();

         if (iorq != null)
         {
            iorq.Initialize(op, channel, buffers, requestCompleteCallback, userCallback, userState);
         }
         else
         {
            iorq = new IoRequest(op, channel, buffers, requestCompleteCallback, userCallback, userState);
         }

         if (tc.EntryEnabled) Tr.Exit(tc, "Allocate");
         return iorq;
      }


      static public void Free(IoRequest iorequest)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Free");
         IoRequest nreq;

         if (iorequest == null)
         {
            ArgumentNullException e = new ArgumentNullException(nameof(iorequest));
            throw e;
         }

         // Only the head's state is checked; a request still in flight must not be cleared out
         // from under its channel callback.
         if (iorequest.state_ == IoRequest.State.Pending)
         {
            throw new InvalidOperationException();
         }

         for (IoRequest req = iorequest; req != null;)
         {
            nreq = req;
            // The link is read before Clear, because Clear nulls next_ and would otherwise cut the
            // walk short.
            req = req.next_;
            nreq.Clear();
            poolManager_.Checkin(nreq);
         }

         if (tc.EntryEnabled) Tr.Exit(tc, "Free");
      }
      #endregion Static Methods to allocate and free request

      #region Methods to clear and reinitialize request

      /// <summary>
      /// Resets every field used to run a request; op_ and userState_ keep their values until the
      /// next Initialize overwrites them.
      /// </summary>
      private void Clear()
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Clear");

         state_ = IoRequest.State.Cleared;
         requestCompleteCallback_ = null;
         userCallback_ = null;
         buffer_ = null;
         transferAll_ = false;
         next_ = null;
         numAssocReqs_ = 0;
         numPosted_ = 0;
         channel_ = null;
         exception_ = null;
         bytesTransferred_ = 0;

         if (tc.EntryEnabled) Tr.Exit(tc, "Clear");
      }


      private void Initialize(IoRequest.Operation op,
                              IChannel channel,
                              IByteBuffer buffer,
                              bool transferAll,
                              RequestCompleteCallback requestCompleteCallback,
                              IoCompletionCallback userCallback,
                              object userState)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Initialize");

         if (buffer == null)
         {
            ArgumentNullException e = new ArgumentNullException(nameof(buffer));
            throw e;
         }

         if (channel == null)
         {
            ArgumentNullException e = new ArgumentNullException(nameof(channel));
            throw e;
         }

         // Reinitialising an in-flight request is rejected, because its pending channel callback
         // still refers to these fields.
         if (state_ == IoRequest.State.Pending)
         {
            throw new InvalidOperationException();
         }

         op_ = op;
         buffer_ = buffer;
         transferAll_ = transferAll;
         channel_ = channel;
         requestCompleteCallback_ = requestCompleteCallback;
         userCallback_ = userCallback;
         userState_ = userState;
         state_ = IoRequest.State.Initialized;

         if (tc.EntryEnabled) Tr.Exit(tc, "Initialize");
      }


      private void Initialize(IoRequest.Operation op,
                              IChannel channel,
                              IByteBuffer[] buffers,
                              RequestCompleteCallback requestCompleteCallback,
                              IoCompletionCallback userCallback,
                              object userState)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "Initialize");

         if (buffers == null)
         {
            ArgumentNullException e = new ArgumentNullException(nameof(buffers));
            throw e;
         }

         // A one-element list is treated as a single-buffer request with transferAll false, and no
         // chain is built.
         if (buffers.Length == 1)
         {
            Initialize(op, channel, buffers[0], false, requestCompleteCallback, userCallback, userState);
            if (tc.EntryEnabled) Tr.Exit(tc, "Initialize");
            return;
         }

         if (channel == null)
         {
            ArgumentNullException e = new ArgumentNullException(nameof(channel));
            throw e;
         }

         if (state_ == IoRequest.State.Pending)
         {
            throw new InvalidOperationException();
         }

         op_ = op;
         channel_ = channel;
         requestCompleteCallback_ = requestCompleteCallback;
         userCallback_ = userCallback;
         userState_ = userState;

         // With three buffers this is 3; the head later uses this count to size numPosted_, and
         // each sub-request copies it.
         numAssocReqs_ = buffers.Length;

         IoRequest req = this;
         foreach (IByteBuffer buf in buffers)
         {
            // Each sub-request has the head as its user state and assocReqCompleteCallback as its
            // completion delegate; for buffers A, B and C the chain becomes head, A, B, C. The
            // head's own buffer_ stays null, which StartIo uses to detect a list.
            IoRequest ioreq = IoRequest.Allocate(op, channel, buf, false, assocReqCompleteCallback, null, this);
            ioreq.numAssocReqs_ = numAssocReqs_;
            req.next_ = ioreq;
            req = ioreq;
         }

         state_ = IoRequest.State.Initialized;
         if (tc.EntryEnabled) Tr.Exit(tc, "Initialize");
      }
      #endregion Methods to clear and reinitialize request


      #region Constructors


      private IoRequest(IoRequest.Operation op,
                        IChannel channel,
                        IByteBuffer buffer,
                        bool transferAll,
                        RequestCompleteCallback requestCompleteCallback,
                        IoCompletionCallback userCallback,
                        object userState)
      {
         Initialize(op, channel, buffer, transferAll, requestCompleteCallback, userCallback, userState);
      }


      private IoRequest(IoRequest.Operation op,
                        IChannel channel,
                        IByteBuffer[] buffers,
                        RequestCompleteCallback requestCompleteCallback,
                        IoCompletionCallback userCallback,
                        object userState)
      {
         Initialize(op, channel, buffers, requestCompleteCallback, userCallback, userState);
      }
      #endregion Constructors



      #region Public methods


      public IoCompletionCallback UserCallback
      {
         get { return userCallback_; }
      }

      public IoRequest.Operation TransferType
      {
          get { return op_; }
      }
      
      public IoRequest.State Status
      {
         get { return state_; }
      }

      /// <summary>
      /// For a single buffer this total accumulates across restarts; for a list head it is the sum
      /// of all sub-requests, filled in by AssocIoComplete.
      /// </summary>
      public int BytesTransferred
      {
         get { return bytesTransferred_; }
      }

      public Exception Exception
      {
         get { return exception_; }
      }

      public object UserState
      {
         get { return userState_; }
      }

      public void StartIo()
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "StartIo");

         // Set before the channel call so that Free and Initialize reject the request while it is
         // in flight.
         state_ = IoRequest.State.Pending;
         if (buffer_ != null)
         {
             if (tc.DebugEnabled)
             {
                 Tr.Debug(tc, "StartIO buffer is not equal to null:");
             }
            try
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "StartIO: Type of operation:" + op_.ToString());
                }

                if (op_ == Operation.Send)
                {
                    // Transfers from the buffer's current Position for NumberRemaining bytes, so a
                    // restart continues where the previous partial transfer stopped.
                    channel_.BeginSend(buffer_.ByteArray, buffer_.Position,
                                       buffer_.NumberRemaining, callback_, this);
                }
                else
                {
                    channel_.BeginReceive(buffer_.ByteArray, buffer_.Position,
                                          buffer_.NumberRemaining, callback_, this);
                }

            }
            catch (Exception e)
            {
                
                if (tc.DebugEnabled) {
                   Tr.Debug(tc, "StartIO 1: Exception thrown:" + e);
                }
               // A synchronous failure is reported through the normal completion path, on the
               // calling thread, before StartIo returns.
               exception_ = e;
               state_ = IoRequest.State.Complete;
               DispatchRequestCompleteCallback();
            }
         }
         else
         {
             if (tc.DebugEnabled)
             {
                 Tr.Debug(tc, "StartIO buffer is null:");
             }
            // Set to the full count before any sub-request starts, because posted sub-requests may
            // complete and decrement it while this loop is still running.
            numPosted_ = numAssocReqs_;
            int numPosted = 0;            

            try
            {
                for(IoRequest req = next_, nextReq = null; req != null; req = nextReq)
                {                
                    nextReq = req.next_;
                    req.StartIo();
                    numPosted++;
                }
            }
            catch (Exception e)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "StartIO 2 Exception thrown :" + e);
                }

               if (numPosted > 0)         // Some request got posted - Let completion handle this exception
               {
                  // Example: with 3 sub-requests, a throw after 1 was posted gives 3 - 1 = 2; if
                  // that posted one has already completed, numPosted_ went from 3 to 2, so the CAS
                  // succeeds and the head completes here.
                  int expectedNumPosted = numAssocReqs_ - numPosted;
                  if (Interlocked.CompareExchange(ref numPosted_, 0, expectedNumPosted) == expectedNumPosted)
                  {
                     // The posted requests may have completed already and decremented
                     // this variable.  Use a CAS instruction to see if we end up at zero?
                     // Or if the posted requests has already called completeCallback.
                     // If so, it means we need to raise the complete callback ourselves.
                     // No matter what, none of the posted operations will try to invoke
                     // the completion callback after this point.
                     if (exception_ == null)  // Only set in case of error
                     {
                        exception_ = e;
                     }

                     DispatchRequestCompleteCallback();
                  }
               }
               else
               {
                  // Nothing was posted, so no sub-request completion will ever arrive; the head
                  // must complete itself.
                  exception_ = e;
                  DispatchRequestCompleteCallback();
               }
            }
         }

         if (tc.EntryEnabled) Tr.Exit(tc, "StartIo");
      }

      #endregion Public methods


      #region Private methods

      private void DispatchRequestCompleteCallback()
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "DispatchRequestCompleteCallback");
         // Marked Complete before the callback runs, so the callback may Free the request without
         // hitting the Pending check.
         state_ = IoRequest.State.Complete;

         if (requestCompleteCallback_ != null)
         {
            requestCompleteCallback_.Invoke(this);
         }
         else
         {
             if (tc.DebugEnabled)
             {
                 Tr.Debug(tc, "DispatchRequestCompleteCallback: requestCompleteCallback is null");
             }
         }

         if (tc.EntryEnabled) Tr.Exit(tc, "DispatchRequestCompleteCallback");
      }


      /// <summary>
      /// Recovers the request from AsyncState; an exception from EndSend or EndReceive is turned
      /// into a completion with 0 bytes and that exception.
      /// </summary>
      private static void IoCompleteCallback(IAsyncResult ar)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "IoCompleteCallback");

         IoRequest iorq = (IoRequest) ar.AsyncState;
         try
         {
            if (iorq.op_ == Operation.Send)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "IoCompleteCallback: Calling iorq.channel_.EndSend(ar)");
                }
                iorq.IoCompleteInternal(iorq.channel_.EndSend(ar), null);
            }
            else
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "IoCompleteCallback: Calling iorq.channel_.EndReceive(ar)");
                }
                iorq.IoCompleteInternal(iorq.channel_.EndReceive(ar), null);
            }
         }
         catch (Exception e)
         {
             if (tc.DebugEnabled)
             {
                 Tr.Debug(tc, "IoCompleteCallback(): Exception received: " + e);
             }
            iorq.IoCompleteInternal(0, e);
         }

         if (tc.EntryEnabled) Tr.Exit(tc, "IoCompleteCallback");
      }



      private void IoCompleteInternal(int bytesTransferred, Exception ex)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "IoCompleteInternal");

         // This applies to sends as well as receives: a zero count with no error is turned into a
         // SocketException, so it takes the error path below.
         if (bytesTransferred == 0 && ex == null)
         {
            // A read operation that completes with 0 bytes transferred actually means that the connection
            // has been aborted by the server - but the socket doesn't report this as an exception.  So, we 
            // manufacture a one and go on from there...
            if (tc.DebugEnabled)
            {   
                Tr.Debug(tc, "IoCompleteInternal(): 0 bytes read from connection (server aborted conn) - raising exception");
            }

            ex = new SocketException(10053);
         }

         if (ex == null)
         {
            // No error returned - check if the correct amount of bytes have been transferred.
            // If not, call StartIo() to initiate and complete remainder of the I/O request.
            bytesTransferred_ += bytesTransferred;
            // Example: for a 100-byte buffer with 60 bytes done, Position advances by 60 and
            // NumberRemaining drops to 40; with transferAll true, the request restarts for the
            // last 40 bytes.
            buffer_.Position += bytesTransferred;

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "IoCompleteInternal(): bytes transferred = " + bytesTransferred);
                Tr.Debug(tc, "IoCompleteInternal(): Number remaining = " + buffer_.NumberRemaining);
            }

            // When transferAll is false, any successful count completes the request, even if part
            // of the buffer remains.
            if (buffer_.NumberRemaining <= 0 || transferAll_ == false)
            {
               // All the requested data has been read or written so we
               // can invoke the completion callback and exit.
               DispatchRequestCompleteCallback();
               return;
            }
            else
            {
               // The restart runs on the completion thread; StartIo sets the state back to Pending
               // right away.
               state_ = IoRequest.State.Continue;
               StartIo();
            }
         }
         else
         {
            // Save exception returned and raise the completion callback.
            exception_ = ex;
            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "IoCompleteInternal(): Exception received: " + ex);
            }
            DispatchRequestCompleteCallback();
         }

         if (tc.EntryEnabled) Tr.Exit(tc, "IoCompleteInternal");
      }


      static private void AssocRequestCompleteCallback(IoRequest request)
      {
         if (tc.EntryEnabled) Tr.Entry(tc, "AssocRequestCompleteCallback");

         // A sub-request's UserState is always the head that created it in Initialize.
         IoRequest iorq = (IoRequest) request.UserState;
         iorq.AssocIoComplete(request);

         if (tc.EntryEnabled) Tr.Exit(tc, "AssocRequestCompleteCallback");
      }


      private void AssocIoComplete(IoRequest req)
      {
         // Only the completion that brings the counter to zero aggregates. It sums byte counts
         // over the whole chain and keeps the first non-null exception in chain order, unless the
         // head already holds one.
         if (Interlocked.Decrement(ref numPosted_) == 0)
         {
            for(IoRequest nreq = next_; nreq != null; nreq = nreq.next_)
            {
               bytesTransferred_ += nreq.bytesTransferred_;
               if (exception_ == null)
               {
                  exception_ = nreq.Exception;
               }
            }

            DispatchRequestCompleteCallback();
         }
      }

      private bool IsAnAssocRequest
      {
         // True only for sub-requests of a list, which have both a buffer and a nonzero count;
         // single-buffer requests have count 0, and list heads have no buffer.
         get { return (numAssocReqs_ != 0 && buffer_ != null) ? true : false; }
      }
      #endregion Private methods

      private RequestCompleteCallback requestCompleteCallback_;
      private IoCompletionCallback userCallback_;
      private object userState_;
      private IoRequest.State state_;
      private IByteBuffer buffer_;
      private bool transferAll_;
      /// <summary>
      /// Links a list head to its sub-requests in buffer order; Free walks this chain.
      /// </summary>
      private IoRequest next_;
      private int numAssocReqs_;
      /// <summary>
      /// On a list head, the number of sub-requests still expected to complete.
      /// </summary>
      private int numPosted_;
      private IChannel channel_;
      private Exception exception_;
      private int bytesTransferred_;
      private IoRequest.Operation op_;
      #region Object pool handling

      /// <summary>
      /// Read and written by the pool manager through IPoolManagerHelper to track which pool the
      /// object belongs to.
      /// </summary>
      private short poolId_ = PoolManager.InvalidPoolIdValue; // Used by the pool manager

      short IPoolManagerHelper.PoolId
      {
         get { return poolId_; }
         set { poolId_ = value; }
      }
      #endregion Object pool handling
   }


}
