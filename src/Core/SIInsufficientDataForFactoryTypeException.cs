using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when the client attempts to create a destination
  /// using a Factory method, but has not provided sufficient information for the
  /// factory to know which factory to create (e.g. passing a null Properties
  /// so that the XMS client can't get enough information)
  /// </summary>
  public class SIInsufficientDataForFactoryTypeException : SIIncorrectCallException
  {
    /// <summary>
    /// Constructs a SIInsufficientDataForFactoryTypeException with no information given.
    /// </summary>
    public SIInsufficientDataForFactoryTypeException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIInsufficientDataForFactoryTypeException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIInsufficientDataForFactoryTypeException(string msg)
      : base(msg)
    { }

  } // End SIInsufficientDataForFactoryTypeException

} // End IBM.XMS.Core
