/*
 * Runs the subclass's blocking Send and Receive asynchronously through delegate BeginInvoke,
 * letting only one send and one receive run at a time on this channel. A BeginSend or BeginReceive
 * that arrives while another is active wraps its buffer region in a byte buffer and queues its
 * HttpAsyncResult. When the running call finishes, the completion callback signals that result,
 * then dequeues the next one and starts it from its saved buffer. EndSend and EndReceive fetch the
 * delegate's result under the same lock and call EndInvoke to get the byte count. Close forwards
 * to the subclass Dispose, and ThrowIfDisposed guards every public entry point.
 */
using System;
using System.Runtime.Remoting.Messaging;
using System.Collections;

using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  internal abstract class AbstractChannel : IChannel
  {
    static readonly TraceComponent tc = Tr.Register(typeof(AbstractChannel), "XmsComms", "IBM.XMS.CWSICMessages");

    static AbstractChannel()
    {
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "@(#) 1.7 clients/dotnetclient/src/code/Comms/Impl/HttpTunnel/AbstractChannel.cs, netClient, nn00 09/03/09 14:49:20");
      }
    }

    /// <summary>
    /// These delegates match the Send and Receive signatures, so BeginInvoke can run the blocking
    /// calls on a thread-pool thread and EndInvoke can collect their return values.
    /// </summary>
    protected delegate int ReceiveDelegate(byte[] buffer, int offset, int count);
    protected delegate int SendDelegate(byte[] buffer, int offset, int count);

    protected ReceiveDelegate receiveDelegate;
    protected SendDelegate sendDelegate;

    /// <summary>
    /// Kept as an int so subclasses can use Interlocked.Increment on it in Dispose; any nonzero
    /// value means disposed.
    /// </summary>
    protected int disposed_ = 0;

    // pending means sends/receives on my logical connection that are
    // waiting for my active logical send/receive to finish.  don't
    // confuse with physical pending!
    Queue pendingSends = new Queue();
    /// <summary>
    /// Each queue's SyncRoot is also the lock that guards the matching active field below.
    /// </summary>
    Queue pendingReceives = new Queue();

    /// <summary>
    /// Null means no send is running, so the next BeginSend may start at once; read and written
    /// only under the pendingSends lock.
    /// </summary>
    HttpAsyncResult activeSend = null;
    HttpAsyncResult activeReceive = null;

    protected AbstractChannel()
    {
      // Bound to the abstract Send and Receive, so each invocation reaches the subclass override.
      receiveDelegate = new ReceiveDelegate(Receive);
      sendDelegate = new SendDelegate(Send);
    }

    /// <summary>
    /// Set runs the caller's callback and signals its wait handle before the next queued send
    /// starts, so completions are reported in queue order.
    /// </summary>
    private void SendCompleteCallback(IAsyncResult ar)
    {
      ((HttpAsyncResult)ar.AsyncState).Set();

      lock (pendingSends.SyncRoot)
      {
        // An empty queue clears activeSend, which lets the next BeginSend start directly instead
        // of queueing.
        if (pendingSends.Count == 0)
        {
          activeSend = null;
          return;
        }
        activeSend = (HttpAsyncResult)pendingSends.Dequeue();
        // A queued send has no raw arguments left, so it is started from the saved buffer's
        // position and remaining count.
        IByteBuffer saved = activeSend.SendBuffer;
        activeSend.DelegateAsyncResult = sendDelegate.BeginInvoke(saved.ByteArray,
                                                                  saved.Position,
                                                                  saved.NumberRemaining,
                                                                  new AsyncCallback(SendCompleteCallback),
                                                                  activeSend);
      }
    }

    /// <summary>
    /// Mirrors SendCompleteCallback for receives, using the pendingReceives lock and queue.
    /// </summary>
    private void ReceiveCompleteCallback(IAsyncResult ar)
    {
      ((HttpAsyncResult)ar.AsyncState).Set();

      lock (pendingReceives.SyncRoot)
      {
        if (pendingReceives.Count == 0)
        {
          activeReceive = null;
          return;
        }
        activeReceive = (HttpAsyncResult)pendingReceives.Dequeue();
        IByteBuffer saved = activeReceive.ReceiveBuffer;
        activeReceive.DelegateAsyncResult = receiveDelegate.BeginInvoke(saved.ByteArray,
                                                                        saved.Position,
                                                                        saved.NumberRemaining,
                                                                        new AsyncCallback(ReceiveCompleteCallback),
                                                                        activeReceive);
      }
    }

    public IAsyncResult BeginSend(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "BeginSend");
      }

      ThrowIfDisposed();

      HttpAsyncResult ar = new HttpAsyncResult(callback, state);
      lock (pendingSends.SyncRoot)
      {
        // Nothing is running, so this send starts now and becomes the active one.
        if (activeSend == null)
        {
          activeSend = ar;
          ar.DelegateAsyncResult = sendDelegate.BeginInvoke(buffer, offset, count, new AsyncCallback(SendCompleteCallback), ar);

          if (tc.EntryEnabled)
          {
            Tr.Exit(tc, "BeginSend");
          }
          return ar;
        }
        else
        {
          // Another send is running: keep this buffer region with the result and queue it.
          // DelegateAsyncResult is assigned only when SendCompleteCallback later starts it.
          IByteBuffer saved = ByteBufferFactory.Instance.Make(buffer, offset, count);
          ar.SendBuffer = saved;
          pendingSends.Enqueue(ar);
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "BeginSend");
      }
      return ar;
    }

    public int EndSend(IAsyncResult ar)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "EndSend");
      }
      ThrowIfDisposed();

      HttpAsyncResult result = (HttpAsyncResult)ar;
      AsyncResult delegateResult;
      lock (pendingSends.SyncRoot)
      {
        // Read under the lock because a callback thread may be assigning DelegateAsyncResult for a
        // queued send.
        delegateResult = (AsyncResult)result.DelegateAsyncResult;
      }
      SendDelegate d = (SendDelegate)delegateResult.AsyncDelegate;
      // EndInvoke blocks until the delegate finishes, and it rethrows any exception the subclass
      // Send raised.
      int returnValue = d.EndInvoke(delegateResult);
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "END SEND " + returnValue);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "EndSend");
      }
      return returnValue;
    }

    public IAsyncResult BeginReceive(byte[] buffer, int offset, int count, AsyncCallback callback, Object state)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "BeginReceive");
      }

      ThrowIfDisposed();

      HttpAsyncResult ar = new HttpAsyncResult(callback, state);
      lock (pendingReceives.SyncRoot)
      {
        if (activeReceive == null)
        {
          activeReceive = ar;
          ar.DelegateAsyncResult = receiveDelegate.BeginInvoke(buffer, offset, count, new AsyncCallback(ReceiveCompleteCallback), ar);

          if (tc.EntryEnabled)
          {
            Tr.Exit(tc, "BeginReceive");
          }

          return ar;
        }
        else
        {
          IByteBuffer saved = ByteBufferFactory.Instance.Make(buffer, offset, count);

          ar.ReceiveBuffer = saved;
          pendingReceives.Enqueue(ar);
        }
      }
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "BeginReceive");
      }
      return ar;
    }

    public int EndReceive(IAsyncResult ar)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "EndReceive");
      }
      ThrowIfDisposed();
      HttpAsyncResult result = (HttpAsyncResult)ar;
      AsyncResult delegateResult;

      lock (pendingReceives.SyncRoot)
      {
        // Read under the lock for the same reason as in EndSend.
        delegateResult = (AsyncResult)result.DelegateAsyncResult;
      }

      ReceiveDelegate d = (ReceiveDelegate)delegateResult.AsyncDelegate;

      int returnValue = d.EndInvoke(delegateResult);

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "EndReceive");
      }
      return returnValue;
    }

    public void Close()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Close");
      }

      Dispose();

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Close");
      }
    }

    public abstract int Send(byte[] buffer, int offset, int count);
    public abstract int Receive(byte[] buffer, int offset, int count);
    public abstract void Dispose();

    /// <summary>
    /// No-op by default; HttpChannel overrides it to restart both underlying channels.
    /// </summary>
    public virtual void Restart()
    {

    }

    protected void ThrowIfDisposed()
    {
      // Dispose implementations increment disposed_, so every call after the first also finds it
      // nonzero.
      if (disposed_ != 0)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "GO AWAY. I am disposed.");
        }
        throw new ObjectDisposedException(GetType().FullName);
      }
    }
  }

}
