using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when a client tries to use a message that is not of the correct format. 
    /// For example,  the client may call StreamMessage.ReadByte method when the message is in fact a TextMessage.
    /// </summary>
    public class MessageFormatException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public MessageFormatException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public MessageFormatException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
