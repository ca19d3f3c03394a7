using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when a client invokes a method that cannot be carried
  /// out for obvious reasons.
  /// </summary>
  public class SIIncorrectCallException : SIException
  {
    /// <summary>
    /// Constructs a SIIncorrectCallException with no information given.
    /// </summary>
    public SIIncorrectCallException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIIncorrectCallException with the given String.
    /// </summary>
    /// <param name="message">The given String</param>
    public SIIncorrectCallException(string message)
      : base(message)
    { }

  } // End SIIncorrectCallException

} // End IBM.XMS.Core
