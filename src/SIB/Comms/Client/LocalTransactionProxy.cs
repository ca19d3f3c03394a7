/*
 * Client side of a local, uncoordinated transaction. Commit and Rollback share one validity flag:
 * each checks it, clears it, settles the multicast messages and then sends a 6-byte request
 * holding the connection object id and the transaction id. Each then waits for the server's reply
 * and checks its completion status. Once either method has been called, any later Commit or
 * Rollback throws SINotPossibleInCurrentStateException. IsValid exposes the same flag, which
 * ProducerSessionProxy.Send checks before sending under this transaction.
 */
using System;

using IBM.XMS.Util;

using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.JFAP;

using IBM.XMS.Core;

namespace IBM.XMS.SIB.Comms.Client
{
     /// <summary>
     /// The local transaction proxy. Encapsulates state associated with local
     /// transactions.
     /// </summary>
     class LocalTransactionProxy : TransactionProxy, ISIUncoordinatedTransaction
     {

          /// <summary>
          /// The entry to be traced.
          /// </summary>
          private static readonly TraceComponent tc =
                Tr.Register(typeof(LocalTransactionProxy), "XmsSibComms", "IBM.XMS.CWSICMessages");

          /// <summary>
          /// This is a static reference to the NLS helper of the trace component
          /// </summary>
          private static readonly NLSHelper nls = tc.NLSHelper;

          /// <summary>
          /// Whether the transaction can still be committed or rolled back.
          /// </summary>
          private bool valid_ = true;

          /// <summary>
          /// Constructor for the local transaction proxy
          /// </summary>
          /// <param name="conv"> the jfap conversation</param>
          /// <param name="connProxy">the connection proxy</param>
          public LocalTransactionProxy(IConversation conv, ConnectionProxy connProxy) : base(conv, connProxy) { 
                if (tc.EntryEnabled)
                {
                     Tr.Entry(tc, "ctor()");
                }

                if (tc.EntryEnabled)
                {
                     Tr.Exit(tc, "ctor()");
                }
          }


          /// <summary>
          /// Rolls back the transaction
          /// </summary>
          public void Rollback()
          {
               if (tc.EntryEnabled)
               {
                    Tr.Entry(tc, "Rollback()");
               }
                    try
                    { 
                         IByteBuffer buff;
                         ReplyData rd;

                         // A transaction that was already committed or rolled back can't be
                         // completed again, so the second call fails here before anything is sent.
                         if (!valid_)
                         {
                              String excString = nls.FormatResString("TRANSACTION_COMPLETE_SICO1022");

                              if (tc.DebugEnabled)
                              {
                                   Tr.Debug(tc, "Rollback(): " + excString);
                              }

                              throw new SINotPossibleInCurrentStateException(excString);
                         }

                         // The flag is cleared before the multicast rollback and the server
                         // exchange, so if either of them throws, the transaction still counts as
                         // completed and a retry is refused rather than repeated.
                         valid_ = false;

                         // Roll back to current state.
                         RollbackMulticastMessages();

                         // Build rollback message
                         buff = ByteBufferFactory.Instance.Make(6);
                         // The 6 bytes are a 2-byte short plus a 4-byte int; the connection object
                         // id is narrowed to short, so only its low 16 bits are sent.
                         buff.WriteShort((short)ConnectionObjectId);
                         buff.WriteInt(TransactionId);
                         // Flip makes the 6 bytes just written readable from the start, so the
                         // exchange sends exactly these bytes.
                         buff.Flip();


                         // lowestPriority_ is the transaction's recorded lowest priority, which
                         // ProducerSessionProxy lowers via UpdateLowestMessagePriority after each
                         // transacted send that expects no reply.
                         rd = RequestReplyExchange(
                              buff,
                              JFAPSegmentType.RollbackTransaction,
                              lowestPriority_,
                              true);

                         try
                         {
                              CheckCommandCompletionStatus(
                              rd,
                              JFAPSegmentType.RollbackTransactionReply);
                         }
                         finally
                         {
                              // The reply buffer is released in a finally block, so it is freed
                              // even when the completion status check throws.
                              rd.data.Release();
                         }
                    }
                    finally
                    {
                         // The exit trace sits in a finally block, so it is also written when the
                         // method throws.
                         if (tc.EntryEnabled)
                         {
                              Tr.Exit(tc, "Rollback()");
                         }
                    }         
          }

          /// <summary>
          /// Commits the transaction
          /// </summary>
          public void Commit()
          {
                 if (tc.EntryEnabled)
                 {
                     Tr.Entry(tc, "Commit()");
                 }
               try
               { 
                    IByteBuffer buff;
                    ReplyData rd;     

                    if (!valid_)
                    {
                         String excString = nls.FormatResString("TRANSACTION_COMPLETE_SICO1022");

                         if (tc.DebugEnabled)
                         {
                              Tr.Debug(tc, "Commit(): " + excString);
                         }

                         throw new SINotPossibleInCurrentStateException(excString);
                    }

                    // As in Rollback, the flag is cleared before any work, so a failed commit
                    // can't be retried or rolled back through this proxy.
                    valid_ = false;

                    //  Ensure that the multicast receive operations are made visible 
                    //  to the consumers.
                    CommitMulticastMessages();

                    // Build commit message.
                    buff = ByteBufferFactory.Instance.Make(6);
                    buff.WriteShort((short)ConnectionObjectId);
                    buff.WriteInt(TransactionId);
                    buff.Flip();


                    // Same exchange shape as Rollback, differing only in the request and reply
                    // segment types.
                    rd = RequestReplyExchange(
                        buff,
                        JFAPSegmentType.CommitTransaction,
                        lowestPriority_,
                        true);

                    try
                    {
                         CheckCommandCompletionStatus(
                         rd,
                         JFAPSegmentType.CommitTransactionReply);
                    }
                    finally
                    {
                         // The reply buffer is freed whether or not the status check succeeds.
                         rd.data.Release();
                    }
               }
               finally
               {
                    if (tc.EntryEnabled)
                    {
                         Tr.Exit(tc, "Commit()");
                    }

               }
          }

          /// <summary>
          /// Returns whether the transaction is still valid
          /// </summary>
          public bool IsValid
          {
               get
               {
                    // It turns false as soon as Commit or Rollback starts, not when the server
                    // confirms.
                    return valid_;
               }
          }
     }
}
