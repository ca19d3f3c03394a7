using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Subclass of SIDestinationNotFoundException, so a catch for that type also receives this one.
  /// When both are handled separately, the catch for this type must come first.
  /// </summary>
  public class SIDestinationWrongTypeException : SIDestinationNotFoundException
  {
    /// <summary>
    /// Constructs a SIDestinationWrongTypeException with no information given.
    /// </summary>
    public SIDestinationWrongTypeException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIDestinationWrongTypeException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIDestinationWrongTypeException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SIDestinationWrongTypeException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SIDestinationWrongTypeException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SIDestinationWrongTypeException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception.</param>
    public SIDestinationWrongTypeException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SIDestinationWrongTypeException
} // Namespace IBM.XMS.Core
