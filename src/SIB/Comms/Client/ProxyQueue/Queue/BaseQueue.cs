using System;
using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue
{
  /// <summary>
  /// The base queue from which all others are derived.
  /// </summary>
  internal abstract class BaseQueue : IQueue
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(BaseQueue), "XmsSibComms", "IBM.XMS.CWSICMessages");

    /// <summary>
    /// Shared by every queue subclass.
    /// </summary>
    private static JsMessageFactory messageFactoryImpl_ = JsMessageFactory.Instance;

    /// <summary>
    /// Puts data at the end of the queue.
    /// </summary>
    /// <param name="queueData">
    /// Data to be queued.
    /// </param>
    public abstract void Put (QueueData queueData, short msgBatch);

    public abstract void DeliverBatch (int batchSize, short id, IConversationHelper convHelper);

    public abstract IJsMessage Get (short id);

    public abstract bool IsEmpty (short sessionId);

    public abstract bool IsQueueEmpty { get; }

    /// <summary>
    /// Required interface method.
    /// </summary>
    public abstract void UnlockAll();

    public abstract void Purge (short sessionId);

    public abstract Object ConcurrentAccessLock { get; }

    /// <summary>
    /// Converts a ByteBuffer to a JsMessage
    /// </summary>
    /// <param name="buffer">
    /// buffer containing the message to convert.
    /// </param>
    /// <returns>
    /// The resultant JsMessage.
    /// </returns>
    protected IJsMessage Convert (IByteBuffer buffer)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Convert()");
      }

      // Stays null when no factory is available, so callers must handle a null message.
      IJsMessage message = null;
      try
      {
        if (messageFactoryImpl_ != null)
        {
          // Only the bytes from Position up to Limit are converted. For example, Position 4 and
          // Limit 20 give a 16-byte message starting at offset 4.
          message = messageFactoryImpl_.CreateInboundJsMessage(buffer.ByteArray,
                                                               buffer.Position,
                                                               buffer.Limit - buffer.Position);
        }
        else
        {
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "Convert(): messageFactoryImpl_ == null");
          }
        }
      }
      finally
      {
        // Runs in finally so the exit trace pairs with the entry trace even when message creation
        // throws.
        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "Convert()");
        }
      }

      return message;
    }
  }
}
