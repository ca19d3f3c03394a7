using System;

namespace IBM.XMS
{
    /// <summary>
    /// Exception thrown when a provider is unable to allocate the resources required by a method. 
    /// For example, when an XMS API call is made and the provider is unable to allocate resources 
    /// required for that call.
    /// </summary>
    public class ResourceAllocationException : XMSException
    {
        #region Constructors

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public ResourceAllocationException(string reason, string errorCode)
            : base(reason, errorCode)
        {
        }

        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public ResourceAllocationException(string reason)
            : base(reason)
        {
        }

        #endregion
    }
}
