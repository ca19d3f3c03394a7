using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when an issue occurs on the server that concerns
  /// some internal Store for the engine (e.g. the store has corrupted, or space
  /// has run out). Retrying the operation generally will not work.
  /// </summary>
  public class SIStoreException : SIResourceException
  {
    /// <summary>
    /// Constructs a SIStoreException with no information given.
    /// </summary>
    public SIStoreException()
      : base()
    { }

    /// <summary>
    /// Constructs a SIStoreException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIStoreException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SIStoreException with an exception.
    /// </summary>
    /// <param name="exception">The nested exception</param>
    public SIStoreException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SIStoreException with a string and a nested exception.
    /// </summary>
    /// <param name="msg">The given string</param>
    /// <param name="exception">The nested exception.</param>
    public SIStoreException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SIStoreException

} // Namespace IBM.XMS.Core
