using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when a client provides a message selector containing a syntax error.
    /// </summary>
    public class InvalidSelectorException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public InvalidSelectorException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public InvalidSelectorException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
