using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when the provider rolls the transaction back during commit. 
    /// The message may contain more details on why the transaction was rolled back, such as deadlock.
    /// </summary>
    public class TransactionRolledBackException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public TransactionRolledBackException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public TransactionRolledBackException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
