using System;
using System.Collections;
using IBM.XMS.Comms;
using IBM.XMS.Util;
using IBM.XMS.SIB.JFAP.Packets;

namespace IBM.XMS.SIB.JFAP
{
  // Represents a send request held on the outbound queue
  // We are special because we can be enumerated.
  // When we're enumerated, we enumerate our Builder.

  class SendRequest : IEnumerable, IPoolManagerHelper
  {
    private readonly TraceComponent tc = Tr.Register(
      typeof(SendRequest),
      "XmsSibJFAP",
      "IBM.XMS.CWSIJMessages");

    /// <summary>
    /// The builder is created once and kept for the life of this object; Reset and Clear recycle it
    /// rather than replace it.
    /// </summary>
    public SendRequest() 
    { builder_ = new SendRequestBuilder(); }

    /// <summary>
    /// Starts as the invalid pool id until a value is set through PoolId.
    /// </summary>
    private short poolId_ = PoolManager.InvalidPoolIdValue;

    // Our builder
    private SendRequestBuilder builder_;

    // Object to call back when we're done
    private ISendListener sendListener_;

    // True if this send should be flowed back to the
    // application when it's complete
    private bool userRequest_;

    // True if the connection should be closed after this send
    private bool terminate_;

    // State object from the sender, for sender's convenience
    private Object state_;


    // Counter which is used to notice when an event has to be called
    private int numPacketsComplete_ = 0;

    // The number of bytes transferred in the entire request
    private int bytesTransferred_ = 0;

    // Exception if one occurred
    private Exception exception_ = null;

    // Number of packets we think it will take to send
    private int numSendPacketsNeeded_;


    // Delegate to call with your local reference, to call our delegate
    private static IoCompletionCallback asyncIoCompleteHandler_
    = new IoCompletionCallback(IoCompleteHandler);
    /// <summary>
    /// One static delegate serves every request. The state passed with each packet is cast back to
    /// the SendRequest whose counters it updates.
    /// </summary>
    internal IoCompletionCallback AsyncIoCompleteHandler
    {
      get { return asyncIoCompleteHandler_; }
    }


    // Called when a packet of which we are a parent is sent (or fails)
    private static void IoCompleteHandler(int bytesTransferred, Exception ex, Object state)
    {
      ((SendRequest)state).SendPacketComplete(bytesTransferred, ex);
    }


    // Delegate to use for our own notification
    private IoCompletionCallback sendRequestCompleteHandler_;
    public IoCompletionCallback RequestCompleteHandler
    {
      set { sendRequestCompleteHandler_ = value; }
    }


    // Called when a packet in this request is complete
    private void SendPacketComplete(int bytesTransferred, Exception ex)
    {
      // This just increments the counter
      bool done;

      // Completions are serialized by this lock so that exactly one caller sees the count reach
      // the target.
      lock (this)
      {
        bytesTransferred_ += bytesTransferred;

        // Only the first failure is kept; exceptions from later packets are dropped.
        if (ex != null && exception_ == null)
        {
          exception_ = ex;
        }

        // Uses equality rather than >=, so the handler fires once per Reset; any completions past
        // the expected count never fire it again.
        if (++numPacketsComplete_ == numSendPacketsNeeded_)
        {
          done = true;
        }
        else
        {
          done = false;
        }
      }

      // This is called outside the lock and is the last statement, because after it this object
      // may already have been reused.
      if (done && sendRequestCompleteHandler_ != null)
      {
        // The handler will call our listener, which
        // may well put us back on the pool
        sendRequestCompleteHandler_(bytesTransferred_, exception_, this);
      }
    }


    // Call only from Reset() -- empty out previous values of our fields
    private void SetFields(ISendListener sendListener, bool userRequest,
           bool terminate, object state)
    {
      // The completion handler is not touched here; it is set only through RequestCompleteHandler
      // and cleared only in Clear.
      sendListener_ = sendListener;
      userRequest_ = userRequest;
      terminate_ = terminate;
      state_ = state;
      // Zeroing the counters makes completions count afresh for this use of the request.
      numPacketsComplete_ = 0;
      bytesTransferred_ = 0;
      exception_ = null;
    }


