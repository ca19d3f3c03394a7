using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when the client program attempts to do something that would cause a
  /// transaction rollback.
  /// </summary>
  public class SIRollbackException : SIResourceException
  {
    /// <summary>
    /// Constructs a SIRollbackException with no information given.
    /// </summary>
    public SIRollbackException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIRollbackException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIRollbackException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SIRollbackException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SIRollbackException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SIRollbackException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception</param>
    public SIRollbackException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SIRollbackException

} // End IBM.XMS.Core
