using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when a user or object does not have the authority
  /// to perform or access a particular method or resource.
  /// </summary>
  public class SINotAuthorizedException : SINotPossibleInCurrentConfigurationException
  {
    /// <summary>
    /// Constructs a SINotAuthorizedException with no information given.
    /// </summary>
    public SINotAuthorizedException()
      : base()
    { }

    /// <summary>
    /// Constructs a SINotAuthorizedException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SINotAuthorizedException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SINotAuthorizedException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SINotAuthorizedException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SINotAuthorizedException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception</param>
    public SINotAuthorizedException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SINotAuthorizedException
} // Namespace IBM.XMS.Core
