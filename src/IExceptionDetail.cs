using System.Collections;

namespace IBM.XMS
{
    /// <summary>
    /// The details of an XMS exception message.
    /// </summary>
    public interface IExceptionDetail
    {
        /// <summary>
        /// The detailed explanation of the exception message.
        /// </summary>
        string Explanation
        {
            // May be null when the exception carries no explanation.
            get;
        }

        /// <summary>
        /// The detailed user action of the exception message.
        /// </summary>
        string UserAction
        {
            // May be null when no user action is available.
            get;
        }

        /// <summary>
        /// The keys of the inserts in the exception message.
        /// </summary>
        IEnumerator Keys
        {
            // May be null instead of empty when there are no inserts, so callers check before
            // enumerating.
            get;
        }

        /// <summary>
        /// Gets the value of the insert for the key.
        /// </summary>
        string GetValue(string insertKey);
    }
}
