/*
 * Carries the state of one asynchronous operation between a begin call and its matching end call.
 * It holds the caller's callback and state object, the byte counts and buffers of a send or
 * receive in progress, an accepted socket and any exception raised. The working side fills these
 * properties and then calls Set, which marks the operation complete, runs the callback and signals
 * the wait handle. The ending side blocks in WaitOne or on AsyncWaitHandle and then reads the
 * results back from the same object.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using IBM.XMS.Util;

namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// Internal, only used by SecureSocket.
  /// Used to pass info between begin and end methods.
  /// </summary>
  internal class AsyncResult : IAsyncResult
  {
    private Object           state;
    private Exception        exception             = null;
    private Boolean          completedSynchronously= false; 
    private Boolean          isCompleted           = false;
    private AsyncCallback    callback              = null;
    /// <summary>
    /// Auto-reset, so each Set releases at most one waiting thread and the handle then falls back
    /// to unsignalled. A second WaitOne after that blocks until Set is called again.
    /// </summary>
    private AutoResetEvent   resetEvent            = new AutoResetEvent(false);
    private Socket           acceptedSocket        = null;
    private int              bytesReceived         = 0;
    private int              bytesSent             = 0;
    private int              bytesTotalUserDataToSend = 0;
    private int              sendCount             = 0;
    private IByteBuffer      callersReceiveBuffer  = null;
    private IByteBuffer      receiveBuffer         = null;
    private SocketFlags      receiveFlags;


    /// <summary>
    /// The callback may be null, in which case Set only flags completion and signals the handle.
    /// The state object is kept as given and handed back unchanged through AsyncState.
    /// </summary>
    internal AsyncResult(AsyncCallback callback, Object state)
    {
      this.callback = callback; 
      this.state    = state;
    }
    
    /// <summary>
    /// AcceptedSocket
    /// </summary>
    internal Socket AcceptedSocket
    {
      get
      {
        return acceptedSocket;
      }
      set
      {
        acceptedSocket = value;
      }
    }

    /// <summary>
    /// BytesReceived
    /// </summary>
    internal int BytesReceived
    {
      get
      {
        return bytesReceived;
      }
      set
      {
        bytesReceived = value;
      }
    }

    /// <summary>
    /// BytesSent
    /// </summary>
    internal int BytesSent
    {
      get
      {
        return bytesSent;
      }
      set
      {
        bytesSent = value;
      }
    }
    

    /// <summary>
    /// BytesTotalUserDataToSend
    /// </summary>
    internal int BytesTotalUserDataToSend
    {
      get
      {
        return bytesTotalUserDataToSend;
      }
      set
      {
        bytesTotalUserDataToSend = value;
      }
    }
 

    /// <summary>
    /// Exception
    /// </summary>
    internal Exception Exception
    {
      get
      {
        return exception; 
      }
      set
      {
        exception = value;
      }
    }


    /// <summary>
    /// SendCount
    /// </summary>
    internal int SendCount
    {
      get
      {
        return sendCount;
      }
      set
      {
        sendCount = value;
      }
    }
  


    /// <summary>
    /// ReceiveBuffer
    /// </summary>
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

    /// <summary>
    /// CallersReceiveBuffer
    /// </summary>
    internal IByteBuffer CallersReceiveBuffer
    {
      get
      {
        return callersReceiveBuffer;
      }
      set
      {
        callersReceiveBuffer = value;
      }
    }  

    /// <summary>
    /// ReceiveFlags
    /// </summary>
    internal SocketFlags ReceiveFlags
    {
      get
      {
        return receiveFlags;
      }
      set
      {
        receiveFlags = value;
      }
    }  

     
    // IAsyncResult Members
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


    // Other methods
    public Boolean WaitOne()
    {
      return resetEvent.WaitOne();
    }

    public Boolean Set()
    {
      // Completion is flagged before the callback runs, so a callback that reads IsCompleted
      // already sees true.
      isCompleted = true;

      // The callback runs on whichever thread calls Set, and it runs before the handle is
      // signalled. A thread blocked in WaitOne is therefore released only after the callback has
      // returned.
      if (callback != null)
      {
        callback(this);
      }

      // Returns whatever EventWaitHandle.Set reports for the internal event.
      return resetEvent.Set();
    }
    
  }
}
