using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when a client attempts to use a resource that it is not authorized to use.
    /// </summary>
    public class SecurityException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public SecurityException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public SecurityException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
