using System;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.Core.Impl
{
	/// <summary>
	/// Holds a discriminator, a selector string and a selector domain; all three can be changed
	/// after construction through the public setters.
	/// </summary>
	class SelectionCriteriaImpl : ISelectionCriteria
	{
		// Standard ras init.
		static private TraceComponent tc = Tr.Register(typeof(SelectionCriteriaImpl), TraceConstants.MSG_GROUP, TraceConstants.MSG_BUNDLE );
		
		static SelectionCriteriaImpl()
		{
   			if (tc.DebugEnabled) Tr.Debug(tc, " @(#)clients/dotnetclient/src/code/Core/Impl/SelectionCriteriaImpl.cs, netClient, nn00 1.6");
  	  	}
  	  	
  	  	//		The default value of the selectorDomain field.
      	private SelectorDomain domain_ = SelectorDomain.Unspecified;


		//======================================================================
  	  	// Public methods
		//======================================================================

	  	/// <summary>
	  	/// SelectionCriteria Constructor.
	  	/// </summary>
    	public SelectionCriteriaImpl(String discriminator, String selectorString, SelectorDomain selectorDomain)
    	{
    		// As in the factory, the discriminator is left out of the trace.
    		if (tc.EntryEnabled) Tr.Entry(tc, "SelectionCriteriaImpl", new Object[] { selectorString, selectorDomain});
    		discriminator_ = discriminator;
       		selectorString_ = selectorString;
       		domain_ = selectorDomain;
    		if (tc.EntryEnabled) Tr.Exit(tc, "SelectionCriteriaImpl");
    	}
		
		/// <summary>
		/// Return the SelectionCriteria as a string.
		/// </summary>
		/// <returns>The selector as a string.</returns>
		public virtual string SelectorAsString()
		{
			string selectorAsString = "";
			// An Unspecified domain gives an empty string even when a selector string is set.
			// Otherwise the result is the enum name, a colon and the selector, e.g. "SIMessage:"
			// for a null selector.
			if(domain_ != SelectorDomain.Unspecified)
			{
				selectorAsString = domain_.ToString() + ":";
				if (selectorString_ != null) selectorAsString += selectorString_;
			}

			return selectorAsString;
		}
		
		/// <summary>
		/// Return the SelectionDomain for this Selection
		/// </summary>
		/// <returns>The SelectionDomain we used.</returns>
		public virtual SelectorDomain SelectorDomain
    	{
    		get{return domain_;}
    		// Changing the domain here also changes later Equals and SelectorAsString results.
    		set{domain_ = value;}
    	}

    	/// <summary>
    	/// Returns the selectorString for this Selection Criteria.
    	/// </summary>
    	/// <returns>The selectorString.</returns>
    	public virtual string SelectorString
    	{
    		get{return selectorString_;}
    		set{selectorString_ = value;}
    	}

    	public virtual string Discriminator
    	{
    		get{ return discriminator_;}
    		set{discriminator_ = value;}
    	}

    	/// <summary>
    	/// Provide a valid GetHashCode for objects that override Equals
    	/// </summary>
    	public override int GetHashCode()
    	{
    		return base.GetHashCode();
    	}

    	/// <summary>
    	/// Override Object.Equals()
    	/// </summary>
    	/// <param name="other">The other object</param>
    	/// <returns>True or false</returns>
    	public override bool Equals(object other)
    	{
    		// Discriminators must both be null or be equal, and selector strings must both be null
    		// or be equal. Domains are compared only when the selector strings are non-null; two
    		// criteria with null selectors match whatever their domains.
    		bool equal = false;
    		if(other is SelectionCriteriaImpl)
    		{
    			SelectionCriteriaImpl otherCriteria = (SelectionCriteriaImpl) other;
    			// A null discriminator on the other side matches only a null discriminator here.
    			if(otherCriteria.discriminator_ == null)
    			{
    				if( discriminator_ == null)
    				{
    					if(otherCriteria.selectorString_ == null)
    					{
    						if(selectorString_ == null) equal = true;
    					}
    					else if ((selectorString_ != null) &&
    					    (selectorString_.Equals(otherCriteria.selectorString_)))
    					{
    						if (domain_.Equals(otherCriteria.domain_)) equal = true;
    					}

    				}
    			}
    			else if ((discriminator_ != null) && (discriminator_.Equals(otherCriteria.discriminator_)))
    			{
    				// Same selector and domain rules as the null-discriminator branch above.
    				if (otherCriteria.selectorString_ == null)
    				{
    					if (selectorString_ == null) equal = true;
    				}
    				else if ((selectorString_ != null) &&
							(selectorString_.Equals(otherCriteria.selectorString_)))
    				{
    					if (domain_.Equals(otherCriteria.domain_)) equal = true;
    				}
    			}
    		}
    		return equal;
    	}

		private String discriminator_;
    	private String selectorString_;

    }
}
