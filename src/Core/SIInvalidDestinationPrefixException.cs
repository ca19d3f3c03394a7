using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when the client attempts to create a destination
  /// using a Factory method, but has not provided sufficient information for the
  /// factory to know which factory to create (e.g. passing a null Properties
  /// so that the XMS client can't get enough information)
  /// </summary>
  public class SIInvalidDestinationPrefixException : SIIncorrectCallException
  {
    /// <summary>
    /// Constructs a SIInvalidDestinationPrefixException with no information given.
    /// </summary>
    public SIInvalidDestinationPrefixException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIInvalidDestinationPrefixException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIInvalidDestinationPrefixException(string msg)
      : base(msg)
    { }

  } // End SIInvalidDestinationPrefixException

} // End IBM.XMS.Core
