using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when the client attempts to create a consumer
  /// using an invalid discriminator.
  /// </summary>
  public class SIDiscriminatorSyntaxException : SIIncorrectCallException
  {
    /// <summary>
    /// Constructs a SIDiscriminatorSyntaxException with no information given.
    /// </summary>
    public SIDiscriminatorSyntaxException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIDiscriminatorSyntaxException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIDiscriminatorSyntaxException(string msg)
      : base(msg)
    { }

  } // End SIDiscriminatorSyntaxException

} // End IBM.XMS.Core
