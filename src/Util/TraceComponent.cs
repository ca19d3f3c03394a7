using System;

namespace IBM.XMS.Util
{
    /// <summary>
    /// Trace registration of one class: its name, its message helper and whether trace is on.
    /// </summary>
    public sealed class TraceComponent
    {
        private string name_;
        private NLSHelper nlsHelper_;

        /// <summary>
        /// Each component gets its own NLSHelper instance.
        /// </summary>
        internal TraceComponent(string name)
        {
            name_ = name;
            nlsHelper_ = new NLSHelper();
        }

        internal string Name
        {
            get { return name_; }
        }

        /// <summary>
        /// All three flags return the one global switch, so every component is on or off together.
        /// </summary>
        public bool EntryEnabled
        {
            get { return Tr.traceEnabled_; }
        }

        public bool DebugEnabled
        {
            get { return Tr.traceEnabled_; }
        }

        public bool EventEnabled
        {
            get { return Tr.traceEnabled_; }
        }

        public NLSHelper NLSHelper
        {
            get { return nlsHelper_; }
        }
    }
}
