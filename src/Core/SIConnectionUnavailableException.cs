using System;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.Core
{
  /// <summary>
  /// <p>The two subclasses of ConnectionUnavailableException indicate whether a ConnectionDroppedException or
  /// a ConnectionLostException has occurred. </p>
  /// 
  /// A ConnectionDroppedException occurs when the underlying connection between the client and server dies, when the user calls
  /// {@link IConnection#Start IConnection.Start()} or when the user calls methods that require a connection to be active such as  
  /// {@link IConnection#CreateSession IConnection.CreateSession()} or {@link IConnection#CloseConnection IConnection.CloseConnection()}.
  /// 
  /// A ConnectionLostException occurs when a connection to the server is lost when a {@link IConnection#GetMetaData}
  /// method is called.
  /// 
  /// </summary>
    public class SIConnectionUnavailableException : SINotPossibleInCurrentStateException
    {
        /// <summary>
        /// Constructs a ConnectionUnavailableException with no information given.
        /// </summary>
        public SIConnectionUnavailableException()
            : base()
        { }

        /// <summary>
        /// Constructs a ConnectionUnavailableException with the given String.
        /// </summary>
        /// <param name="msg">The given String</param>
        public SIConnectionUnavailableException(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructs a ConnectionUnavailableException with a nested exception.
        /// </summary>
        /// <param name="exception">The nested exception</param>
        public SIConnectionUnavailableException(Exception exception)
            : base(exception)
        { }

        /// <summary>
        /// Constructs a ConnectionUnavailableException with a string and a nested exception.
        /// </summary>
        /// <param name="msg">The given string</param>
        /// <param name="exception">The nested exception.</param>
        public SIConnectionUnavailableException(string msg, Exception exception)
            : base(msg, exception)
        { }
    }
}
