/*
 * Returns null for the INVALID selector that a failed parse produces. Any other selector is
 * evaluated by SelectorImpl.Value against the message.
 */
using System;

namespace IBM.XMS.Match.Impl
{
  internal sealed class Evaluator : IEvaluator
  {
    public object Eval(ISelector sel, IMatchSpaceKey msg, IEvalCache cache, bool resetCache)
    {
      return sel.Type == SelectorConstants.INVALID ? null : SelectorImpl.Value(sel, msg);
    }
  }
}
