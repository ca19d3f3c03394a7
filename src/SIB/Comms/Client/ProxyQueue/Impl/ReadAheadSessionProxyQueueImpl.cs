using System.Collections;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Util;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
  /// <summary> Implements a ReadAhead Queue for a 'session'.</summary>
  internal class ReadAheadSessionProxyQueueImpl : ReadAheadProxyQueueImpl
  {
    #region Instance Fields

    // The unrecoverable reliability for the session
    private Reliability unrecoverableReliability_ = Reliability.NotSpecified;

    #endregion

    #region Class fields

    // Get the class TraceComponent for tracing
    private static readonly TraceComponent tc =
      Tr.Register(
        typeof(ReadAheadSessionProxyQueueImpl)
      , "XmsSibComms"
      , "IBM.XMS.CWSICMessages"
      );

    #endregion

    #region Class constructors

    /// <summary>
    /// Constructor
    /// </summary>
    /// 
    /// <param name="group">
    /// The ProxyQueueConversationGroup over which this ProxyQueue communicates.
    /// </param>
    /// 
    /// <param name="id">
    /// The id for this ProxyQueue
    /// </param>
    /// 
    /// <param name="conversation">
    /// The conversation for the session this ProxyQueue represents.
    /// </param>
    /// 
    /// <param name="unrecoverableReliability">
    /// The Unrecoverable reliability for the session
    /// </param>
    public ReadAheadSessionProxyQueueImpl(
      ProxyQueueConversationGroupImpl group,
      short id,
      IConversation conversation,
      Reliability unrecoverableReliability)
      : base(
             group
           , id
           , conversation)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ctor()");

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ctor(): Params:");
        Tr.Debug(tc, "ctor(): group = " + group);
        Tr.Debug(tc, "ctor(): id = " + id);
        Tr.Debug(tc, "ctor(): conversation = " + conversation);
        Tr.Debug(tc, "ctor(): unrecoverableReliability = " + unrecoverableReliability);
      }

      // Set instance variables.
      type_ = ProxyQueueType.ReadAhead;

      // Obtain the proxy queue from the remote session.
      queue_ = ObtainQueue(type_, null, unrecoverableReliability);

      // IsRecoverable compares against consumerSession_.UnrecoverableReliability, not this field.
      // ObtainQueue receives the value directly as a parameter.
      unrecoverableReliability_ = unrecoverableReliability;

      // readAhead_ is set only if type_ is still ReadAhead after ObtainQueue.
      if (type_ == ProxyQueueType.ReadAhead)
      {
        readAhead_ = true;
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "ctor()");
    }

    #endregion

    #region Class properties

    /// <summary>
    /// Returns the list object itself, not a copy, so callers that modify it modify this queue's
    /// exception list.
    /// </summary>
    public ArrayList ExceptionQueue
    {
      get
      {
        return exceptionQueue_;
      }
    }
    #endregion

    #region Class methods

    /// <summary>
    /// ReceiveNoWait
    /// </summary>
    /// 
    /// <param name="transaction">
    /// The transaction that this SICoreConsumerSession uses.
    /// </param>
    /// 
    /// <returns>
    /// IJsMessage
    /// </returns>
    /// 
    /// <exception cref="JMSException">
    /// 
    /// Thrown if there is a failure in receiving the JsMessage.
    /// </exception>
    public override IJsMessage ReceiveNoWait(
      ISITransaction transaction)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ReceiveNoWait()");
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ReceiveNoWait(): Params: transaction = " + transaction);
      }

      try
      {
        IJsMessage message = null;

        message = base.ReceiveNoWait(transaction);

        // A null result (no message available) is returned as is, with no delete sent. A delete
        // request goes to the server only for messages more reliable than the unrecoverable level;
        // at or below that level nothing is sent.
        if (message != null && IsRecoverable(message))
        {
          // The message will be destroyed on the server
          int transactionId = 0; // Zero means no trans or local transaction outside of a UOW
          MessagePriority lowestPriority = MessagePriority.Medium; // For unprotected we assume the middle of the priority spectrum

          if (transaction != null)
          {
            // Throws InvalidCastException if the transaction is not a TransactionProxy.
            TransactionProxy transactionProxy = (TransactionProxy)transaction;

            transactionId = transactionProxy.TransactionId;
            lowestPriority = transactionProxy.LowestMessagePriority;
          }

          // Delete the message
          SIMessageHandle[] msgs = { message.MessageHandle };
          // Runs under the caller's transaction id and lowest priority, or under 0 and Medium when
          // there is no transaction. If it throws, the exception propagates and the message is not
          // returned; the finally still writes the exit trace.
          convHelper_.DeleteMessages(msgs, transactionId, lowestPriority);
        }

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "ReceiveNoWait(): Returning: " + message);
        }

        return message;
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "ReceiveNoWait()");
      }
    }
    /// <summary>
    /// ReceiveWithWait
    /// </summary>
    /// 
    /// <param name="timeout">
    /// Time to wait for the message
    /// </param>
    /// 
    /// <param name="transaction">
    /// The transaction that this SICoreConsumerSession uses.
    /// </param>
    /// 
    /// <returns>
    /// IJsMessage
    /// </returns>
    /// 
    /// <exception cref="JMSException">
    /// 
    /// Thrown if there is a failure in receiving the JsMessage.
    /// </exception>
    public override IJsMessage ReceiveWithWait(
      long timeout,
      ISITransaction transaction)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "ReceiveWithWait()");
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ReceiveWithWait(): Params:");
        Tr.Debug(tc, "ReceiveWithWait(): timeout = " + timeout);
        Tr.Debug(tc, "ReceiveNoWait(): transaction = " + transaction);
      }

      try
      {
        IJsMessage message = null;

        message = base.ReceiveWithWait(timeout, transaction);

        // The same delete rule as ReceiveNoWait, applied after the wait. A timeout that yields
        // null sends no delete.
        if (message != null && IsRecoverable(message))
        {
          // The message will be destroyed on the server
          int transactionId = 0; // Zero means no trans or local transaction outside of a UOW
          MessagePriority lowestPriority = MessagePriority.Medium; // For unprotected we assume the middle of the priority spectrum

          if (transaction != null)
          {
            TransactionProxy csitp = (TransactionProxy)transaction;

            transactionId = csitp.TransactionId;
            lowestPriority = csitp.LowestMessagePriority;
          }

          // Delete the message
          SIMessageHandle[] msgs = { message.MessageHandle };
          convHelper_.DeleteMessages(msgs, transactionId, lowestPriority);
        }

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "ReceiveWithWait(): Returning: " + message);
        }

        return message;
      }
      finally
      {
        if (tc.EntryEnabled) Tr.Exit(tc, "ReceiveWithWait()");
      }
    }

    /// <summary>
    /// Private methods
    /// </summary>
    /// 
    /// <param name="message">
    /// The message to be checked
    /// </param>
    /// 
    /// <returns>
    ///  True if the reliability of the message is > than the unrecoverable reliability for
    /// the consumer.
    /// </returns>
    private bool IsRecoverable(IJsMessage message)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "IsRecoverable()");

      // The test below is strictly greater than. A message whose reliability equals the
      // unrecoverable level counts as not recoverable.
      bool isRecoverable = false;

      // Retrieve the messages reliability
      Reliability reliability = message.Reliability;

      if (tc.DebugEnabled) Tr.Debug(tc, "IsRecoverable(): Message reliability = " + reliability);

      // Now compare the value to the queue reliability
      if (reliability > consumerSession_.UnrecoverableReliability)
      {
        isRecoverable = true;

        if (tc.DebugEnabled) Tr.Debug(tc, "IsRecoverable(): Message is recoverable.");
      }
      if (tc.EntryEnabled) Tr.Exit(tc, "IsRecoverable()");

      return isRecoverable;
    }

    /// <summary>
    /// ToStringOverride
    /// </summary>
    /// 
    /// <returns>
    ///  Debug string about this ReadAheadSessionProxyQueueImpl instance.
    /// </returns> 
    public override string ToString()
    {
      // The hex hash code tells instances apart in traces, but it is not guaranteed to be unique.
      return "ReadaheadPQ@" + GetHashCode().ToString("X") + ": " + queue_;
    }

    #endregion
  }
}
