/*
 * Static trace functions used by the utility classes. Each entry point does nothing unless a flag
 * read once from configuration is set; otherwise it builds one line and writes it through
 * System.Diagnostics.Trace. Classes register a TraceComponent, whose enabled properties all return
 * that same flag, and guard their calls with it so that argument arrays are not built when trace
 * is off. Write stamps the time, thread id, component name and record kind, then appends the
 * message and each argument. It formats byte arrays as hex dumps and object arrays element by
 * element.
 */
using System;
using System.Text;
using System.Threading;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Trace entry points. Trace is off unless the application's configuration file
    /// switches it on (section IBM.XMS/Trace, value TraceEnabled); it is written
    /// through System.Diagnostics.Trace.
    /// </summary>
    public sealed class Tr
    {
        private const string TRACE_SECTION_NAME = "IBM.XMS/Trace";
        private const string TRACE_ENABLED_VALUE_NAME = "TraceEnabled";

        /// <summary>
        /// Read once when the class is initialised, defaulting to off; a later change to the
        /// configuration does not affect a running process.
        /// </summary>
        internal static readonly bool traceEnabled_ = ConfigMgr.ReadBoolean(TRACE_SECTION_NAME, TRACE_ENABLED_VALUE_NAME, false);

        private Tr()
        {
        }

        /// <summary>
        /// The group and bundle arguments are not used; the component is named after the type's
        /// full name.
        /// </summary>
        public static TraceComponent Register(Type type, string group, string bundle)
        {
            return new TraceComponent(type.FullName);
        }

        public static TraceComponent Register(string name, string group, string bundle)
        {
            return new TraceComponent(name);
        }

        /// <summary>
        /// Every level reports the same global flag, so there is no per-class or per-level control.
        /// </summary>
        public static bool isEntryEnabled(TraceComponent tc)
        {
            return tc.EntryEnabled;
        }

        public static bool isDebugEnabled(TraceComponent tc)
        {
            return tc.DebugEnabled;
        }

        public static void Entry(TraceComponent tc, string methodName, params object[] objs)
        {
            if (traceEnabled_) Write(tc, "Entry", methodName, objs);
        }

        public static void Exit(TraceComponent tc, string methodName, params object[] objs)
        {
            if (traceEnabled_) Write(tc, "Exit", methodName, objs);
        }

        public static void Debug(TraceComponent tc, string msg, params object[] objs)
        {
            if (traceEnabled_) Write(tc, "Debug", msg, objs);
        }

        public static void Event(TraceComponent tc, string msg, params object[] objs)
        {
            if (traceEnabled_) Write(tc, "Event", msg, objs);
        }

        public static void Error(TraceComponent tc, string msgKey, params object[] objs)
        {
            // Error and Warning format the key with the component's NLSHelper, so inserts a and b
            // give "KEY: a, b", and no separate arguments are passed.
            if (traceEnabled_) Write(tc, "Error", tc.NLSHelper.FormatResString(msgKey, objs), null);
        }

        public static void Warning(TraceComponent tc, string msgKey, params object[] objs)
        {
            if (traceEnabled_) Write(tc, "Warning", tc.NLSHelper.FormatResString(msgKey, objs), null);
        }

        public static void ErrorMessage(TraceComponent tc, string msg)
        {
            if (traceEnabled_) Write(tc, "Error", msg, null);
        }

        public static void Exception(TraceComponent tc, Exception e)
        {
            if (traceEnabled_) Write(tc, "Exception", e == null ? "null" : e.ToString(), null);
        }

        public static void Bytes(TraceComponent tc, byte[] data)
        {
            // A null array is traced as "null" with length 0.
            if (traceEnabled_) Bytes(tc, data, 0, data == null ? 0 : data.Length, null);
        }

        public static void Bytes(TraceComponent tc, byte[] data, int offset, int length, string msg)
        {
            if (traceEnabled_) Write(tc, "Bytes", msg, new object[] { FormatBytes(data, offset, length) });
        }

        /// <summary>
        /// Writes one trace line; the callers check traceEnabled_ first, and this method does not
        /// check it.
        /// </summary>
        internal static void Write(TraceComponent tc, string type, string msg, object[] objs)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("HH:mm:ss.fff"));
            sb.Append(" [").Append(Thread.CurrentThread.ManagedThreadId).Append("] ");
            // A line looks like "14:03:07.125 [12] IBM.XMS.Util.PoolManager Entry Checkout".
            sb.Append(tc == null ? "-" : tc.Name).Append(' ').Append(type);
            if (msg != null)
            {
                sb.Append(' ').Append(msg);
            }
            if (objs != null)
            {
                foreach (object o in objs)
                {
                    sb.Append(' ').Append(FormatObject(o));
                }
            }
            System.Diagnostics.Trace.WriteLine(sb.ToString());
        }

        private static string FormatObject(object o)
        {
            if (o == null)
            {
                return "null";
            }
            if (o is byte[])
            {
                byte[] b = (byte[])o;
                return FormatBytes(b, 0, b.Length);
            }
            // Object arrays, such as the argument arrays passed to Entry, are shown in brackets,
            // with nested arrays formatted recursively.
            if (o is object[])
            {
                StringBuilder sb = new StringBuilder("[");
                object[] a = (object[])o;
                for (int i = 0; i < a.Length; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(FormatObject(a[i]));
                }
                return sb.Append(']').ToString();
            }
            return o.ToString();
        }

        private static string FormatBytes(byte[] data, int offset, int length)
        {
            if (data == null)
            {
                return "null";
            }
            StringBuilder sb = new StringBuilder();
            // Stops at the end of the array even when offset plus length runs past it.
            for (int i = offset; i < offset + length && i < data.Length; i++)
            {
                // A new indented row starts every 16 bytes, labelled with its offset from the
                // start of the range in eight hex digits; the second row begins "    00000010:".
                if ((i - offset) % 16 == 0)
                {
                    sb.Append(Environment.NewLine).Append("    ").Append((i - offset).ToString("X8")).Append(':');
                }
                sb.Append(' ').Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
