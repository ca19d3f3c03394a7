using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when an unexpected end of bytes stream conditions in a StreamMessage or a BytesMessage. 
    /// </summary>
    public class MessageEOFException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public MessageEOFException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public MessageEOFException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
