using System;

namespace IBM.XMS.Util
{
    /// <summary>
    /// First failure data capture: the exception and where it was caught are written to trace.
    /// </summary>
    public sealed class FFDCFilter
    {
        private static readonly TraceComponent tc = Tr.Register("FFDC", "XmsUtil", "IBM.XMS.CWSICMessages");

        private FFDCFilter()
        {
        }

        public static void ProcessException(Exception e, string sourceId, string probeId)
        {
            ProcessException(e, sourceId, probeId, null, null);
        }

        /// <summary>
        /// Nothing is written unless event tracing is enabled. The caller is recorded only by its
        /// type's full name, or as "null".
        /// </summary>
        public static void ProcessException(Exception e, string sourceId, string probeId, object callerThis, params object[] objs)
        {
            if (tc.EventEnabled)
            {
                Tr.Write(tc, "Event", sourceId + " " + probeId + " " + (callerThis == null ? "null" : callerThis.GetType().FullName) + " " + e, objs);
            }
        }
    }
}
