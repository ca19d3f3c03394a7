using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Derives directly from SIException, not SINotPossibleInCurrentStateException, so handlers for
  /// that family do not catch it. A handler for this type also catches
  /// SIDestinationWrongTypeException.
  /// </summary>
  public class SIDestinationNotFoundException : SIException
  {

    /// <summary>
    /// Constructs a SIDestinationNotFoundException with no information given.
    /// </summary>
    public SIDestinationNotFoundException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIDestinationNotFoundException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIDestinationNotFoundException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SIDestinationNotFoundException with a nested exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SIDestinationNotFoundException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SIDestinationNotFoundException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception.</param>
    public SIDestinationNotFoundException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SIDestinationNotFoundException

} // Namespace IBM.XMS.Core
