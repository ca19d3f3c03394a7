using System;
using IBM.XMS.Util;

namespace IBM.XMS.Match
{
  /// <summary>
  /// A message for matching can be a Message object or
  /// a Dictionary (which has a sequence number in the Put order).
  /// </summary>
  public abstract class MatchTarget : ICloneable
  {
    private int type;
    /// <summary>
    /// Index is 0 until set. Type has no setter and is fixed at construction.
    /// </summary>
    private int index;

    /// <summary>
    /// Return a shallow copy of the message
    /// </summary>
    /// <returns>MatchTarget</returns>
    public abstract object Clone();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="type">
    /// The type of the message - MESSAGE/DICTIOIONARY
    /// </param>
    internal MatchTarget(int type)
    {
      this.type = type;
    }

    /// <summary>
    /// Index - the property is used for ordering messages returned by the
    /// the match space in the order they were put. This ordering only applies
    /// within a priority group of messages. Messages are returned by the match
    /// space in priority order starting with highest priority.
    /// </summary>
    public virtual int Index
    {
      set { this.index = value; }
      get { return this.index; }
    }

    /// <summary>
    /// Message type
    /// </summary>
    public int Type
    {
      get { return this.type; }
    }

    /// <summary>
    /// Duplicate the object (shallow). Same as MatchTarget.Clone, but records
    /// any failure before passing the exception on.
    /// </summary>
    /// <returns>
    /// Returns a shallow copy of this MatchTarget object
    /// </returns>
    public virtual MatchTarget Duplicate()
    {
      try
      {
        // Clone is abstract. The cast throws InvalidCastException if a subclass returns anything
        // other than a MatchTarget.
        return (MatchTarget) this.Clone();
      }
      catch (Exception e)
      {
        Util.FFDCFilter.ProcessException(e, "IBM.XMS.Match.MatchTarget", "XMS_MATCH_1", this);
        // A bare throw rethrows the same exception, with its stack trace, once it has been
        // recorded.
        throw;
      }
    }
  }
}
