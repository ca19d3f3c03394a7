using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The two subclasses of SISessionUnavailableException indicate whether a
  /// SISessionDroppedException or an SISessionLostException has occurred.
  /// </summary>
  public class SISessionUnavailableException : SINotPossibleInCurrentStateException
  {
    /// <summary>
    /// Constructs a SISessionUnavailableException with no information given.
    /// </summary>
    public SISessionUnavailableException()
      : base()
    { }

    /// <summary>
    /// Constructs a SISessionUnavailableException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SISessionUnavailableException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SISessionUnavailableException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SISessionUnavailableException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SISessionUnavailableException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception.</param>
    public SISessionUnavailableException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SISessionUnavailableException
} // Namespace IBM.XMS.Core
