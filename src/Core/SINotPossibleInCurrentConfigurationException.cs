using System;
using IBM.XMS.Util;

namespace IBM.XMS.Core
{
  /// <summary>
  /// <p>This exception indicates that an operation or method is not possible in the
  /// current configuration of the system. It will always indicate a configuration
  /// issue and is normally a deployment time failure. Retrying operation is very unlikely
  /// to help - the user will have to change the system configuration to something that
  /// supports the operation</p>
  /// 
  /// Examples are an attempt to create a connection using a protocol that is not supported
  /// by the server (e.g. the SSL protocol when no security is configured), an attempt to 
  /// use a feature not supported by a specific version of the server (e.g. Shared subscriptions). 
  /// </summary>
  public class SINotPossibleInCurrentConfigurationException : SIException
  {
    /// <summary>
    /// Constructs a new SINotPossibleInCurrentConfigurationException
    /// exception.
    /// </summary>
    public SINotPossibleInCurrentConfigurationException()
      : base()
    { }

    /// <summary>
    /// Constructs a new SINotPossibleInCurrentConfigurationException
    /// exception with the specified message.
    /// </summary>
    /// <param name="msg"> the message.</param>
    public SINotPossibleInCurrentConfigurationException(string msg)
      : base(msg)
    { }

    /// <summary>
    /// Constructs a new SINotPossibleInCurrentConfigurationException
    /// exception that embeds another exception.
    /// </summary>
    /// <param name="exception"> the embedded exception.</param>
    public SINotPossibleInCurrentConfigurationException(Exception exception)
      : base(exception)
    { }

    /// <summary>
    /// Constructs a new SINotPossibleInCurrentConfigurationException
    /// exception with the specified message and exception.
    /// </summary>
    /// <param name="msg"> the message.</param>
    /// <param name="exception"> the embedded exception.</param>
    public SINotPossibleInCurrentConfigurationException(string msg, Exception exception)
      : base(msg, exception)
    { }



  } // End SINotPossibleInCurrentConfigurationException
} // Namespace IBM.XMS.Core
