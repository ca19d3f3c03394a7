/*
 * Recycles CommsString objects through an ObjectPool created with size MAX_POOLED_OBJECTS (10) and
 * named from this instance's string form. GetCommsString takes one from the pool or builds a new
 * one, and ReturnCommsString clears the value and adds it back. Pool calls are locked on this
 * instance.
 */
using System;
using System.Net.Sockets;

using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client
{
    internal class CommsStringPool
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ConnectionProxy), "XmsSibComms", "IBM.XMS.CWSICMessages");
        // the pool name is made unique to this instance so that it is
        // clear where pooled objects came from
        private const int MAX_POOLED_OBJECTS = 10;
        private ObjectPool pool_;

        public CommsStringPool()
        {
            pool_ = new ObjectPool("CommsStringPool_" + this, MAX_POOLED_OBJECTS);
        }

        public CommsString GetCommsString()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "GetCommsString()");

            CommsString cs = null;
            lock (this)
            {
                cs = (CommsString)pool_.Remove();
            }

            // A null from Remove means the pool had nothing to give, so the caller still gets a
            // fresh object.
            if (cs == null)
            {
                if (tc.DebugEnabled) 
                    Tr.Debug(tc, "GetCommsString(): ObjectPool (" + pool_.Name + ") EMPTY.  Creating new CommsString.");

                cs = new CommsString();
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "GetCommsString()");

            return cs;
        }

        public void ReturnCommsString(CommsString commsString)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ReturnCommsString()");

            if (commsString == null)
            {
                throw new ArgumentNullException("commsString");
            }

            // Clearing the value keeps the next borrower from seeing the last text, such as a
            // password encoded by SendUserIdentity.
            commsString.String = null;
            lock (this)
            {
                pool_.Add(commsString);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ReturnCommsString()");
        }
    }
}
