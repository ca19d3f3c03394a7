using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
 
  /// <summary>
  /// This exception is thrown when a operation cannot be performed because it would 
  /// force a certain limit to be reached/exceeded.
  /// </summary>
  public class SILimitExceededException : SIResourceException
  {
    /// <summary>
    /// Constructs a SILimitExceededException with no information given.
    /// </summary>
    public SILimitExceededException()
      : base()
    { }

    /// <summary>
    /// Constructs a SILimitExceededException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SILimitExceededException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SILimitExceededException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SILimitExceededException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SILimitExceededException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception</param>
    public SILimitExceededException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SILimitExceededException
} // Namespace IBM.XMS.Core
