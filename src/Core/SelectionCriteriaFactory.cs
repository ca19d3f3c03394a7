/*
 * A singleton whose Instance is a SelectionCriteriaFactoryImpl created at type initialization.
 * Callers get an ISelectionCriteria either empty or built from a discriminator, a selector string
 * and a SelectorDomain.
 */
using System;
using IBM.XMS.Core.Impl;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Creates selection criteria.
  /// </summary>
  public abstract class SelectionCriteriaFactory
  {
    /// <summary>
    /// The field is static readonly, so every caller shares the same instance.
    /// </summary>
    private static readonly SelectionCriteriaFactory instance_ = new SelectionCriteriaFactoryImpl();

    public static SelectionCriteriaFactory Instance
    {
      get
      {
        return instance_;
      }
    }

    public abstract ISelectionCriteria CreateSelectionCriteria();

    public abstract ISelectionCriteria CreateSelectionCriteria(string discriminator, string selectorString, SelectorDomain selectorDomain);
  }
} // Namespace IBM.XMS.Core
