/*
 * Holds a fixed array of messages locked for one consumer session and walks it with a cursor, so
 * the owning thread can delete or unlock the message just returned, all returned messages, or
 * those not yet reached. nextIndex_ sits one past the last slot NextLocked handed out, and a slot
 * is set to null once its message is deleted or unlocked, so the counts and the current-message
 * checks skip it. NextLocked, DeleteCurrent, UnlockCurrent and DeleteSeen hold
 * lmeOperationMonitor_ and call CheckValid first, which rejects a call from any thread but
 * owningThread_, after MarkInvalid, or once the session has closed. Only messages whose
 * reliability is above the session's unrecoverable level are sent to the server or the multicast
 * session for deletion or unlocking; other messages are just cleared from the array.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections;

using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;

using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;
using IBM.XMS.Util;
using IBM.XMS.Comms.Multicast;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{

	/// <summary>
	/// Enumeration over locked messages, bound to one owning thread and one consumer session.
	/// </summary>
	internal sealed class LockedMessageEnumerationImpl : ILockedMessageEnumeration
	{
      /// <summary>
      /// Trace component whose EntryEnabled and DebugEnabled flags gate the trace calls in this
      /// class.
      /// </summary>
      private static readonly IBM.XMS.Util.TraceComponent tc = 
			IBM.XMS.Util.Tr.Register(typeof(LockedMessageEnumerationImpl), "XmsSibComms", "IBM.XMS.CWSICMessages");

      /// <summary>
      /// Formats the reason text for state exceptions from resource keys.
      /// </summary>
      private static readonly IBM.XMS.Util.NLSHelper nls = tc.NLSHelper;

      #region Instance variables
      private ConsumerSessionProxy consumerSession_ = null;
      /// <summary>
      /// Slots are nulled as their messages are deleted or unlocked; the caller's array is used in
      /// place, not copied here.
      /// </summary>
      private IJsMessage[]    messages_                = null;
      /// <summary>
      /// Index of the next slot NextLocked examines, so messages_[nextIndex_ - 1] is the current
      /// message; 0 means nothing has been returned yet.
      /// </summary>
      private int             nextIndex_               = 0;
      private IConversationHelper convHelper_          = null;

      /// <summary>
      /// Volatile so that a MarkInvalid call, which takes no lock, is seen by the owning thread's
      /// next CheckValid.
      /// </summary>
      private volatile bool invalid_                  = false;
      /// <summary>
      /// The only thread CheckValid accepts, compared by reference with Thread.CurrentThread.
      /// </summary>
      private Thread          owningThread_            = null;
      private Queue.IQueue        sourceQueue_             = null;
      /// <summary>
      /// Lock held by the cursor and delete or unlock operations; the first constructor takes it
      /// from the caller, so other objects may hold the same lock.
      /// </summary>
      private Object              lmeOperationMonitor_     = null;
      /// <summary>
      /// Handed to the transaction with each message in a multicast transactional delete; it stays
      /// null when the second constructor is used.
      /// </summary>
      private IProxyQueue         proxyQueue_              = null;
      #endregion Instance variables

      #region Constructors
      /// <summary>
      /// Takes the session and the conversation helper from the proxy queue, and rejects a null or
      /// empty messages array or a null owning thread before any field is set.
      /// </summary>
      public LockedMessageEnumerationImpl(   IProxyQueue          proxyQueue,
                                               Queue.IQueue        queue,
                                               IJsMessage[]        messages,
                                               Thread              owningThread,
                                               Object              lmeOperationMonitor)
            {
                  if (tc.EntryEnabled) Tr.Entry(tc, "ctor()");

            try
            {

                  if (tc.DebugEnabled)
                  {
                        Tr.Debug(tc, "ctor(): messages = " + messages);
                        Tr.Debug(tc, "ctor(): owningThread = " + owningThread);
                  }


                  if (messages == null)
                  {
                        if (tc.DebugEnabled) Tr.Debug(tc, "ctor(): messages == null");
                        throw new ArgumentNullException("messages");
                  }

                  // An empty array is refused, so ToString and the cursor always have at least one
                  // slot for enumerations built here.
                  if (messages.Length == 0)
                  {
                        if (tc.DebugEnabled) Tr.Debug(tc, "ctor(): messages.Length <= 0");
                        throw new ArgumentOutOfRangeException("messages.Length");
                  }

                  if (owningThread == null)
                  {
                        if (tc.DebugEnabled) Tr.Debug(tc, "ctor(): owningThread == null");
                        throw new ArgumentNullException("owningThread");
                  }

                  // The proxy queue's session proxy must be a ConsumerSessionProxy, or this cast
                  // throws InvalidCastException.
                  consumerSession_         = (ConsumerSessionProxy)proxyQueue.DestinationSessionProxy;
                  proxyQueue_              = proxyQueue;
                  convHelper_              = proxyQueue.ConversationHelper;
                  sourceQueue_             = queue;
                  lmeOperationMonitor_     = lmeOperationMonitor;

                  messages_                 = messages;
                  owningThread_             = owningThread;

                  // On a multicast session each recoverable, non-null message is locked in the
                  // session at construction, matching the multicast unlock and discard calls made
                  // later.
                  if (consumerSession_.MulticastEnabled)
                  {
                        for(int i=0; i < messages.Length; i++)
                        {
                              // Null entries and unrecoverable messages are skipped, so, for
                              // example, an array [A, null, B] where only A is recoverable locks
                              // only A.
                              if (messages[i] != null && IsRecoverable(messages[i]))
                              {
                                    consumerSession_.LockMessage(messages[i]);
                              }
                        }
                  }

            }
            finally { if (tc.DebugEnabled) Tr.Exit(tc, "ctor()"); }
      }


      ////////////////////////////////////////////////////////////////////////////
      // Constructor taking the conversation helper and the session directly.
      ////////////////////////////////////////////////////////////////////////////
      public LockedMessageEnumerationImpl( IConversationHelper   convHelper,
                          ConsumerSessionProxy session,
                                         IJsMessage[]        messages,
                                         Thread              owningThread)
      {
            // Creates a private monitor, so this lock is shared with nothing else; no argument
            // checks or multicast locking run here, and proxyQueue_ and sourceQueue_ stay null.
            lmeOperationMonitor_ = new Object();
            convHelper_ = convHelper;
            consumerSession_ = session;
            messages_ = messages;
            owningThread_ = owningThread;

      }

      #endregion Constructors

      #region Interface methods
      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.deleteCurrent
      //------------------------------------------------------------------------------
      /// <summary>
      /// Deletes the message most recently returned by NextLocked.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      public void DeleteCurrent(ISITransaction transaction)
      {

            if (tc.EntryEnabled) Tr.Entry(tc, "DeleteCurrent()");
            try
            {

                  // All of DeleteCurrent runs under the monitor so the cursor and the slot it
                  // reads cannot be changed by NextLocked, DeleteSeen or UnlockCurrent halfway
                  // through.
                  lock (lmeOperationMonitor_)
                  {
                        CheckValid();

                        // Fails when NextLocked has not returned anything yet or the current
                        // message was already deleted or unlocked; e.g. after one NextLocked
                        // nextIndex_ is 1 and slot 0 is current.
                        if ((nextIndex_ == 0) || (messages_[nextIndex_ -1] == null))
                        {
                              string reason = nls.FormatResString("LME_DELETE_INVALID_MSG_CWSCO1018");
                              if (tc.DebugEnabled) Tr.Debug(tc, "DeleteCurrent(): " + reason);
                              throw new SINotPossibleInCurrentStateException(reason);
                        }

                        IJsMessage message = messages_[nextIndex_ - 1];

                        // An unrecoverable message makes no server call and is only cleared from
                        // the array below.
                        if (IsRecoverable(message))
                        {
                              IJsMessage[] deleteMessage = new IJsMessage[] { message };

                              if (transaction != null)
                              {
                                    // Locking the transaction object serializes this delete with
                                    // other code that locks the same transaction.
                                    lock (transaction)
                                    {
                                          // A local transaction that has already completed is
                                          // rejected before anything is deleted under it.
                                          if (transaction is LocalTransactionProxy)
                                          {
                                                if (!((LocalTransactionProxy)transaction).IsValid)
                                                {
                                                      throw new SINotPossibleInCurrentStateException(nls.FormatResString("TRANSACTION_COMPLETE_SICO1022"));
                                                }
                                          }
                                          DeleteMessages(deleteMessage, transaction);
                                    }
                              }
                              else
                              {
                                    DeleteMessages(deleteMessage, null);
                              }
                        }

                        // Cleared only after DeleteMessages returns, so a failed delete leaves the
                        // message current and a second DeleteCurrent or UnlockCurrent on it still
                        // finds it.
                        messages_[nextIndex_ - 1] = null;
                  }

            }
            finally { if (tc.EntryEnabled) Tr.Exit(tc, "DeleteCurrent()"); }

      }
      //---------------------------------------------------------------------------


      //---------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.unlockCurrent
      //---------------------------------------------------------------------------
      /// <summary>
      /// Unlocks the message most recently returned by NextLocked.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      public void UnlockCurrent()
      {

            if (tc.EntryEnabled) Tr.Entry(tc, "UnlockCurrent()");
            try
            {

                  lock (lmeOperationMonitor_)
                  {
                        CheckValid();

                        // Same precondition as DeleteCurrent: a message must have been returned
                        // and must not have been deleted or unlocked since.
                        if ((nextIndex_ == 0) || (messages_[nextIndex_ - 1] == null))
                        {
                              string reason = nls.FormatResString("LME_UNLOCK_INVALID_MSG_CWSCO1017");
                              if (tc.DebugEnabled) Tr.Debug(tc, "UnlockCurrent(): " + reason);
                              throw new SINotPossibleInCurrentStateException(reason);
                        }

                        IJsMessage message = messages_[nextIndex_ - 1];

                        if (IsRecoverable(message))
                        {
                              // Multicast sessions unlock by handle in the session; otherwise the
                              // single handle goes to the server through the conversation helper.
                              if (consumerSession_.MulticastEnabled)
                              {
                                    consumerSession_.UnlockMulticastMessage(message.MessageHandle);
                              }
                              else
                              {
                                    convHelper_.UnlockSet(new SIMessageHandle[] { message.MessageHandle });
                              }
                        }

                        // Clearing the slot makes the message count as neither seen nor unseen
                        // from now on.
                        messages_[nextIndex_ - 1] = null;
                  }
            }
            finally { if (tc.EntryEnabled) Tr.Exit(tc, "UnlockCurrent()"); }

      }
      //---------------------------------------------------------------------------


      //---------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.deleteSeen
      //---------------------------------------------------------------------------
      /// <summary>
      /// Deletes all messages already returned by NextLocked.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      public void DeleteSeen(ISITransaction transaction)
      {

            if (tc.EntryEnabled) Tr.Entry(tc, "DeleteSeen()");
            try
            {
                  lock (lmeOperationMonitor_)
                  {
                  CheckValid();
                        // Counts non-null slots below the cursor, an upper bound on the batch
                        // because unrecoverable messages are left out of it.
                        int seenMsgCount = SeenMessageCount;
                  // With nothing seen and still held, the method returns without a server call.
                  if (seenMsgCount > 0)
                  {
                  IJsMessage[] deleteBatch = new IJsMessage[seenMsgCount];

                  int deleteIndex = 0;

                              // Each seen non-null slot is cleared, recoverable or not, before the
                              // delete request is sent, so a failed request leaves those messages
                              // out of the array.
                              for(int i=0;i<nextIndex_;i++)
                              {
                                    if (messages_[i] != null)
                                    {
                                          if (IsRecoverable(messages_[i]))
                                          {
                                                deleteBatch[deleteIndex++] = messages_[i];
                                          }
                                          messages_[i]=null;
                                         }
                                     }

                              // Example: seen slots [A recoverable, null, B unrecoverable] give a
                              // count of 2, a batch of [A, null] and deleteIndex 1, which is
                              // resized to [A].
                              if (deleteIndex > 0)
                              {
                                    // Trimming drops the unused tail so DeleteMessages gets no
                                    // null entries from this batch.
                                    if (deleteIndex < deleteBatch.Length)
                                    {
                                          Array.Resize(ref deleteBatch, deleteIndex);
                                    }

                                    if (transaction != null)
                                    {
                                          // Same transaction handling as DeleteCurrent: serialize
                                          // on the transaction and refuse a completed local
                                          // transaction.
                                          lock (transaction)
                                          {
                                                if (transaction is LocalTransactionProxy)
                                                {
                                                      if (!((LocalTransactionProxy)transaction).IsValid)
                                                      {
                                                            throw new SINotPossibleInCurrentStateException(nls.FormatResString("TRANSACTION_COMPLETE_SICO1022"));
                                                      }
                                                }
                                                DeleteMessages(deleteBatch, transaction);
                                          }
                                    }
                                    else
                                    {
                                          DeleteMessages(deleteBatch, null);
                                    }
                              }
                        }
                  }
            }
            finally { if (tc.EntryEnabled) Tr.Exit(tc, "DeleteSeen()"); }

      }
      //---------------------------------------------------------------------------


      //---------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.deleteMessages
      //---------------------------------------------------------------------------
      /// <summary>
      /// Deletes the array of messages from the queue at the server.
      ///
      /// @param transaction
      /// </summary>
      //---------------------------------------------------------------------------
      private void DeleteMessages(IJsMessage[] messagesToDelete, ISITransaction transaction)
      {
            // Shared by DeleteCurrent and DeleteSeen, which have already dropped unrecoverable
            // messages and checked the transaction.
            if (tc.EntryEnabled) Tr.Entry(tc, "DeleteMessages()");

            if (consumerSession_.MulticastEnabled)
            {
                  // Under a transaction, each message is handed to the transaction with
                  // proxyQueue_ before the discards below.
                  if (transaction != null)
                  {
                        foreach(IJsMessage message in messagesToDelete)
                        {
                              if (message != null)
                              {
                                    ((TransactionProxy)transaction).AddMulticastMessage(message, proxyQueue_);
                              }
                        }
                  }

                  // Each message is discarded from the multicast session by handle, for
                  // transactional and non-transactional deletes alike.
                  for(int i=0; i < messagesToDelete.Length; i++)
                  {
                  consumerSession_.DiscardMessage(messagesToDelete[i].MessageHandle);
                  }
            }
            else
            {
                  // With no transaction the request carries transaction id 0 and Medium priority;
                  // otherwise it uses the transaction's id and its LowestMessagePriority.
                  int transactionId = 0;
                  MessagePriority messagePriority = MessagePriority.Medium;

                  if (transaction != null)
                  {
                        TransactionProxy tp2 = (TransactionProxy)transaction;
                        transactionId = tp2.TransactionId;
                        messagePriority = tp2.LowestMessagePriority;
                  }

                  // Handles are copied in batch order so the server gets one request for the whole
                  // batch.
                  SIMessageHandle[] messageHandles = new SIMessageHandle[messagesToDelete.Length];
                  for(int i=0;i < messagesToDelete.Length;i++)
                  {
                        messageHandles[i] = messagesToDelete[i].MessageHandle;
                  }

                  // One call deletes the whole batch, e.g. three handles in one request instead of
                  // three.
                  convHelper_.DeleteMessages(messageHandles, transactionId, messagePriority);
            }

            if (tc.EntryEnabled) { Tr.Exit(tc, "DeleteMessages()"); }

      }
      //---------------------------------------------------------------------------


      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.remainingMessageCount
      //------------------------------------------------------------------------------
      /// <summary>
      /// The number of messages not yet returned by NextLocked.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      public int RemainingMessageCount
      {
            get
            {
                  if (tc.EntryEnabled) Tr.Entry(tc, "RemainingMessageCount.get()");
              try
            {
                    // Throws instead of returning a count when the enumeration is invalid or used
                    // from another thread.
                    CheckValid();
                         // Counts only non-null slots from the cursor to the end, so messages
                         // already unlocked by UnlockUnseen are not counted.
                         return UnSeenMessageCount;
            }
            finally { if (tc.EntryEnabled) { Tr.Exit(tc, "RemainingMessageCount().get()"); }}
        }
      }
      //---------------------------------------------------------------------------


      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.getConsumerSession
      //------------------------------------------------------------------------------
      /// <summary>
      /// The consumer session the messages were locked for.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      public IConsumerSession ConsumerSession
      {
            get
            {
                  if (tc.EntryEnabled) { Tr.Entry(tc, "IConsumerSession.get()"); }
                  try
                  {
                        // Returns the session only when CheckValid passes.
                        CheckValid();
                        return consumerSession_;
                  }
                  finally {  if (tc.EntryEnabled) Tr.Exit(tc, "IConsumerSession.get()");      }
            }
      }
      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.unlockUnseen
      //------------------------------------------------------------------------------
      /// <summary>
      /// Unlocks all messages not yet returned by NextLocked.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      public void UnlockUnseen()
      {
            if (tc.EntryEnabled) Tr.Entry(tc, "UnlockUnseen");

            // Create an array to hold the messages
            SIMessageHandle[] unseenMessages = new SIMessageHandle[UnSeenMessageCount];

            int count = 0;

            // Each unseen non-null slot is cleared whether or not it is recoverable, so later
            // NextLocked calls skip them and RemainingMessageCount becomes 0.
            for (int i = nextIndex_; i < messages_.Length; i++)
            {
                  if (messages_[i] != null)
                  {
                        if (IsRecoverable(messages_[i]))
                        {
                              unseenMessages[count] = messages_[i].MessageHandle;
                              count++;
                        }
                        messages_[i] = null;
                  }
            }

            // Example: unseen slots [C recoverable, D unrecoverable] give an array of size 2 and
            // count 1, which is resized to [C].
            if (count < unseenMessages.Length)
            {
                  Array.Resize(ref unseenMessages, count);
            }

            // The whole handle array, possibly empty, goes in a single unlock call to the
            // multicast session or to the server.
            if (consumerSession_.MulticastEnabled)
            {
                  consumerSession_.UnlockMulticastMessages(unseenMessages);
            }
            else
            {
                  convHelper_.UnlockSet(unseenMessages);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "UnlockUnseen");
        }

        //------------------------------------------------------------------------------
        // Method: LockedMessageEnumerationImpl.ToString
        //------------------------------------------------------------------------------
        /// <summary>
        ///  Method for use by IBM for debugging and tracing - MAY CHANGE WITHOUT NOTICE
        /// </summary>
        // override ToString method
      //---------------------------------------------------------------------------
        public override string ToString()
      {
                  // Null slots add nothing to the text, and "* " marks the slot at the cursor,
                  // e.g. three messages with nextIndex_ 1 print "[ A, * B, C ]".
                  StringBuilder content = new StringBuilder("[ ");
                  for(int i=0;i<messages_.Length;i++)
                  {
                        // When the cursor is past the end, no slot is marked.
                        if (i == nextIndex_)
                        {
                              content.Append("* ");
                        }
                        content.Append(messages_[i]);
                        // The closing bracket is written only after the last slot, so the list
                        // ends with " ]" and not a trailing comma.
                        if (i == (messages_.Length -1))
                        {
                              content.Append(" ]");
                        }
                        else
                        {
                              content.Append(", ");
                        }
                  }

                  return
                        "LockedMessageEnumerationImpl@" + GetHashCode() +
                        "- contents: " +  content +
                        ", invalid: " + invalid_ +
                        ", nextIndex: " + nextIndex_ +
                        ", consumerSession: " + consumerSession_ +
                        ", owningThread: " + owningThread_ +
                        ", currentThread: " + Thread.CurrentThread;
      }
      //---------------------------------------------------------------------------

		/// <summary>
		/// Whether or not the enumeration has more elements.
		/// </summary>

		public bool HasNext
		{
			get
			{
                  if (tc.EntryEnabled) Tr.Entry(tc, "HasNext");

				// Reads RemainingMessageCount, so an invalid enumeration or another thread gets an
				// exception here instead of false.
				bool hasNext = (RemainingMessageCount > 0);

				if (tc.EntryEnabled) Tr.Exit(tc, "hasNext", hasNext);

				return hasNext;
			}
		}
		//------------------------------------------------------------------------------

      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.nextLocked
      //------------------------------------------------------------------------------
      /// <summary>
      /// Returns the next locked message in the set.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      public ISIBusMessage NextLocked()
      {

            if (tc.EntryEnabled) { Tr.Entry(tc, "NextLocked()"); }
            try
            {
                  IJsMessage message = null;

            lock (lmeOperationMonitor_)
                  {
                  // The check and the cursor walk run under the monitor so the cursor is not moved
                  // by another operation in between.
                  CheckValid();
                  // Loop through the messages array until we find one that isn't null or we get to the end
                  while (nextIndex_ != messages_.Length)
                        {
                              // The cursor moves past every null slot it reads; e.g. with [null,
                              // B] and nextIndex_ 0 it reads slot 0 then slot 1, leaves nextIndex_
                              // at 2 and returns B, which DeleteCurrent then targets.
                              message = messages_[nextIndex_++];
                              if (message != null)
                             {
                                    break;
                              }
                        }
                  }

                  if (tc.DebugEnabled) Tr.Debug(tc, "NextLocked(): Returning : " + message);

                  // Null once the end is reached, with nextIndex_ left equal to the array length.
                  return message;
            }
            finally { if (tc.EntryEnabled) { Tr.Exit(tc, "NextLocked()"); } }
      }
      //---------------------------------------------------------------------------


      #endregion Interface methods

      #region Private helper methods
      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.checkValid
      //------------------------------------------------------------------------------
      /// <summary>
      /// Checks that this enumeration is valid to call operations on at the thread and
      /// conversation levels.
      /// </summary>
      /// <exception>SIException              Thrown if a failure occurs
      /// </exception>
      //------------------------------------------------------------------------------
      private void CheckValid()
      {
            if (tc.EntryEnabled) Tr.Entry(tc, "CheckValid()");
            try
            {

                  // Fails when the enumeration was marked invalid, the session is closed, or the
                  // caller is not the owning thread.
                  if (invalid_ ||
                              consumerSession_.IsClosed ||
                              !Object.ReferenceEquals(Thread.CurrentThread, owningThread_))
                  {
                        if (tc.DebugEnabled) Tr.Debug(tc, "CheckValid(): this is NOT valid.");

                        // The flag is sticky: once any check fails, every later call fails through
                        // invalid_, even from the owning thread.
                        invalid_ = true;
                        throw new SISessionUnavailableException();
                  }
            }
            finally
            {
                  if (tc.EntryEnabled) Tr.Exit(tc, "CheckValid()");
            }
      }
      //---------------------------------------------------------------------------


      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.markInvalid
      //------------------------------------------------------------------------------
      /// <summary>
      /// Called by an operation occuring after commit/rollback to stop further use of this enumeration.
      /// </summary>
      //------------------------------------------------------------------------------
      internal void MarkInvalid()
      {
            if (tc.EntryEnabled) Tr.Entry(tc, "MarkInvalid()");

            // Takes no lock; the volatile flag is read by the next CheckValid on the owning
            // thread.
            invalid_ = true;
            if (tc.EntryEnabled) Tr.Exit(tc, "MarkInvalid()");
      }
      //---------------------------------------------------------------------------

      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.isRecoverable
      //------------------------------------------------------------------------------
      /// <summary>
      /// Whether the message's reliability is above the session's unrecoverable reliability.
      /// </summary>
      //------------------------------------------------------------------------------
      private bool IsRecoverable(IJsMessage msg)
      {
            if (tc.EntryEnabled) Tr.Entry(tc, "IsRecoverable()");

            bool Is_Recoverable = false;

            // Reliability is read from the message itself, so a null msg throws here; callers
            // check for null first.
            Reliability reliability = msg.Reliability;

            if (tc.DebugEnabled) Tr.Debug(tc, "IsRecoverable(): Message Reliability: " + reliability.ToString());

            // Compares the byte values of the two reliability levels and is strictly greater, so a
            // message at exactly the session's unrecoverable level counts as unrecoverable.
            if ((byte) reliability > (byte) consumerSession_.UnrecoverableReliability)
            {
                  Is_Recoverable = true;
            }

            if (tc.DebugEnabled) Tr.Debug(tc, "IsRecoverable(): Returning : " + Is_Recoverable);
            if (tc.EntryEnabled) Tr.Exit(tc, "IsRecoverable()");

            return Is_Recoverable;
      }
      //---------------------------------------------------------------------------

      //---------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.seenMessageCount
      //---------------------------------------------------------------------------
      /// <summary>
      /// The number of messages already returned and not yet deleted.
      /// </summary>
      //------------------------------------------------------------------------------
      private int SeenMessageCount
      {
            get
            {
                  if (tc.EntryEnabled) { Tr.Entry(tc, "SeenMessageCount"); }

                  int result = 0;

                  // Counts non-null slots below the cursor; e.g. [A, null, B, C] with nextIndex_ 3
                  // gives 2.
                  for (int i = 0; i < nextIndex_; i++)
                        if (messages_[i] != null) result++;

                  if (tc.EntryEnabled) { Tr.Exit(tc, "SeenMessageCount", result.ToString()); }
                  return result;
            }
      }
      //---------------------------------------------------------------------------


      //---------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.unSeenMessageCount
      //---------------------------------------------------------------------------
      /// <summary>
      /// The number of messages not yet returned.
      /// </summary>
      //------------------------------------------------------------------------------
      private int UnSeenMessageCount
      {
            get
            {
                  if (tc.EntryEnabled) { Tr.Entry(tc, "UnseenMessageCount"); }

                  int result = 0;

                  // Counts non-null slots from the cursor to the end; for the same [A, null, B, C]
                  // with nextIndex_ 3 it gives 1.
                  for (int i = nextIndex_; i < messages_.Length; i++)
                        if (messages_[i] != null) result++;

                  if (tc.EntryEnabled) { Tr.Exit(tc, "UnseenMessageCount", result); }
                  return result;
            }
      }
      #region Cursor

      //------------------------------------------------------------------------------
      // Method: LockedMessageEnumerationImpl.ResetCursor
      //------------------------------------------------------------------------------
      /// <summary>
      /// Moves the cursor back to the start of the set.
      /// </summary>
      //------------------------------------------------------------------------------
      public void ResetCursor()
      {
            if (tc.EntryEnabled) { Tr.Entry(tc, "ResetCursor()"); }
            try
            {
                  // Rewinding makes every remaining non-null slot unseen again, so DeleteSeen
                  // deletes nothing until NextLocked runs once more, while UnlockUnseen then
                  // covers every message still held; deleted or unlocked slots stay null and are
                  // skipped.
                  nextIndex_ = 0;
            }
            finally { if (tc.EntryEnabled) { Tr.Exit(tc, "ResetCursor()"); } }
      }
      #endregion
    #endregion Private helper methods
  }
}
