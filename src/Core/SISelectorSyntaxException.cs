using System;
using IBM.XMS.Core;

namespace IBM.XMS.Core
{
    /// <summary>
    /// This exception is thrown when the client attempts to create a consumer
    /// using an invalid selector.
    /// </summary>
    public class SISelectorSyntaxException : SIIncorrectCallException
    {
        /// <summary>
        /// Constructs a SISelectorSyntaxException with no information given.
        /// </summary>
        public SISelectorSyntaxException()
            : base()
        { }

        /// <summary>
        /// Constructs a SISelectorSyntaxException with the given String.
        /// </summary>
        /// <param name="msg">The given String</param>
        public SISelectorSyntaxException(string msg)
            : base(msg)
        { }

    } // End SISelectorSyntaxException

} // End IBM.XMS.Core
