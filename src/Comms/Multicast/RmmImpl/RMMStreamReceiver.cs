/*
 * Keeps one RMM receiver and tracks, with reference counts, which multicast groups it has joined
 * and which stream handlers pass each topic's messages to listeners. RegisterTopic builds a key of
 * the form topic@group@source, with an "IPv6//" prefix for IPv6. Depending on the topic's
 * partition label, enabled flag and QoS, it creates or reuses a PartitionStreamHandler, a
 * DefaultStreamHandler or both, and joins the group whenever it creates a new handler.
 * DeregisterTopic reverses this: it removes the listener, and when a handler has no listeners left
 * it closes that handler and leaves the group once. Group joins are counted per address, so the
 * RMM group is joined on first use and left on last use. A separate usage count, raised by
 * IncrementUsageCount and lowered by Close, decides when the RMM receiver is stopped.
 */
using System;
using System.IO;
using System.Collections;
using System.Net.Sockets;
using System.Net;
using System.DirectoryServices;
using System.Collections.Specialized;
using com.ibm.rmm.receiver;
using IBM.XMS;
using IBM.XMS.Util;
using IBM.XMS.Comms.Internal.Conn;
using IBM.XMS.Comms.Trm;
using IBM.XMS.Comms.Multicast;

namespace IBM.XMS.Comms.Multicast.RmmImpl
{
    /// <summary> Stream receiver belonging to the RMM implementation.</summary>
    class RMMStreamReceiver : IMulticastStreamReceiver
    {
        // IID trace static.
        private static TraceComponent tc =
                    Tr.Register(typeof(RMMStreamReceiver), "XmsMulticast", null);

        // The underlying RMM receiver
        private RMReceiver receiver;

        // Hashtable containing groupaddress:Integer for reference counting joins to multicast groups
        private Hashtable groupAddressUsage;

        // Hashtable containing the stream handlers for non-partition topics
        // Key is topicstring@groupaddress@sourceaddress
        private Hashtable streamHandlers;   // For non-partition topics

        // Hashtable containing the stream handlers for partition topics
        // Key is "topicstring@groupaddress@sourceaddress"
        private Hashtable partitionStreamHandlers; // For partition topics

        // Keys of the topics that have been seen
        private ArrayList topicsSeen;


        /// <summary>
        /// Starts at zero, so callers must call IncrementUsageCount before Close for the count to
        /// reach zero and stop the receiver.
        /// </summary>
        private int usageCount = 0;


        /// <summary> Creates the receiver instance and obtains the underlying RMM receiver.<br><br>
        /// </summary>
        internal RMMStreamReceiver(NameValueCollection rmmProps)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "RMMStreamReceiver");

            receiver = RMReceiver.getInstance(rmmProps, new RMMLogEventListener());

