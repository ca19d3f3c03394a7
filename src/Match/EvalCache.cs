/*
 * Declares a cache of expression values keyed by integer id, and a shared DUMMY cache that keeps
 * nothing.
 */
using System;

namespace IBM.XMS.Match
{
  public interface IEvalCache
  {
    void PrepareCache(int size);

    object GetExprValue(int id);

    void SaveExprValue(int id, System.Object val);
  }

  internal struct EvalCache_Fields
  {
    public static readonly IEvalCache DUMMY = new AnonymousClassEvalCache();
  }

  internal class AnonymousClassEvalCache : IEvalCache
  {
    public virtual void PrepareCache(int size)
    {
    }

    public virtual object GetExprValue(int id)
    {
      // Always null, because SaveExprValue discards every value and PrepareCache allocates
      // nothing.
      return null;
    }

    public virtual void SaveExprValue(int id, System.Object val)
    {
    }
  }
}
