using System;
using System.Collections;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client
{
  /// <summary>
  /// Implements the Transaction Proxy.
  /// </summary>
  internal class TransactionProxy : Proxy
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(TransactionProxy), "XmsSibComms", "IBM.XMS.CWSICMessages");

    /// <summary>
    /// Taken from the conversation's link-level state at construction and never changed afterwards.
    /// </summary>
    private int localTransactionId_;

    /// <summary>
    /// True while multicastMessages_ may hold entries; commit and rollback leave the list alone
    /// when it is false.
    /// </summary>
    private bool hasMulticastWork_;

    /// <summary>
    /// Starts at Highest so that the first UpdateLowestMessagePriority call with any smaller value
    /// replaces it; after that it only ever moves down.
    /// </summary>
    protected MessagePriority lowestPriority_ = MessagePriority.Highest;

    /// <summary>
    /// Constructor.
    /// </summary>
    public TransactionProxy (IConversation conversation, ConnectionProxy connectionProxy) : base(conversation,
                                                                                                 connectionProxy)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ctor() ");
      }

      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "ctor(): Params: conversation = " + conversation + ", connectionProxy = " + connectionProxy);
      }

      // The cast throws InvalidCastException if the conversation's attachment is not a
      // ClientLinkLevelState.
      ClientLinkLevelState clientLinkLevelState =
        (ClientLinkLevelState)conversation.LinkLevelAttachment;
      localTransactionId_ = clientLinkLevelState.NextTransactionId();

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ctor()");
      }
    }

    public int TransactionId
    {
      get { return localTransactionId_; }
    }

    public MessagePriority LowestMessagePriority {
      get {
        if (tc.EntryEnabled)
        {
          Tr.Entry(tc, "LowestMessagePriority.get_()");
        }

        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "LowestMessagePriority.get_(): Returns " + lowestPriority_.ToString());
        }

        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "LowestMessagePriority.get_()");
        }

        return lowestPriority_;
      }
    }

    public void UpdateLowestMessagePriority (MessagePriority messagePriority)
    { 
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "UpdateLowestPriority ");
      }

      if (tc.DebugEnabled)
      {
        string s = "UpdateLowestPriority : Params : messagePriority = " + messagePriority + " (" + messagePriority.ToString("d") + ")";
        Tr.Debug(tc, s);
      }

      // If the message prioirty is 'lower' than the current, lowest priority, we will store it
      if (messagePriority < lowestPriority_)
        lowestPriority_ = messagePriority;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "UpdateLowestPriority ");
      }
    }

    /// <summary>
    /// Used as a stack: entries are appended in delivery order and rollback works from the end. It
    /// is also the lock object for the list and the reset of hasMulticastWork_.
    /// </summary>
    private ArrayList multicastMessages_ = new ArrayList();

    internal void AddMulticastMessage (IJsMessage message, IProxyQueue proxyQueue)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "AddMulticastMessage()");
      }

      hasMulticastWork_ = true;

      try
      {
        lock (multicastMessages_)
        {
          // The MulticastMessage constructor casts proxyQueue, so only a
          // MulticastReadAheadProxyQueueImpl can be recorded here; any other queue type throws
          // InvalidCastException.
          multicastMessages_.Add(new MulticastMessage(message.Received, proxyQueue));
        }
      }
      catch (MessageCopyFailedException e)
      {
        // Copy failures are reported to FFDC and reach the caller as a store error.
        FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.TransactionProxy.AddMulticastMessage", "XMS_SIBCOMMS_21", this);
        throw new SIStoreException(e);
      }
      finally
      {
        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "AddMulticastMessage()");
        }
      }
    }

    /// <summary>
    /// Commit only forgets the recorded entries. The messages stay consumed and nothing goes back
    /// to any read-ahead queue.
    /// </summary>
    protected void CommitMulticastMessages ()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "CommitMulticastMessage()");
      }

      if (hasMulticastWork_)
      {
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Committing " + multicastMessages_.Count + " message(s)");
        }

        lock (multicastMessages_)
        {
          multicastMessages_.Clear(); // Remove the multicast messages
          hasMulticastWork_ = false;
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "CommitMulticastMessage()");
      }
    }

    /// <summary>
    /// Returns every recorded message to the front of the read-ahead queue it came from, with its
    /// redelivered count raised by one. The list is then emptied whatever the outcome.
    /// </summary>
    protected void RollbackMulticastMessages ()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "RollbackMulticastMessages()");
      }
      
      try
      {
        if (hasMulticastWork_)
        {
          if (tc.DebugEnabled)
          {
            Tr.Debug(tc, "RollbackMulticast(): There are " + multicastMessages_.Count + " message(s) to rollback.");
          }
          // Lock order is the list first, then each read-ahead queue. Code that takes them the
          // other way round could deadlock against this.
          lock (multicastMessages_)
          {
            try
            {
              // multicastMessages_ is a stack containing entries for messages delivered to
              // all sessions the multicast enabled consumer is attached to.
              bool more = true;
              // Each pass takes the queue of the topmost entry and drains every entry for that
              // queue, so the loop runs once per distinct queue. Example: entries for Q1, Q2, Q1
              // take two passes, with Q1 first.
              while (more)
              {
                // Number of messages we will rollback in this loop iteration
                int messageCount = 0;

                // Retrieve the topmost message on the stack
                int lastMulticastMessage = multicastMessages_.Count - 1;
                MulticastMessage entry = (MulticastMessage)multicastMessages_[lastMulticastMessage];

                // Work out which ProxyQueue and its associated read ahead queue we need to rollback
                MulticastReadAheadProxyQueueImpl proxyQueue = entry.ProxyQueue;

                // This is tricky. The rollback of the queue is only a single operation even
                // though the multicastMessages_ stack may contain multiple messages destined for
                // this same queue. Likewise, some of those messages may be destined to a different
                // queue. The loop below therefore iterates over all messages on the stack, removing
                // (i.e. rolling back) any that belong to the ReadAheadQueue for this ProxyQueue.
                if (tc.DebugEnabled)
                {
                  Tr.Debug(tc, "RollbackMulticastMessages(): Rolling back message(s) to " + entry.ProxyQueue.Queue);
                }
                lock (entry.ProxyQueue.Queue)
                {
                  // Walking downwards means RemoveAt(i) never shifts entries not yet visited.
                  // Because each message is put to the front, the newest goes in first and older
                  // ones land ahead of it, which keeps the delivery order.
                  for (int i = lastMulticastMessage; i >= 0; i--)
                  {
                    entry = (MulticastMessage)multicastMessages_[i];
                    if (entry.ProxyQueue.Queue != proxyQueue.Queue) // This message isn't destined for our queue
                    {
                      continue;
                    }
                    else // Found a message belonging to our queue, so roll it back
                    {
                      // Update redelivered count
                      entry.Message.RedeliveredCount++;
      
                      // Get the message data
                      IByteBuffer data = ((ConsumerSessionProxy)proxyQueue.DestinationSessionProxy).GetMessageBufferFromMessage(entry.Message);
                      
                      // Rollback the changes to the readahead queue
                      ((ReadAheadQueue)proxyQueue.Queue).PutToFront(new QueueData(entry.ProxyQueue, false, data), 0);
                		messageCount++;

                      // Remove this message from the multicastMessages list
                      multicastMessages_.RemoveAt(i);
                    }
                  }
                  // Called once per queue, after all of its messages are back, rather than once
                  // per message.
                  proxyQueue.Nudge(); // Signal the proxyqueue to try to get more messages for the MCE
                }
                if (tc.DebugEnabled)
                {
                  Tr.Debug(tc, "RollbackMulticastMessages(): Rolled back " + messageCount + " message(s).");
                }
                // Every pass removes at least the topmost entry, so the list shrinks and the loop
                // ends.
                if (multicastMessages_.Count <= 0)
                  more = false;
              }
            }
            catch (MessageEncodeFailedException e)
            {
              FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.TransactionProxy.RollbackMulticastMessage", "XMS_SIBCOMMS_22", this);
              throw new SIConnectionLostException(e);
            }
            finally
            {
              // Runs even when encoding fails, so a failed rollback leaves no entries behind for a
              // later rollback to repeat.
              multicastMessages_.Clear(); // Remove the multicast messages
              hasMulticastWork_ = false;
            }
          }
        }
  		}
  		finally
  		{
        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "RollbackMulticastMessages()");
        }
      }
    }
  }

  internal sealed class MulticastMessage
  {
    private IJsMessage message_;

    private MulticastReadAheadProxyQueueImpl proxyQueue_;

    public MulticastMessage (IJsMessage message, IProxyQueue proxyQueue)
    {
      message_ = message;
      proxyQueue_ = (MulticastReadAheadProxyQueueImpl)proxyQueue;
    }

    public IJsMessage Message
    {
      get { return message_; }
    }

    public MulticastReadAheadProxyQueueImpl ProxyQueue
    {
      get { return proxyQueue_; }
    }
  }
}
