/*
 * Maps an SICore exception to an XMS exception type by its class and wraps it with the method name
 * and the original message; callers throw what it returns.
 */
using System;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// Turns the exceptions of the SICore layer into the XMS exceptions the API throws.
    /// </summary>
    internal sealed class ExceptionMapper
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ExceptionMapper), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private ExceptionMapper()
        {
        }

        internal static Exception Map(Exception e, string method, string probeId, object caller)
        {
            if (e is XMSException)
            {
                // An exception that is already mapped passes through, so mapping it again does not
                // wrap it twice.
                return e;
            }

            Type type = typeof(XMSException);
            if (e is SIAuthenticationException || e is SINotAuthorizedException)
            {
                type = typeof(SecurityException);
            }
            else if (e is SIDestinationNotFoundException || e is SITemporaryDestinationNotFoundException || e is SIDiscriminatorSyntaxException)
            {
                type = typeof(InvalidDestinationException);
            }
            else if (e is SINotPossibleInCurrentStateException)
            {
                type = typeof(IllegalStateException);
            }

            // Any type not matched above falls back to plain XMSException; e stays the cause, and
            // probeId identifies the call site.
            return ExceptionHelper.Create(type, "XMS_OPERATION_FAILED", new object[] { method, e.Message }, tc.NLSHelper, caller, e, probeId);
        }
    }
}
