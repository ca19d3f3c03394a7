namespace IBM.XMS
{
    /// <summary>
    /// This is the base of DetailedInvalidClientIDException. The single-argument constructor leaves
    /// ErrorCode null.
    /// </summary>
    public class InvalidClientIDException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public InvalidClientIDException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public InvalidClientIDException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
