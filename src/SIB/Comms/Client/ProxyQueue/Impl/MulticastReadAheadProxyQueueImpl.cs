/*
 * A read-ahead proxy queue fed by a multicast receiver rather than by the base class's own queue
 * setup. The constructor installs a supplied read-ahead queue, marks the queue as read-ahead and
 * registers itself with the receiver, after which each buffer the receiver delivers goes through
 * OnMessage into the inherited Put. Receives use the base read-ahead logic, and any message
 * received under a transaction is also handed to that transaction together with this proxy queue.
 * Closing the proxy queue deregisters it from the receiver, while the receiver closing first
 * reports its exception to the consumer session and then runs Closing and Closed.
 */
using System;
using System.Collections;

using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Queue;

using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;

using IBM.XMS.Util;
using IBM.XMS.Comms.Multicast;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
	/// <summary>
	/// Represents a proxy queue for multicast consumption
	/// </summary>
   internal class MulticastReadAheadProxyQueueImpl : ReadAheadProxyQueueImpl, IMulticastReceiveListener
	{

      /// <summary>
      /// Trace component whose flags gate the trace calls in this class.
      /// </summary>
      private static readonly IBM.XMS.Util.TraceComponent tc =
			IBM.XMS.Util.Tr.Register(typeof(MulticastReadAheadProxyQueueImpl), "XmsSibComms", "IBM.XMS.CWSICMessages");

      //---------------------------------------------------------------------------
		#region Instance variables
      private IMulticastReceiver     multicastReceiver_   = null;


      #endregion Instance variables

      #region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		public MulticastReadAheadProxyQueueImpl(  ProxyQueueConversationGroupImpl group,
                                                         short                           id,
                                                         IConversation                   conversation,
                                                         IMulticastReceiver              mr,
                                                         ReadAheadQueue                  queue,
                                                         ArrayList exceptionQueue) :
            base(group, id, conversation)
		{
			// The base constructor runs first; the fields it set are then overwritten below with
			// the supplied queue and exception list.
			if (tc.EntryEnabled) { Tr.Entry(tc, "ctor()"); }

			if (tc.DebugEnabled)
			{
            Tr.Debug(tc, "ctor(): group = " + group);
				Tr.Debug(tc, "ctor(): id = " + id);
				Tr.Debug(tc, "ctor(): conversation = " + conversation);
            Tr.Debug(tc, "ctor(): mr = " + mr);
            Tr.Debug(tc, "ctor(): queue = " + queue);
            Tr.Debug(tc, "ctor(): exceptionQueue = " + exceptionQueue);
			}

            // The supplied queue replaces queue_, and it gets the conversation helper from the
            // inherited convHelper_ field.
            queue_ = queue;
         queue.ConvHelper = convHelper_;
            exceptionQueue_ = exceptionQueue;
            // Marks this proxy queue as read-ahead for the inherited logic.
            readAhead_       = true;
            multicastReceiver_ = mr;
            // Registration comes after queue_, exceptionQueue_ and readAhead_ are set, so a buffer
            // delivered right after registering finds the queue in place.
            multicastReceiver_.RegisterListener(this);

            if (tc.EntryEnabled) { Tr.Exit(tc, "ctor()"); }
		}
		//---------------------------------------------------------------------------
		#endregion Constructors

      //------------------------------------------------------------------------------
      // Method: MulticastReadAheadProxyQueueImpl.receiveNoWait
      //------------------------------------------------------------------------------
      /// <summary>
      /// Attempts to recieve a message from the pq, using zero
      /// timeout. If no message is available null is returned.
      /// Locks the message.
      /// </summary>
      /// <param name="transaction">the local transaction to receive this message under
      /// </param>
      //------------------------------------------------------------------------------
      public override IJsMessage ReceiveNoWait(ISITransaction transaction)
        {
        if (tc.EntryEnabled) {   Tr.Entry(tc, "ReceiveNoWait()"); }

        try
        {
         // The base class receives and locks the message; this override only adds the transaction
         // step.
         IJsMessage jsMessage = base.ReceiveNoWait(transaction);

         // Only a message actually received under a transaction is handed to it, and the
         // transaction must be a TransactionProxy or the cast throws InvalidCastException.
         if (jsMessage != null && transaction != null)
         {
               ((TransactionProxy)transaction).AddMulticastMessage(jsMessage, this);
         }
         return jsMessage;
         }
        finally {if (tc.EntryEnabled) {Tr.Exit(tc, "ReceiveNoWait()"); } }
        }

      //------------------------------------------------------------------------------
      // Method: MulticastReadAheadProxyQueueImpl.receiveWithWait
      //------------------------------------------------------------------------------
      /// <summary>
      /// Attempts to recieve a message from the pq, using timeout as specified.
      /// If no message is available null is returned. Locks the message.
      /// </summary>
      /// <param name="timeout">the time to wait for a message</param>
      /// <param name="transaction">the local transaction to receive this message under</param>
      //------------------------------------------------------------------------------
    public override IJsMessage ReceiveWithWait(long timeout, ISITransaction transaction)
        {
        if (tc.EntryEnabled) {   Tr.Entry(tc, "ReceiveWithWait()"); }

        try
        {
         // Same as ReceiveNoWait, but the base call may wait up to timeout for a message.
         IJsMessage jsMessage = base.ReceiveWithWait(timeout,transaction);

         // Null results and non-transactional receives skip the transaction step.
         if (jsMessage != null && transaction != null)
         {
               ((TransactionProxy)transaction).AddMulticastMessage(jsMessage, this);
         }
         return jsMessage;
         }
        finally {if (tc.EntryEnabled) {Tr.Exit(tc, "ReceiveWithWait()"); } }
        }
      //----------------------------------------------------------------------------



      //------------------------------------------------------------------------------
      // Method: MulticastReadAheadProxyQueueImpl.onMessage
      //------------------------------------------------------------------------------
      /// <summary>
      /// @see IMulticastReceiveListener#onMessage
      /// </summary>
      //------------------------------------------------------------------------------
      public void OnMessage(IByteBuffer message, IMulticastReceiver multicastReceiver)
      {
					if (tc.EntryEnabled) { Tr.Entry(tc, "OnMessage()"); }

					// Each buffer from the receiver goes into the inherited Put; the
					// multicastReceiver argument is not used.
					Put(message, 0, false);

					if (tc.EntryEnabled) { Tr.Exit(tc, "OnMessage()"); }

			}
		//------------------------------------------------------------------------------


      //------------------------------------------------------------------------------
      // Method: MulticastReadAheadProxyQueueImpl.close
      //------------------------------------------------------------------------------
      /// <summary>
      /// @see ReadAheadProxyQueueImpl#Closed()
      /// </summary>
      //------------------------------------------------------------------------------
      public override void Closed()
      {
					if (tc.EntryEnabled) { Tr.Entry(tc, "Closed"); }


                // The base close runs before this queue leaves the receiver's listener list.
                base.Closed();

            multicastReceiver_.DeregisterListener(this);
            // Clearing the field drops this queue's reference to the receiver.
            multicastReceiver_ = null;

			if (tc.EntryEnabled) { Tr.Exit(tc, "Closed"); }
		}
		//------------------------------------------------------------------------------

      //------------------------------------------------------------------------------
      // Method: MulticastReadAheadProxyQueueImpl.close
      //------------------------------------------------------------------------------
      /// <summary>
      /// @see IMulticastReceiveListener#closed
      /// </summary>
      //------------------------------------------------------------------------------
      public void Closed(IMulticastReceiver multicastReceiver, Exception exception)
      {
					if (tc.EntryEnabled) { Tr.Entry(tc, "Closed()"); }
         // The receiver's close is acted on only when this proxy queue is not already closed.
         if (!closed_)
         {
            // The receiver's exception reaches the session's asynchronous exception path before
            // the close starts.
            consumerSession_.DeliverAsyncException(exception);
            try
            {
               // Closing and then the parameterless Closed override, which also deregisters this
               // listener from the receiver.
               Closing();
               Closed();
            }
				  catch(SIException e)
            {
               // A failure while closing is recorded through FFDC and also delivered to the
               // session, so both exceptions reach it.
               FFDCFilter.ProcessException(e, "IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl.MulticastReadAheadProxyQueueImpl.Closed", "XMS_SIBCOMMS_32", this);
						 if (tc.DebugEnabled) Tr.Debug(tc, "Caught an exception closing the session", e);
               consumerSession_.DeliverAsyncException(e);
					}
				}

					if (tc.EntryEnabled) { Tr.Exit(tc, "Closed()"); }
			}
		//------------------------------------------------------------------------------
      // Accepts every message received from the multicast connection
      //----------------------------------------------------------------------------
      //Implements the IMulticastReceiveListener interface
      public bool AcceptMessage(byte[] msg)
      {
      // Accepts every buffer, so no message is filtered out before OnMessage.
      return true;
      }


		//------------------------------------------------------------------------------
		// Method: MulticastReadAheadProxyQueueImpl.ToString
		//------------------------------------------------------------------------------
		/// <summary>
		///  Method for use by IBM for debugging and tracing - MAY CHANGE WITHOUT NOTICE
		/// </summary>
		//------------------------------------------------------------------------------
      public override string ToString()
      {
         // The hash code is printed in hexadecimal, followed by the queue's own text.
         return "MulticastPQ@"+ GetHashCode().ToString("X") + ": " + queue_;
      }
      //-----------------------------------------------------------------------------
	}
}