            groupAddressUsage = new Hashtable();
            streamHandlers = new Hashtable();
            partitionStreamHandlers = new Hashtable();
            topicsSeen = new ArrayList();

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RMMStreamReceiver");
        }

        /// <summary>Registers a listener for a multicast topic, creating the stream handlers<br>
        /// and joining the multicast group where required.<br><br>
        /// </summary>
        /// <param name="multicastTopic"> Multicast topic. </param>
        /// <exception cref="InvalidOperationException"> Thrown if the multicast interface is not initialised. </exception>
        public virtual bool RegisterTopic(MulticastTopic multicastTopic, IPAddress sourceAddress, IMulticastStreamReceiveListener listener, bool isIPv6, bool hasQop)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "RegisterTopic");

            try
            {
                CheckInitialised();

                string topicKey = null;

                // The prefix keeps IPv6 and IPv4 registrations of the same topic string under
                // different handler keys.
                if (isIPv6)
                {
                    topicKey = "IPv6//" + multicastTopic.Topic;
                }
                else
                {
                    topicKey = multicastTopic.Topic;
                }

                bool result = false;

                // A topic with no partition label that is enabled gets a partition handler keyed
                // by the topic itself.
                if (multicastTopic.PartitionLabel == null && multicastTopic.Enabled)
                {
                    result = RegisterPartition(topicKey, multicastTopic.GroupAddress, multicastTopic.Reliable, sourceAddress, listener);
                }

                // A labelled topic, or any topic when there is no QoS, also goes through the plain
                // handler path. For example, label null, enabled and hasQop false runs both
                // branches.
                if (multicastTopic.PartitionLabel != null || !hasQop)
                {
                    result = RegisterTopic(topicKey, multicastTopic.GroupAddress, multicastTopic.Enabled, multicastTopic.Reliable, sourceAddress, listener);
                }

                // Holds the result of the last branch run. If neither branch runs (label null, not
                // enabled, hasQop true), the method returns false.
                return result;

                
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "RegisterTopic");
            }

        } // RegisterTopic()

        private bool RegisterPartition(string partitionLabel, string groupAddress, bool isreliable, IPAddress sourceAddress, IMulticastStreamReceiveListener listener)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RegisterPartition");

            // Partition registration takes the same streamHandlers lock as the other register and
            // deregister paths, so all handler tables are changed under one monitor.
            lock (streamHandlers)
            {

                // Concatenation turns a null sourceAddress into an empty segment rather than
                // failing.
                string key = partitionLabel + "@" + groupAddress + "@" + sourceAddress;

                if (partitionStreamHandlers.ContainsKey(key))
                {
                    PartitionStreamHandler ps = (PartitionStreamHandler)partitionStreamHandlers[key];
                    ps.AddPartitionMulticastMessageReceiver(listener);
                }
                else
                {
                    PartitionStreamHandler sh = new PartitionStreamHandler(partitionLabel, isreliable, sourceAddress, receiver, this, groupAddress);

                    sh.AddPartitionMulticastMessageReceiver(listener);

                    partitionStreamHandlers.Add(key, sh);

                    // The handler is stored in the table before Start, so a concurrent lookup
                    // under the same lock finds it.
                    sh.Start();

                    // The group is joined once per new handler, which matches the one
                    // LeaveMulticastGroup call DeregisterTopic makes when that handler's last
                    // listener goes. The boolean result of the join is not checked here.
                    JoinMulticastGroup(groupAddress);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RegisterPartition");

            return true;

        }


        private bool RegisterTopic(string topic, string groupAddress, bool enabled, bool isreliable, IPAddress sourceAddress, IMulticastStreamReceiveListener listener)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RegisterTopic");

            lock (streamHandlers)
            {
                // Calling ToString requires sourceAddress to be non-null on this path.
                string key = topic + "@" + groupAddress + "@" + sourceAddress.ToString();

                if (streamHandlers.ContainsKey(key))
                {
                    DefaultStreamHandler sh = (DefaultStreamHandler)streamHandlers[key];

                    // An existing handler gains the listener when enabled. When disabled, the
                    // listener is removed only if the stored handler is a PartitionStreamHandler;
                    // for other handlers nothing changes.
                    if (enabled)
                    {
                        sh.AddMulticastMessageReceiver(listener);
                    }
                    else if (sh is PartitionStreamHandler)
                    {
                        ((PartitionStreamHandler)sh).RemoveMulticastMessageReceiver(listener);
                    }

                }
                else if (enabled)
                {
                    // A key that is not yet known and is disabled creates no handler and joins no
                    // group, but it is still recorded as seen below.
                    DefaultStreamHandler sh = new DefaultStreamHandler(topic, isreliable, sourceAddress, receiver);

                    sh.AddMulticastMessageReceiver(listener);

                    streamHandlers.Add(key, sh);

                    JoinMulticastGroup(groupAddress);

                }
                // Every key that reaches this method is recorded, whether a handler was added,
                // reused or skipped.
                SeenTopic(key);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RegisterTopic");

            return true;
        } // RegisterTopic()



        /// <summary>Removes a listener from the stream handlers of a topic. Handlers left without<br>
        /// listeners are closed and the multicast group is left.
        /// </summary>
        /// <param name="listener">Listener to remove. </param>
        /// <param name="multicastTopic">Multicast topic. </param>
        public virtual bool DeregisterTopic(IMulticastStreamReceiveListener listener, IPAddress sourceAddress, MulticastTopic multicastTopic, bool isIPv6)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "DeregisterTopic");

            try
            {
                CheckInitialised();
                bool result = true;

                string topic = multicastTopic.Topic;

                if (isIPv6)
                {
                    topic = "IPv6//" + topic;
                }

                if (streamHandlers == null)
                {
                    result = false;
                }
                else
                {
                    lock (streamHandlers)
                    {
                        // Built in the same way as the registration keys, including the IPv6
                        // prefix, so a listener is found under the key it was added with.
                        string key = topic + "@" + multicastTopic.GroupAddress + "@" + sourceAddress;

                        if (streamHandlers.ContainsKey(key))
                        {
                            DefaultStreamHandler sh = (DefaultStreamHandler)streamHandlers[key];
                            sh.RemoveMulticastMessageReceiver(listener);
                            // The handler is removed from the table before it is closed, and the
                            // group is left only when the last listener goes, which balances the
                            // single join made at creation.
                            if (sh.ListenerCount == 0)
                            {
                                streamHandlers.Remove(key);
                                sh.Close();

                                LeaveMulticastGroup(multicastTopic.GroupAddress);
                            }
                        }

                        // The partition handler is checked with the same key as the plain handler,
                        // because RegisterPartition used the topic key as its label.
                        if (multicastTopic.PartitionLabel == null && partitionStreamHandlers.ContainsKey(key))
                        {
                            PartitionStreamHandler psh = (PartitionStreamHandler)partitionStreamHandlers[topic + "@" + multicastTopic.GroupAddress + "@" + sourceAddress.ToString()];
                            psh.RemovePartitionMulticastMessageReceiver(listener);
                            if (psh.ListenerCount == 0)
                            {
                                partitionStreamHandlers.Remove(key);
                                psh.Close();

                                LeaveMulticastGroup(multicastTopic.GroupAddress);
                            }
                        }
                    }
                }

                return result;
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "DeregisterTopic");
            }
        }// DeregisterTopic()

        /// <summary> Decrements the usage count of this stream receiver.<br>
        /// When it is no longer used the underlying RMM receiver is stopped.<br><p>
        /// </summary>
        public void Close()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Close");


            // Example: two IncrementUsageCount calls give 2; the first Close gives 1, and the
            // second gives 0 and stops the receiver. A further Close gives -1 and does not stop it
            // again.
            --usageCount;

            if (usageCount == 0 && receiver != null)
                receiver.stop();

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close");

        } // Close()


        /// <summary>
        /// Not locked; callers must serialise this with Close.
        /// </summary>
        internal void IncrementUsageCount()
        {
            ++usageCount;
        }

        internal int UsageCount
        {
            get { return usageCount; }
        }


        /// <summary> Joins a multicast group, or increments its usage count if already joined.<br><br>
        /// </summary>
        /// <param name="groupAddress"> Multicast group to join. </param>
        public virtual bool JoinMulticastGroup(string groupAddress)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "JoinMulticastGroup");

            bool joined = false;

            try
            {
                CheckInitialised();

                lock (groupAddressUsage)
                {
                    // An address already in the table only gets its count raised; RMM is not asked
                    // to join again.
                    if (groupAddressUsage.ContainsKey(groupAddress))
                    {
                        groupAddressUsage[groupAddress] = (int)groupAddressUsage[groupAddress] + 1;
                        joined = true;
                    }
                    else
                    {
                        // The address is recorded only when RMM reports success, so a failed join
                        // leaves no entry and the next call tries again.
                        if (receiver.joinMulticastGroup(groupAddress))
                        {
                            groupAddressUsage[groupAddress] = 1;
                            joined = true;
                        }
                        else
                        {
                            joined = false;
                        }
                    }
                }

                return joined;
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "JoinMulticastGroup", joined);
            }

        }

        /// <summary> Removes a receiver from a multicast group if required.<br><br>
        /// 
        /// This is the opposite of the joinGroup method.<br><br>
        /// 
        /// </summary>
        /// <param name="groupAddress"> Multicast group that the receiver wants to leave.
        /// </param>
        public virtual void LeaveMulticastGroup(string groupAddress)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "LeaveMulticastGroup");

            try
            {
                CheckInitialised();

                lock (groupAddressUsage)
                {
                    if (groupAddressUsage.ContainsKey(groupAddress))
                    {
                        int joined = (int)groupAddressUsage[groupAddress];
                        joined--;
                        // Example: count 2 drops to 1 and is stored back; a further leave drops it
                        // to 0, removes the entry and makes RMM leave. An address that is not in
                        // the table is ignored.
                        if (joined == 0)
                        {
                            groupAddressUsage.Remove(groupAddress);
                            receiver.leaveMulticastGroup(groupAddress);
                        }
                        else
                        {
                            groupAddressUsage[groupAddress] = joined;
                        }
                    }
                }
            }
            finally
            {
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "LeaveMulticastGroup");
            }
        }


        /// <summary>
        /// ArrayList.Contains is a linear scan. This method has no lock of its own; RegisterTopic
        /// calls it while holding the streamHandlers lock.
        /// </summary>
        public virtual void SeenTopic(string topic)
        {
            if (!topicsSeen.Contains(topic))
                topicsSeen.Add(topic);
        }

        public virtual bool HasSeenTopic(string topic)
        {
            return topicsSeen.Contains(topic);
        }

        /// <summary>
        /// Guarded by the instance lock, not the streamHandlers lock the register methods use.
        /// Hashtable.Add throws ArgumentException if the key is already present.
        /// </summary>
        internal void AddStreamHandler(bool isPartition, string topic, DefaultStreamHandler handler)
        {
            lock (this)
            {
                if (isPartition)
                {
                    partitionStreamHandlers.Add(topic, handler);
                }
                else
                {
                    streamHandlers.Add(topic, handler);
                }
            }
        }

        internal bool ContainsStreamHandler(bool isPartition, string topic)
        {

            lock (this)
            {
                if (isPartition)
                    return partitionStreamHandlers.ContainsKey(topic);

                return streamHandlers.ContainsKey(topic);
            }

        }

        /// <summary>
        /// Every public topic and group operation calls this first, so a missing RMM receiver fails
        /// with InvalidOperationException before any table is touched.
        /// </summary>
        private void CheckInitialised()
        {
            if (receiver == null)
            {
                throw new InvalidOperationException("Multicast interface is not initialised or failed to initialise");
            }
        }
    }
}
