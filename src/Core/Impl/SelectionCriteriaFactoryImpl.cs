/*
 * Builds ISelectionCriteria objects for callers holding only the abstract
 * SelectionCriteriaFactory, wrapping each SelectionCriteriaImpl construction in entry and exit
 * trace calls when entry tracing is enabled. The parameterless overload yields a fixed empty
 * criteria, and the other passes its three arguments straight through.
 */
using System;

using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.Core.Impl
{
	class SelectionCriteriaFactoryImpl : SelectionCriteriaFactory
	{
		// Standard ras init.
		static private TraceComponent tc = Tr.Register(typeof(SelectionCriteriaFactoryImpl), TraceConstants.MSG_GROUP, TraceConstants.MSG_BUNDLE );
		
		/// <summary>
		/// A static constructor runs once before the type is first used, so this debug line is
		/// written at most once per process.
		/// </summary>
		static SelectionCriteriaFactoryImpl()
		{
   			if (tc.DebugEnabled) Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Core/Impl/SelectionCriteriaFactoryImpl.cs, netClient, nn00 1.6");
  	  	}
		
		//======================================================================
  	  	// Public methods
		//======================================================================

		/// <summary>
		/// Create a new empty SelectionCriteria structure.
		/// </summary>
		/// <returns>The newly created structure.</returns>
		public override ISelectionCriteria CreateSelectionCriteria()
		{
			
			if (tc.EntryEnabled) Tr.Entry(tc, "CreateSelectionCriteria");
			
			// The SIMessage domain is not Unspecified, so SelectorAsString on this object returns
			// "SIMessage:" with nothing after the colon.
			ISelectionCriteria emptyCriteria = new SelectionCriteriaImpl(null, "", SelectorDomain.SIMessage);
			
			// Exit is gated on EntryEnabled like the entry call, so trace records come in matched
			// pairs.
			if (tc.EntryEnabled) Tr.Exit(tc, "CreateSelectionCriteria", emptyCriteria);
			return emptyCriteria;
		}

		/// <summary>
		/// Create a selection criteria with the specified discriminator, selectorString and selectorDomain
		/// </summary>
		public override ISelectionCriteria CreateSelectionCriteria(string discriminator, string selectorString, SelectorDomain selectorDomain)
		{
			// The discriminator is left out of the traced arguments.
			if (tc.EntryEnabled) Tr.Entry(tc, "CreateSelectionCriteria", new Object[] { selectorString, selectorDomain});
			// Arguments are not validated here; nulls are stored as given.
			ISelectionCriteria criteria = new SelectionCriteriaImpl(discriminator, selectorString, selectorDomain);
			if (tc.EntryEnabled) Tr.Exit(tc, "CreateSelectionCriteria", criteria);
			return criteria;
		}
	}
}
