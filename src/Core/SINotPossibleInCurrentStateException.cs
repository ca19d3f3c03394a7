using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
	/// <summary>
	/// <p>This exception indicates that an operation or method is not possible in the
	/// current state of the system. Issues of this sort are often transient - the user may retry the operation after a brief
	/// pause. Examples of transient conditions are: an attempt to perform a method on a closed 
	/// consumer, an attempt to delete a destination that has a consumer attached to it.</p>
	/// 
	/// This exception is NOT thrown in the following circumstances:
	/// <ul>
	/// <li>No messages are available for consumption - e.g. consumer.receiveNoWait() returns a null result</li>
	/// <li>Attempting to complete an operation within transaction when a Commit or Rollback is already running.</li>
	/// The exceptions defined are:
	/// </ul>
	/// <pre>
	/// SIConnectionUnavailableException
	/// SIDestinationLockedException
	/// SIDurableSubscriptionAlreadyExistsException
	/// SIDurableSubscriptionMismatchException
	/// SIDurableSubscriptionNotFoundException
	/// SIMessageNotLockedException
	/// SISessionUnavailableException
	/// SITemporaryDestinationNotFoundException
	/// SINotPossibleInCurrentState
	/// </pre>
	/// </summary>
  public class SINotPossibleInCurrentStateException : SIException
  {
    /// <summary>
    /// Constructs a new SINotPossibleInCurrentStateException
    /// exception.
    /// </summary>
    public SINotPossibleInCurrentStateException()
      : base()
    { }

    /// <summary>
    /// Constructs a new SINotPossibleInCurrentStateException
    /// exception with the specified message.
    /// </summary>
    /// <param name="msg"> the message.</param>
    public SINotPossibleInCurrentStateException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a new SINotPossibleInCurrentStateException
    /// exception that embeds another exception.
    /// </summary>
    /// <param name="exception"> the embedded exception.</param>
    public SINotPossibleInCurrentStateException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a new SINotPossibleInCurrentStateException
    /// exception with the specified message and exception.
    /// </summary>
    /// <param name="msg"> the message.</param>
    /// <param name="exception"> the embedded exception.</param>
    public SINotPossibleInCurrentStateException(string msg, Exception exception)
      : base(msg, exception)
    { }



  } // End SINotPossibleInCurrentStateException
} // Namespace IBM.XMS.Core