    // Called by PoolManager when we're freed
    public void Clear()
    {
      sendListener_ = null;
      state_ = null;
      exception_ = null;
      sendRequestCompleteHandler_ = null;

      // The builder drops its connection, conversation and data references too, so a pooled
      // request keeps no buffers alive.
      builder_.Clear();
    }


    // Enumeration stuff.
    // We merely call our builder, since we *are* enumerable.

    public IEnumerator GetEnumerator()
    {
      // Always the same builder instance. Enumeration can't be restarted (its Reset throws), and a
      // second call resumes where the first one stopped.
      return builder_;
    }


    // Reset vs ordinary message

    public void Reset(
           JFAPConnection connection,
           IByteBuffer[] data,
           IoPriority priority,
           bool pooled,
           bool exchange,
           JFAPSegmentType segmentType,
           ushort requestNumber,
           IConversation conversation,
           ISendListener sendListener,
           bool userRequest,
           bool terminate,
           Object state)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Reset()");
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Reset(): Parameters:");
        Tr.Debug(tc, "connection = " + connection);
        Tr.Debug(tc, "data = " + data);
        Tr.Debug(tc, "priority = " + priority);
        Tr.Debug(tc, "pooled = " + pooled);
        Tr.Debug(tc, "exchange = " + exchange);
        Tr.Debug(tc, "segmentType = " + segmentType);
        Tr.Debug(tc, "requestNumber = " + requestNumber);
        Tr.Debug(tc, "conversation = " + conversation);
        Tr.Debug(tc, "sendListener = " + sendListener);
        Tr.Debug(tc, "userRequest = " + userRequest);
        Tr.Debug(tc, "terminate = " + terminate);
      }

      builder_.Reset(
               connection,
               data,
               priority,
               pooled,
               exchange,
               segmentType,
               requestNumber,
               conversation,
               this);

      // Must follow builder_.Reset, which is where the count is computed; SendPacketComplete
      // compares against it.
      numSendPacketsNeeded_ = builder_.NumberOfPacketsNeeded;

      // Counters are cleared before any packet exists, since packets are only built while the
      // builder is enumerated.
      SetFields(sendListener, userRequest, terminate, state);

      if (tc.EntryEnabled) Tr.Exit(tc, "Reset()");
    }


    // Reset vs connection segment message

    public void Reset(
           JFAPConnection connection,
           IByteBuffer[] data,
           IoPriority priority,
           bool pooled,
           bool exchange,
           JFAPSegmentType segmentType,
           ISendListener sendListener,
           bool userRequest,
           bool terminate,
           Object state)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Reset()");
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "Reset(): Parameters:");
        Tr.Debug(tc, "connection = " + connection);
        Tr.Debug(tc, "data = " + data);
        Tr.Debug(tc, "priority = " + priority);
        Tr.Debug(tc, "pooled = " + pooled);
        Tr.Debug(tc, "exchange = " + exchange);
        Tr.Debug(tc, "segmentType = " + segmentType);
        Tr.Debug(tc, "sendListener = " + sendListener);
        Tr.Debug(tc, "userRequest = " + userRequest);
        Tr.Debug(tc, "terminate = " + terminate);
      }

      builder_.Reset(
               connection,
               data,
               priority,
               pooled,
               exchange,
               segmentType,
               this);

      // Read after builder_.Reset for the same reason as in the other overload.
      numSendPacketsNeeded_ = builder_.NumberOfPacketsNeeded;

      SetFields(sendListener, userRequest, terminate, state);

      if (tc.EntryEnabled) Tr.Exit(tc, "Reset()");
    }


    public IConversation Conversation
    {
      get { return builder_.Conversation; }
    }
    public JFAPSegmentType JFAPSegmentType
    {
      get { return builder_.JFAPSegmentType; }
    }
    public ushort RequestNumber
    {
      get { return builder_.RequestNumber; }
    }
    public IoPriority Priority
    {
      get { return builder_.Priority; }
      // Writes through to the builder, so packets built after the change carry the new priority.
      set { builder_.Priority = value; }
    }
    public Object State
    {
      get { return state_; }
    }
    public ISendListener SendListener
    {
      get { return sendListener_; }
    }
    public bool Terminate
    {
      get { return terminate_; }
    }

    public short PoolId { get => poolId_; set => poolId_ = value; }
  }
}
