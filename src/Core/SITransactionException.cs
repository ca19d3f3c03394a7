using System;

namespace IBM.XMS.Core
{

   /// <summary>
   /// This exception is thrown when transaction control problems occur. For example,
   /// an error is seen when coordinating with an external transaction manager.
   /// </summary>
   public class SITransactionException : SINotPossibleInCurrentStateException
   {
    /// <summary>
    /// Constructs a SITransactionException with no information given.
    /// </summary>
    public SITransactionException()
      : base()
    { }

    /// <summary>
    /// Constructs a SITransactionException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SITransactionException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SITransactionException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SITransactionException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SITransactionException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception.</param>
    public SITransactionException(string msg, Exception exception)
      : base(msg, exception)
    { }
  }
}
