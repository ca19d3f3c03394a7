using System;
using IBM.XMS.Util;
using IBM.XMS.Core.Impl;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Reports that a destination is locked. It derives from SINotPossibleInCurrentStateException, so
  /// a catch for that base type also takes this one. A catch for this type must come first to be
  /// reached.
  /// </summary>
  public class SIDestinationLockedException : SINotPossibleInCurrentStateException
  {

    /// <summary>
    /// Constructs a LockDestinationException with no information given.
    /// </summary>
    public SIDestinationLockedException()
      : base()
    { }

    /// <summary>
    /// Constructs a LockDestinationException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIDestinationLockedException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a LockDestinationException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SIDestinationLockedException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a LockDestinationException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception.</param>
    public SIDestinationLockedException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SIDestinationLockedException

} // Namespace IBM.XMS.Core
