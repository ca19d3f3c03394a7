using System;
using IBM.XMS.Util;
using IBM.XMS.Core.Impl;

namespace IBM.XMS.Core
{
    /// <summary>
    /// Reports a durable subscription mismatch. It derives from
    /// SINotPossibleInCurrentStateException, so a catch for that base also takes it. Any catch for
    /// this type must precede the base catch.
    /// </summary>
    public class SIDurableSubscriptionMismatchException : SINotPossibleInCurrentStateException
    {

        /// <summary>
        /// Constructs a SIDurableSubscriptionMismatchException with no information given.
        /// </summary>
        public SIDurableSubscriptionMismatchException()
          : base()
        { }

        /// <summary>
        /// Constructs a SIDurableSubscriptionMismatchException with the given String.
        /// </summary>
        /// <param name="msg">The given String</param>
        public SIDurableSubscriptionMismatchException(string msg)
          : base(msg)
        { }

        /// <summary>
        /// Constructs a SIDurableSubscriptionMismatchException with a string and a nested exception.
        /// </summary>
        /// <param name="msg">The given string</param>
        /// <param name="exception">The nested exception.</param>
        public SIDurableSubscriptionMismatchException(string msg, Exception exception)
          : base(msg, exception)
        { }

    } // End SIDurableSubscriptionMismatchException

} // Namespace IBM.XMS.Core
