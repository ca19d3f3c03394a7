using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when message conversion fails.
    /// </summary>
    public class MessageConversionFailed : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public MessageConversionFailed(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public MessageConversionFailed(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
