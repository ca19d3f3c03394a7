/*
 * A proxy queue for asynchronous consumption in which messages keep an ordering: each constructor
 * obtains an Ordered queue bound to the supplied ordering context with Reliability.None. Unlike
 * the non-read-ahead queue, neither constructor sets type_, so it keeps whatever value the base
 * constructor set.
 */
using System;
using IBM.XMS.Core;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;

using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
   /// <summary>
   /// Represents a proxy queue for asynchronous consumption with ordering.
   /// </summary>
   //---------------------------------------------------------------------------
	internal class OrderedSessionProxyQueueImpl : AsynchConsumerProxyQueueImpl
   {
      /// <summary>
      /// Set once in the static constructor.
      /// </summary>
      private static readonly IBM.XMS.Util.TraceComponent tc;

      static OrderedSessionProxyQueueImpl()
		{
			tc = IBM.XMS.Util.Tr.Register(typeof(OrderedSessionProxyQueueImpl), "XmsSibComms", "IBM.XMS.CWSICMessages");
			// Writes a source identification string to the debug trace when the type is first
			// initialized.
			if (tc.DebugEnabled) Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Comms/Impl/Client/ProxyQueue.Impl/OrderedSessionProxyQueueImpl.cs, netClient, nn00 1.3");
		}

      #region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="group">ProxyQueueConversationGroup</param>
		/// <param name="id">short</param>
		/// <param name="conversation">Conversation</param>
		/// <param name="orderingContext">IOrderingContext</param>
		public OrderedSessionProxyQueueImpl(ProxyQueueConversationGroupImpl group,
		Int16 id,
		IConversation conversation,
		IOrderingContext orderingContext) : base (group,
		id,
		conversation)
		{
			if (tc.EntryEnabled) Tr.Entry(tc, "<init>", new Object[] {group, "" + id, conversation, orderingContext});

			// The ordering context passed in goes straight to ObtainQueue with the Ordered type.
			queue_ = ObtainQueue(ProxyQueueType.Ordered, orderingContext, Core.Reliability.None);

			if (tc.EntryEnabled) Tr.Exit(tc, "<init>");
		}

	   //---------------------------------------------------------------------------
	   // Constructor taking a conversation helper in place of a conversation
	   //---------------------------------------------------------------------------
	   /// <summary>
	   /// Constructor
	   /// </summary>
	   /// <param name="group">ProxyQueueConversationGroupImpl</param>
	   /// <param name="id">Int16</param>
	   /// <param name="convHelper">IConversationHelper</param>
	   /// <param name="orderingContext">IOrderingContext</param>
	   //---------------------------------------------------------------------------
	   public OrderedSessionProxyQueueImpl(ProxyQueueConversationGroupImpl group,
							Int16 id,
							IConversationHelper convHelper,
							IOrderingContext orderingContext) : base (group,
																									id,null)
	   #endregion
	  {
			// The base constructor received a null conversation, so the helper passed in is
			// assigned to convHelper_ before the queue is obtained.
			convHelper_ = convHelper;
		 queue_   = ObtainQueue(ProxyQueueType.Ordered, orderingContext, Core.Reliability.None);
	  }
      //---------------------------------------------------------------------------
	}
}
