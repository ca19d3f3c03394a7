using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// A parser primed with a selector string (see Matching.PrimeMatchParser).
  /// </summary>
  public abstract class MatchParser
  {
    /// <summary>
    /// The parsed selector; its Type is SelectorConstants.INVALID when the string is not a valid selector.
    /// </summary>
    public abstract ISelector Selector
    {
      get;
    }
  }
}
