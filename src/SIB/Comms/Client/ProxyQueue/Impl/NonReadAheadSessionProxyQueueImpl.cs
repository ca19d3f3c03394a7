/*
 * A proxy queue for an asynchronous consumer session without read-ahead. Both constructors set the
 * type to Asynch and obtain an Asynch queue with no ordering context and Reliability.None,
 * differing only in whether a conversation or a conversation helper is supplied.
 */
using System;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;

using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{

	/// <summary>
	/// Represents a proxy queue for A_CONSUMER_SESSION when Non ReadAhead consumption is required
	/// </summary>
	//---------------------------------------------------------------------------
	internal class NonReadAheadSessionProxyQueueImpl : AsynchConsumerProxyQueueImpl
	{
      /// <summary>
      /// Set once in the static constructor rather than at its declaration.
      /// </summary>
      private static readonly IBM.XMS.Util.TraceComponent tc;

      static NonReadAheadSessionProxyQueueImpl()
		{
			tc = IBM.XMS.Util.Tr.Register(typeof(NonReadAheadSessionProxyQueueImpl), "XmsSibComms", "IBM.XMS.CWSICMessages");
			// Writes a source identification string to the debug trace when the type is first
			// initialized.
			if (tc.DebugEnabled) Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Comms/Impl/Client/ProxyQueue.Impl/NonReadAheadSessionProxyQueueImpl.cs, netClient, nn00 1.3");
		}

     //---------------------------------------------------------------------------

		# region Constructors
		//---------------------------------------------------------------------------
		// Constructors
		//---------------------------------------------------------------------------
		/// <summary>
		/// Constructor
		/// </summary>
		//---------------------------------------------------------------------------
		/// <param name="group">ProxyQueueConversationGroup</param>
		/// <param name="id">short</param>
		/// <param name="conversation">Conversation</param>
		//---------------------------------------------------------------------------
		public NonReadAheadSessionProxyQueueImpl(ProxyQueueConversationGroupImpl group,
		Int16 id,
		IConversation conversation) : base (group,
		id,
		conversation)
		{
			// The id is traced as a string by concatenation with an empty string.
			if (tc.EntryEnabled) Tr.Entry(tc, "<init>", new Object[] {group, "" + id, conversation});

			// type_ is set before ObtainQueue runs, and the queue is then built with no ordering
			// context.
			type_    = ProxyQueueType.Asynch;
			queue_   = ObtainQueue(ProxyQueueType.Asynch, null, Core.Reliability.None);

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
	   //---------------------------------------------------------------------------
	   public NonReadAheadSessionProxyQueueImpl(ProxyQueueConversationGroupImpl group,
							Int16 id,
							IConversationHelper convHelper) : base (group,
																									id,null)
	   #endregion
	  {
		 // The base constructor received a null conversation, so the helper passed in is assigned
		 // to convHelper_ here.
		 type_    = ProxyQueueType.Asynch;
		 convHelper_ = convHelper;
		 // Obtains the same kind of queue as the first constructor.
		 queue_   = ObtainQueue(ProxyQueueType.Asynch, null, Core.Reliability.None);
	  }
      //---------------------------------------------------------------------------
	}
}
