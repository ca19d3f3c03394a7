using System;
using System.Collections;

namespace IBM.XMS
{
    /// <summary>
    /// Extension of InvalidSelectorException, which reports that a client has provided a message 
    /// selector with invalid syntax.
    /// </summary>
    [Serializable]
    public class DetailedInvalidSelectorException : InvalidSelectorException, IExceptionDetail
    {
        #region Fields

        /// <summary>
        /// Any of these may be null. The inserts dictionary is shared with the caller, not copied,
        /// so its later changes are seen here.
        /// </summary>
        private string explanation_;
        private string useraction_;
        private IDictionary inserts_;

        #endregion

        #region Properties

        /// <summary>
        /// The detailed explanation of the XMS exception message. 
        /// This might be null if no explanation is available.
        /// </summary>
        public virtual string Explanation
        {
            get { return explanation_; }
        }

        /// <summary>
        /// The detailed user action of the XMS exception message. 
        /// This might be null if no user action is available.
        /// </summary>
        public virtual string UserAction
        {
            get { return useraction_; }
        }

        /// <summary>
        /// The keys of the inserts in the XMS exception message. 
        /// This might be null if no keys are available.
        /// </summary>
        public virtual IEnumerator Keys
        {
            // A null inserts dictionary gives null here instead of an empty enumerator, and
            // callers must handle that.
            get { return inserts_ != null ? inserts_.Keys.GetEnumerator() : null; }
        }

        #endregion

        #region Constructors 

        /// <summary>
        /// Constructor with message.
        /// </summary>
        /// <param name="message">An exception message.</param>
        /// <param name="id">The exception id.</param>
        /// <param name="explanation">the detailed explanation of the exception message.</param>
        /// <param name="useraction">the detailed user action of the exception message.</param>
        /// <param name="inserts">the inserts of the exception message.</param>
        public DetailedInvalidSelectorException(string message, string id, string explanation,
            string useraction, IDictionary inserts)
            : base(message, id)
        {
            // The message and id are handed to XMSException as reason and ErrorCode, and the other
            // arguments are stored as they are.
            explanation_ = explanation;
            useraction_ = useraction;
            inserts_ = inserts;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Get the value of the insert for the specified key in the XMS exception message. 
        ///</summary>
        ///<param name="insertKey"> XMS exception message inserts key.</param>
        ///<param name="insertKey"> XMS exception message inserts value.</param>
        public virtual string GetValue(string insertKey)
        {
            // This returns null if no inserts exist. A value stored under the key that is not a
            // string throws InvalidCastException on the cast.
            return inserts_ != null ? (string)inserts_[insertKey] : null;
        }

        #endregion

        #region Overriding inherited functions
        /// <summary>
        /// Inherit doc comments
        /// </summary>
        public override Exception LinkedException
        {
            get
            {
                // Nothing is added here; storage and ToString output of the linked exception stay
                // in XMSException.
                return base.LinkedException;
            }
            set
            {
                base.LinkedException = value;
            }
        }

        /// <summary>
        /// Overrides the Exception.ToString() method.
        /// </summary>
        public override string ToString()
        {
            // Each non-null detail is appended on a new line in the fixed order explanation, then
            // user action. For example, user action "U" alone gives base + NewLine + "U".
            string s = base.ToString();
            if (explanation_ != null)
            {
                s += Environment.NewLine + explanation_;
            }
            if (useraction_ != null)
            {
                s += Environment.NewLine + useraction_;
            }
            return s;
        }

        #endregion

    } // DetailedInvalidSelectorException
}
