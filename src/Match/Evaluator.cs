using System;

namespace IBM.XMS.Match
{
  /// <summary>
  /// Evaluates a selector against the identifier values of a message.
  /// </summary>
  public interface IEvaluator
  {
    /// <summary>
    /// Returns the value of the selector: for a boolean selector true, false, or null when unknown.
    /// </summary>
    object Eval(ISelector sel, IMatchSpaceKey msg, IEvalCache cache, bool resetCache);
  }
}
