namespace IBM.XMS
{
    /// <summary>
    /// This is the base of DetailedInvalidDestinationException. The single-argument constructor
    /// leaves ErrorCode null.
    /// </summary>
    public class InvalidDestinationException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public InvalidDestinationException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public InvalidDestinationException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
