using System;
using System.Collections;

namespace IBM.XMS.WMQI
{
  /// <summary>
  ///  Simple class that describes a timestampair. A timestamp pair is the entity
  ///  that represents a publication points id paired with a timestamp value
  /// </summary>
  internal class StampPair
  {
    public StampPair(long pid, long stamp)
      : this(pid, stamp, false)
    {
    }

    public StampPair(long pid, long stamp, bool dirty)
    {
      this.pid = pid;
      this.stamp = stamp;
      this.dirty = dirty;
    }

    /// <summary>
    /// Copies the id, the stamp and the dirty flag into a new, independent pair.
    /// </summary>
    public Object Clone()
    {
      return new StampPair(pid, stamp, dirty);
    }

    /// <summary>
    /// A null enumerator gives null. A repeated pid makes Hashtable.Add throw.
    /// </summary>
    public static Hashtable Enum2Hashtable(IEnumerator e)
    {
      if (e == null) return null;

      Hashtable t = new Hashtable();

      while (e.MoveNext())
      {
        StampPair sp = (StampPair)e.Current;
        long id, time;

        // The pid and stamp are read under the pair's own lock so the copied id and time come from
        // the same update.
        lock (sp)
        {
          id = sp.pid;
          time = sp.stamp;
        }

        t.Add(id, time);
      }

      return t;
    }

    public long pid;
    public long stamp;
    public bool dirty;

    public const long UNDEFINED_TIMESTAMP = -1;
  }
}
