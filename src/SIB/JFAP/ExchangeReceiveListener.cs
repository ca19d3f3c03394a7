using System;
using System.Threading;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.JFAP
{
  /// <summary>
  /// A convenience class that helps implement exchanges in the JFAP protocol
  /// implementation. Signals the event given at construction time when a
  /// reply or an error is received.
  /// </summary>
  internal class ExchangeReceiveListener : IReceiveListener
  {
    /// <summary>
    /// Keep trace happy.
    /// </summary>
    private static TraceComponent tc = Tr.Register(typeof(ExchangeReceiveListener), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");


    /// <summary>
    /// Used to unblock the calling thread.
    /// </summary>
    private ManualResetEvent completionEvent_;

    /// <summary>
    /// The exception, if any.
    /// </summary>
    private SIConnectionLostException ex_;

    /// <summary>
    /// The data, if any.
    /// </summary>
    private IByteBuffer data_;

    /// <summary>
    /// The segment type, if any.
    /// </summary>
    private JFAPSegmentType segmentType_;

    /// <summary>
    /// The request number, if any.
    /// </summary>
    private ushort requestNumber_;

    /// <summary>
    /// The priority, if any.
    /// </summary>
    private IoPriority priority_;

    /// <summary>
    /// Initialize a receive listener.
    /// </summary>
    /// <param name="requestNumber">The request number.</param>
    /// <param name="completionEvent">The event for completion.</param>
    public ExchangeReceiveListener(ushort requestNumber, ManualResetEvent completionEvent)
    {
      // OnNewData and OnError call Set on this event without checking it, so a missing event is
      // rejected here rather than inside a callback.
      if (completionEvent == null)
      {
        throw new ArgumentNullException("completionEvent");
      }

      // Keeps the constructor value until OnNewData replaces it with the number from the reply, so
      // Reply reports a number even if no data arrived.
      requestNumber_ = requestNumber;
      completionEvent_ = completionEvent;
    } // ExchangeReceiveListener(ushort, ManualResetEvent)

    /// <summary>
    /// Called when new data arrives on the conversation.
    /// </summary>
    /// <param name="data">Bytes transferred (from the socket).</param>
    /// <param name="segmentType">Segment type</param>
    /// <param name="requestNumber">Request number (correlation id)</param>
    /// <param name="priority">Priority of write.</param>
    /// <param name="conversation">The conversation.</param>
    /// <param name="pooledBufferHint">Is an optimization during pooling, irrelavant.</param>
    /// <param name="partOfExchange">Is the data an exchange?</param>
    /// <param name="state">Opaque state.</param>
    void IReceiveListener.OnNewData(
                            IByteBuffer data,
                            JFAPSegmentType segmentType,
                            ushort requestNumber,
                            IoPriority priority,
                            IConversation conversation,
                            bool pooledBufferHint,
                            bool partOfExchange,
                            Object state)
    {
      // Fields are stored before Set so the thread released by the event finds them filled in.
      data_ = data;
      segmentType_ = segmentType;
      requestNumber_ = requestNumber;
      priority_ = priority;
      // The event is never reset here and stays signalled, so a later callback overwrites the
      // fields without blocking anyone again.
      completionEvent_.Set();
    } // OnNewData(<various parameters>)



    /// <summary>
    /// Called when Connection Lost occurs.
    /// </summary>
    /// <param name="exception">The exception.</param>
    /// <param name="segmentType">The segment type.</param>
    /// <param name="requestNumber">The request number (correlation id)</param>
    /// <param name="priority">I/O priority.</param>
    /// <param name="conversation">The conversation, the source of the exception.</param>
    /// <param name="state">Opaque state.</param>
    void IReceiveListener.OnError(
                              SIConnectionLostException exception,
                              JFAPSegmentType segmentType,
                              ushort requestNumber,
                              IoPriority priority,
                              IConversation conversation,
                              Object state)
    {
      // Only the exception is recorded; data, segment type and priority keep their earlier values,
      // which are defaults if no reply came.
      ex_ = exception;
      completionEvent_.Set();
    } // OnError(<various params>)


    /// <summary>
    /// Was the operation successful?
    /// </summary>
    public Boolean Success
    {
      // Also true before any callback has run, so it is meaningful only once the event is
      // signalled.
      get { return ex_ == null; }
    }

    /// <summary>
    /// Was there an exception? Null if not.
    /// </summary>
    public SIConnectionLostException Exception
    {
      get { return ex_; }
    }

    /// <summary>
    /// Get a Reply object constructed from the bytes on the wire.
    /// </summary>
    public ReplyData Reply
    {
      get
      {
        // A new ReplyData is built on every read, taking the field values at that moment.
        ReplyData returnValue = new ReplyData();
        returnValue.data = data_;
        returnValue.segmentType = segmentType_;
        returnValue.requestNumber = requestNumber_;
        returnValue.priority = priority_;
        return returnValue;
      }
    }
  } // ExchangeReceiveListener
} // IBM.XMS.SIB.JFAP
