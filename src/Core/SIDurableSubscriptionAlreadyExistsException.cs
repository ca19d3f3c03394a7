using System;
using IBM.XMS.Util;
using IBM.XMS.Core.Impl;

namespace IBM.XMS.Core
{
    /// <summary>
    /// Reports that a durable subscription already exists. It derives from
    /// SINotPossibleInCurrentStateException, so a catch for that base also takes it. Put any catch
    /// for this type before the base catch.
    /// </summary>
    public class SIDurableSubscriptionAlreadyExistsException : SINotPossibleInCurrentStateException
    {
        /// <summary>
        /// Constructs a SIDurableSubscriptionAlreadyExistsException with no information given.
        /// </summary>
        public SIDurableSubscriptionAlreadyExistsException()
            : base()
        { }

        /// <summary>
        /// Constructs a SIDurableSubscriptionAlreadyExistsException with the given String.
        /// </summary>
        /// <param name="msg">The given String</param>
        public SIDurableSubscriptionAlreadyExistsException(string msg)
            : base(msg)
        { }

        /// <summary>
        /// Constructs a SIDurableSubscriptionAlreadyExistsException with a string and a nested exception.
        /// </summary>
        /// <param name="msg">The given string</param>
        /// <param name="exception">The nested exception.</param>
        public SIDurableSubscriptionAlreadyExistsException(string msg, Exception exception)
            : base(msg, exception)
        { }

    } // End SIDurableSubscriptionAlreadyExistsException

} // Namespace IBM.XMS.Core
