namespace IBM.XMS
{
    /// <summary>
    /// This is the base of DetailedMessageNotReadableException. The single-argument constructor
    /// leaves ErrorCode null.
    /// </summary>
    public class MessageNotReadableException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public MessageNotReadableException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public MessageNotReadableException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
