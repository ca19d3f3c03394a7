using System;
using IBM.XMS.Util;
using IBM.XMS.Core.Impl;

namespace IBM.XMS.Core
{
    /// <summary>
    /// Reports that a durable subscription was not found. It derives from
    /// SINotPossibleInCurrentStateException, so a catch for that base also takes it. Put a specific
    /// catch ahead of it.
    /// </summary>
    public class SIDurableSubscriptionNotFoundException : SINotPossibleInCurrentStateException
    {

        /// <summary>
        /// Constructs a SIDurableSubscriptionNotFoundException with no information given.
        /// </summary>
        public SIDurableSubscriptionNotFoundException()
          : base()
        { }

        /// <summary>
        /// Constructs a SIDurableSubscriptionNotFoundException with the given String.
        /// </summary>
        /// <param name="msg">The given String</param>
        public SIDurableSubscriptionNotFoundException(string msg)
          : base(msg)
        { }

        /// <summary>
        /// Constructs a SIDurableSubscriptionNotFoundException with a string and a nested exception.
        /// </summary>
        /// <param name="msg">The given string</param>
        /// <param name="exception">The nested exception.</param>
        public SIDurableSubscriptionNotFoundException(string msg, Exception exception)
          : base(msg, exception)
        { }

    } // End SIDurableSubscriptionNotFoundException

} // Namespace IBM.XMS.Core
