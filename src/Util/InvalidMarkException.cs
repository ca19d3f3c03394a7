using System;
using IBM.XMS;
namespace IBM.XMS.Util
{
    /// <summary>
    /// The exception thrown as a result of an invalid mark.
    /// A mark is considered invalid if a readlimit has passed.
    /// </summary>
    public sealed class InvalidMarkException : InvalidOperationException
    {
        /// <summary>
        /// Creates a InvalidMarkException.
        /// </summary>
        public InvalidMarkException()
        {
        }
        /// <summary>
        /// Creates a InvalidMarkException with the specified description
        /// </summary>
        /// <param name="description">The description of the exception</param>
        public InvalidMarkException(string description) : base(description)
        {
        }
    }
}
