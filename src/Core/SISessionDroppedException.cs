using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// <p>
  /// This exception is thrown when a Session object is in an invalid state, usually because
  /// the underlying connection has failed or disconnected. When this exception is thrown, the 
  /// state of the session is no longer valid, and should be abandoned. The client program
  /// should create a new connection, session and consumer.
  /// </p>
  /// <p>
  /// For Point-to-Point style messaging, informs the client that everything unconsumed
  /// may be rolled back and retried later.
  /// </p>
  /// <p>
  /// For Topic Publish-Subscribe style messaging, everything that was peeked, but not consumed
  /// since the last commit (if transactional) is lost.
  /// 
  /// Everything that was sent (and not backed out by a rollback) is still valid.
  /// </p>
  /// <p>
  /// There is a limitation to XMS including the offending exception as one of its
  /// LinkedExceptions when the exception occurs during a Commit or Backout (since the
  /// LinkedExceptions for this exception would then be cleared afterwards by the Commit
  /// or RollBack anyway). In this circumstance, the offending exception should just be
  /// a LinkedException for the SessionDroppedException.
  /// </p>
  /// </summary>
  public class SISessionDroppedException : SISessionUnavailableException
  {
    /// <summary>
    /// Constructs a SISessionDroppedException with no information given.
    /// </summary>
    public SISessionDroppedException()
      : base()
    { }

    /// <summary>
    /// Constructs a SISessionDroppedException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SISessionDroppedException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a SISessionDroppedException with the exception that caused this
    /// </summary>
    public SISessionDroppedException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a SISessionDroppedException with the exception that caused this
    /// and message
    /// </summary>
    public SISessionDroppedException(string msg, Exception exception)
      : base(msg, exception)
    { }

  } // End SISessionDroppedException
} // Namespace IBM.XMS.Core
