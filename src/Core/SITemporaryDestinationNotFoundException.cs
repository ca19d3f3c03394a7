using System;
using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.Core
{
    /// <summary>
    /// Despite its name, it does not derive from SIDestinationNotFoundException. Handlers for that
    /// type miss it, while handlers for SINotPossibleInCurrentStateException catch it.
    /// </summary>
    public class SITemporaryDestinationNotFoundException : SINotPossibleInCurrentStateException
    {
        /// <summary>
        /// Constructs a SITemporaryDestinationNotFoundException with no information given.
        /// </summary>
        public SITemporaryDestinationNotFoundException()
            : base()
        { }

        /// <summary>
        /// Constructs a SITemporaryDestinationNotFoundException with the given String.
        /// </summary>
        /// <param name="msg">The given String</param>
        public SITemporaryDestinationNotFoundException(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructs a SITemporaryDestinationNotFoundException with a nested exception.
        /// </summary>
        /// <param name="exception">The nested exception</param>
	    public SITemporaryDestinationNotFoundException(Exception exception)
            : base(exception)
	    { }

        /// <summary>
        /// Constructs a SITemporaryDestinationNotFoundException with a string and a nested exception.
        /// </summary>
        /// <param name="msg">The given string</param>
        /// <param name="exception">The nested exception.</param>
        public SITemporaryDestinationNotFoundException(string msg, Exception exception)
            : base(msg, exception)
	    { }
    }
}
