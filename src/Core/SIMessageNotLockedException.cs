using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// This exception is thrown when an attempt to unlock a set of messages has failed
  /// due to some (or all) of the messages not being locked.
  /// </summary>
  public abstract class SIMessageNotLockedException : SINotPossibleInCurrentStateException
  {
 
        /// <summary>
        /// Gets an array of SIMessageHandles corresponding to the
        /// messages that could not be unlocked.
        /// </summary>
    public abstract SIMessageHandle[] UnlockedMessages
    {
      // Supplied by each concrete subclass. The class is abstract and has only the message
      // constructor, so every instance carries a message string.
      get;
    }
 

    /// <summary>
    /// Constructs a SIMessageNotLockedException with the given String.
    /// </summary>
    /// <param name="msg">The given String</param>
    public SIMessageNotLockedException(string msg)
      : base(msg)
    { }

  } // End SIMessageNotLockedException

} // Namespace IBM.XMS.Core
