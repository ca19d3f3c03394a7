using System;
using System.Reflection;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Resolves classes by name. All classes are in this assembly, so the assembly name is not used.
    /// </summary>
    public sealed class XMSClasses
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(XMSClasses), "XmsUtil", "IBM.XMS.CWSICMessages");

        private XMSClasses()
        {
        }

        /// <summary>
        /// The assembly name is ignored. The type name must be namespace-qualified. Returns null,
        /// rather than throwing, when no such type exists in this assembly.
        /// </summary>
        public static Type GetType(string assemblyName, string typeName)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "GetType", new object[] { assemblyName, typeName });

            Type type = Assembly.GetExecutingAssembly().GetType(typeName, false);

            if (tc.EntryEnabled) Tr.Exit(tc, "GetType", type);
            return type;
        }
    }
}
