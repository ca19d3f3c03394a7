using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when a client attempts to commit or rollback a local transaction that is 
    /// currently in progress .
    /// </summary>
    public class TransactionInProgressException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public TransactionInProgressException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public TransactionInProgressException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
