/*
 * Provides the IAsyncResult that AbstractChannel returns from BeginSend and BeginReceive. It holds
 * the caller's callback and state, the delegate result once the operation has started, and the
 * saved buffer for a queued operation. Set marks the operation complete, runs the callback, and
 * then signals the AutoResetEvent that is exposed as AsyncWaitHandle.
 */
using System;
using System.Threading;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.Channels
{
  class HttpAsyncResult : IAsyncResult
  {
    private Object state;
    private bool completedSynchronously;
    private bool isCompleted = false;

    private AsyncCallback callback;
    private IAsyncResult delegateAsyncResult;

    //data we may want to save and transmit accross multiple calls to the underlying channel in
    //the event of a re-connect
    private IByteBuffer sendBuffer = null;
    private IByteBuffer receiveBuffer = null;

    /// <summary>
    /// Auto-reset: each Set releases one waiting thread, and the event then returns to unsignaled.
    /// </summary>
    private AutoResetEvent resetEvent = new AutoResetEvent(false);

    internal HttpAsyncResult(AsyncCallback callback, Object state)
    {
      this.callback = callback;
      this.state = state;
    }

    internal IByteBuffer SendBuffer
    {
      get
      {
        return sendBuffer;
      }
      set
      {
        sendBuffer = value;
      }
    }

    internal IByteBuffer ReceiveBuffer
    {
      get
      {
        return receiveBuffer;
      }
      set
      {
        receiveBuffer = value;
      }
    }

    public Object AsyncState
    {
      get
      {
        return state;
      }
    }

    public WaitHandle AsyncWaitHandle
    {
      get
      {
        return resetEvent;
      }
    }

    public Boolean CompletedSynchronously
    {
      get
      {
        return completedSynchronously;
      }
    }

    public Boolean IsCompleted
    {
      get
      {
        return isCompleted;
      }
    }

    /// <summary>
    /// Holds the result of the delegate BeginInvoke; the End methods cast it to AsyncResult to
    /// reach the delegate and call EndInvoke.
    /// </summary>
    public IAsyncResult DelegateAsyncResult
    {
      get
      {
        return delegateAsyncResult;
      }
      set
      {
        delegateAsyncResult = value;
      }
    }

    public Boolean WaitOne()
    {
      return resetEvent.WaitOne();
    }

    /// <summary>
    /// IsCompleted is set before the callback runs so the callback sees true. The event is
    /// signalled only after the callback returns, so WaitOne wakes after it.
    /// </summary>
    public bool Set()
    {
      isCompleted = true;

      if (callback != null)
      {
        callback(this);
      }

      return resetEvent.Set();
    }
  }
}
