namespace IBM.XMS.Comms.Multicast.RmmImpl
{
    using System;
    using System.Collections.Specialized;
    using System.Collections;
    using System.Runtime.Remoting.Messaging;
    using System.Security.Permissions;

    using IBM.XMS.Util;
    /// <summary>
    /// This class is the Multicast Factory class for RMM. It creates instances
    /// of both regular receivers and stream receivers.
    /// </summary>
    internal class RMMFactory : MulticastFactory
    {
        //----------------------------------------------------------------------
        // Class data
        //----------------------------------------------------------------------

        private static TraceComponent tc = Tr.Register(typeof(RMMFactory), "XmsMulticast", null);

        /// <summary>
        /// Writes this file's identification string to the trace once per application domain, and
        /// only when debug tracing is on.
        /// </summary>
        static RMMFactory()
        {

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Comms/Multicast/RmmImpl/RMMFactory.cs, netClient, nn00 1.9");
            }

        }

        //----------------------------------------------------------------------
        // Data members
        //----------------------------------------------------------------------
        // Hold references to the created receivers, to enable AutoClosing of
        // them.
        private Hashtable receivers_ = new Hashtable();
        // Hold references to any StreamReceivers that are created, so they can
        // be closed along with the rest.
        private Hashtable streamReceivers_ = new Hashtable();
        // A flag to indicate whether the factory is closed.
        private bool closed_ = false;

        //----------------------------------------------------------------------
        // Public methods
        //----------------------------------------------------------------------

        /// <summary>
        /// Acquires reference to an existing receiver for the specified stream.
        /// </summary>
        /// <param name="properties">
        /// The properties used to create the receiver.
        /// </param>
        /// <param name="groupAddress">
        /// The group address for the stream.
        /// </param>
        /// <param name="multicastInterface">
        /// The interface to use for multicasting.
        /// </param>
        /// <param name="streamId">
        /// The stream id.
        /// </param>
        /// <param name="isReliable">
        /// True if a reliable protocol should be used, false otherwise.
        /// </param>
        /// <param name="dataPort">
        /// THe port to use.
        /// </param>
        /// <returns>
        /// The IMulticastReceiver instance.
        /// </returns>
        override public IMulticastReceiver GetReceiver(NameValueCollection properties, string groupAddress, string multicastInterface, string streamId, bool isReliable, int dataPort)
        {
            // The whole lookup-or-create runs under the factory lock, so two callers asking for
            // the same stream cannot both create a receiver.
            lock (this)
            {
                

                if (tc.EntryEnabled)
                {
                    Tr.Entry(tc, "GetReceiver");
                }

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "GetReceiver", new object[] {groupAddress, streamId, "" + isReliable, "" + dataPort});
                }

                IMulticastReceiver receiver = null;

                // After Close this returns null instead of creating a receiver.
                if (!closed_)
                {
                    // The receivers are identified by the group, streamId,
                    // protocolType, reliable and MRU.
                    StreamWrapper MRU = new StreamWrapper(groupAddress, streamId, isReliable, dataPort);

                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Searching for receiver with ID: " + MRU);
                    }

                    // Search for an existing match.
                    receiver = (IMulticastReceiver)receivers_[MRU];
                    // If not found create a new one.
                    if (receiver == null)
                    {
                        if (tc.DebugEnabled)
                        {
                            Tr.Debug(tc, "No receiver was available, creating a new one.");
                        }
                        // The key holds only the group, stream id, reliability and port.
                        // Properties and multicastInterface are not part of it, so a later caller
                        // with equal key values gets the first receiver whatever those two are.
                        // The receiver gets the key and this factory so it can report back through
                        // ClosedNotification.
                        receiver = new RMMReceiver(properties, groupAddress, multicastInterface, streamId, isReliable, dataPort, MRU, this);
                        receivers_.Add(MRU, receiver);
                    }
                }

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "GetReceiver returning ", receiver);
                }

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "GetReceiver");
                }
                return receiver;
            }
        }

        /// <summary>
        /// Factory method for getting a well formed RMMStreamReceiver.
        /// </summary>
        /// <param name="properties">
        /// Receive attributes object.
        /// </param>
        /// <returns>
        /// RMMStreamReceiver instance for specific properties.
        /// </returns>
        override public IMulticastStreamReceiver GetStreamReceiver(NameValueCollection properties)
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "GetStreamReceiver");
            }
                  
            // Stream receivers are shared per ProtocolType, and a missing property maps to the key
            // "none".
            String protocolClass = properties["ProtocolType"];
            if (protocolClass == null)
            {
                protocolClass = "none";
            }
            RMMStreamReceiver receiver;
            lock (this)
            {
                receiver = (RMMStreamReceiver) streamReceivers_[protocolClass];
                // An entry whose usage count has dropped to zero is replaced rather than reused.
                // Every call, new or reused, adds one to the count, so each caller holds one use.
                if (receiver == null || receiver.UsageCount == 0)
                {
                    receiver = new RMMStreamReceiver(properties);
                    streamReceivers_[protocolClass] = receiver;
                }
                receiver.IncrementUsageCount();
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "GetStreamReceiver");
            }
            
            return receiver;
        }

        /// <summary>
        /// Closes all the receivers and stream receivers held by this factory.
        /// </summary>
        override public void Close()
        {
            if (tc.EntryEnabled)
            {
                Tr.Entry(tc, "Close");
            }

            lock (this)
            {
                // A second Close returns at once. closed_ is set under the lock, so only one
                // caller runs the shutdown.
                if (closed_)
                {
                    if (tc.EntryEnabled)
                    {
                        Tr.Exit(tc, "Close");
                    }
                    return;
                }
                closed_ = true;
            }
            
            // Close all receivers.
            IEnumerator it = receivers_.Values.GetEnumerator();
            // Once closed_ is true, ClosedNotification leaves receivers_ untouched, so a receiver
            // that reports its own closing here does not change the table being enumerated.
            while (it.MoveNext())
            {
                IMulticastReceiver receiver = (IMulticastReceiver)it.Current;
                receiver.Close();
            }

            // Close all stream receivers.
            lock (this)
            {
                it = streamReceivers_.Values.GetEnumerator();
                while (it.MoveNext())
                {
                    IMulticastStreamReceiver streamReceiver = (IMulticastStreamReceiver)it.Current;
                    streamReceiver.Close();
                }
            }

            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "Close");
            }
        }

        /// <summary>
        /// Notifies the RMFFactory that a RMMReceiver is being closed.
        /// </summary>
        /// <param name="mr">
        /// The RMMReceiver that is being closed.
        /// </param>
        internal virtual void ClosedNotification(RMMReceiver mr)
        {
            lock (this)
            {
                if (tc.EntryEnabled) 
                {
                    Tr.Entry(tc, "ClosedNotification", new object[]{mr});
                }

                // After Close, entries stay in place so the enumeration in Close is not disturbed.
                if (!closed_)
                {
                    receivers_.Remove(mr.Id);
                }

                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "ClosedNotification");
                }
            }
        }
    }
}
