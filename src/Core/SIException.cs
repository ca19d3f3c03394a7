using System;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when an error occurs in WebSphere MQ classes for MicroSoft .NET.
  /// It is used to wrap the underlying exception thrown.
  /// </summary>
  public class SIException : Exception
  {
    /// <summary>
    /// Constructs a SIException with no information given.
    /// </summary>
    public SIException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SIException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SIException(Exception exception)
      : base("No information given.", exception)
    { }

    /// <summary>
    /// Constructs a SIException with a given String and nested exception.
    /// </summary>
    /// <param name="msg">The given String</param>
    /// <param name="exception">The nested exception</param>
    public SIException(string msg, Exception exception)
      : base(msg, exception)
    { }

     /// <summary>
     /// Reason code for this exception. It is 1 unless a subclass overrides it, so a caller must
     /// not treat 1 as identifying a particular subclass.
     /// </summary>
     public virtual int ExceptionReason
    {
      get
      {
        return 1;
      }
    }

    /// <summary>
    /// A new empty array per call and never null. Callers may enumerate it directly, and changes to
    /// the returned array are not kept between calls.
    /// </summary>
    public virtual string[] ExceptionInserts
    {
      get
      {
        return new string[0];
      }
    }
  } // End SIException
} // Namespace IBM.XMS.Core
