using System;

namespace IBM.XMS
{
    /// <summary>
    /// Extension of Exception
    /// </summary>
    public class XMSException : Exception
    {
        #region Fields

        /// <summary>
        /// This stays null when the single-argument constructor is used.
        /// </summary>
        private string errorCode_ = null;
        private Exception linkedException_ = null;

        #endregion

        #region Properties

        /// <summary>
        /// Gets the error code
        /// </summary>
        public string ErrorCode
        {
            get { return errorCode_; }
        }

        /// <summary>
        /// The linked exception
        /// </summary>
        public virtual Exception LinkedException
        {
            get
            {
                return linkedException_;
            }
            set
            {
                linkedException_ = value;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor with message
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        public XMSException(string reason)
            : base(reason)
        {
        }

        /// <summary>
        /// Constructor with message and error code
        /// </summary>
        /// <param name="reason"> An exception message.</param>
        /// <param name="errorCode">An error code</param>
        public XMSException(string reason, string errorCode)
            : base(reason)
        {
            errorCode_ = errorCode;
        }
        #endregion

        #region Methods
        #region Overriding inherited functions

        ///  <summary>
        /// Overrides the Exception.ToString() method.
        /// </summary>
        public override string ToString()
        {
            // The linked exception is appended with "\n", not Environment.NewLine as the Detailed
            // subclasses use. When the linked exception is an XMSException, its own override
            // prints its own linked exception, so the whole chain appears.
            string rv = "";
            rv = base.ToString();
            Exception exception = LinkedException;
            if (exception != null)
            {
                rv += "\n\nLinked Exception : " + exception.ToString();
                exception = (exception is XMSException) ? ((XMSException)exception).LinkedException : null;
            }
            return rv;
        }
        #endregion

        #endregion

    }//public class XMSException

}
