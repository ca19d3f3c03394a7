using System;
using System.IO;
using System.Collections;
using System.Net.Sockets;
using System.Collections.Specialized;
using com.ibm.rmm.receiver;

using IBM.XMS;
using IBM.XMS.Util;
using IBM.XMS.Comms.Internal.Conn;
using IBM.XMS.Comms.Trm;
using IBM.XMS.Comms.Multicast;

namespace IBM.XMS.Comms.Multicast.RmmImpl
{
    /// <summary>
    /// Implements the IMulticastReceiver interface (half a RMM message stream) by wrapping the
    /// RMM TopicR class.
    /// </summary>
    class RMMReceiver : IMulticastReceiver, com.ibm.rmm.receiver.MessageListener
    {

        /// <summary>
        /// Set once in the static constructor and shared by all receivers.
        /// </summary>
        static IByteBufferFactory bufferFactory_                   = null;

        // A reference to the underlying RMM endpoint
        private static RMReceiver rmmReceiver_                     = null;

        // Number of groups that the underlying rmmReceiver is using for multicast
        private static int rmmReceiverUseCount_                    = 0;

        // A list of multicast groups that this receiver has joined
        private static Hashtable groups_                            = new Hashtable();

        // A private class for keeping a count in the hashtable.
        private class GroupCounter
        {
            /// <summary>
            /// A counter is created only by the first join of a group, so it starts at 1.
            /// </summary>
            internal int count = 1;  // Number of receivers that have joined the group / the number of leaveGroup calls required to make it leave to the group
        }

        // The multicast group that this receiver is using.
        private string multicastGroup_;

        // Which topic from which we are receiving messages.
        private string streamId_;

        // Whether the messages are reliable.
        private bool isReliable_;

        // The id of this multicast object
        private StreamWrapper id_;

        // Whether the receiver has been closed
        private bool closed_                                        = false;

        // A reference to the TopicR object that is responsible for receiving IP messages.
        private TopicR topicR_;

        /// <summary>
        /// Guarded by lock(this) in register, deregister and message delivery.
        /// </summary>
        private IList listeners_                                    = new ArrayList();


        private NameValueCollection properties_;
        private RMMFactory rmmFactory_;


        // IID trace static.
        private static TraceComponent tc =
                    Tr.Register(typeof(RMMReceiver), "XmsMulticast", null);

        static RMMReceiver()
        {
            if (tc.DebugEnabled) Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Comms/Multicast/RmmImpl/RMMReceiver.cs, netClient, nn00 1.10");

            bufferFactory_ = ByteBufferFactory.Instance;
        }


        // Note that a RMMReceiver object can be associated with a specific multicast group.
        public RMMReceiver(NameValueCollection properties, string multicastGroup, string multicastInterface, string streamId, bool isReliable, int dataPort, StreamWrapper id, RMMFactory factory)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RMMReceiver");

            if (tc.DebugEnabled)
                Tr.Debug(tc, "RMMReceiver", multicastGroup, multicastInterface, streamId, isReliable, dataPort, id, factory);

            multicastGroup_ = multicastGroup;
            streamId_ = streamId;
            isReliable_ = isReliable;
            id_ = id;
            rmmFactory_ = factory;
            properties_ = properties;

            // JoinGroup runs first because it creates the shared rmmReceiver_ on first use, and
            // the next line depends on it.
            JoinGroup(properties, multicastGroup, multicastInterface, dataPort);

            topicR_ = rmmReceiver_.createTopicReceiver(streamId, isReliable);

            if (tc.DebugEnabled)
                Tr.Debug(tc, "Create message listener for " + topicR_ + " " + isReliable_);

            // The listener is registered last, after every field has been set.
            topicR_.setMessageListener(this);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RMMReceiver");
        } // RMMReceiver



        internal virtual StreamWrapper Id
        {
            get
            {
                return id_;
            }
        }


        // Joins the RMMReceiver to the multicast group and increments the count of receivers that are registered to the
        // group.
        private static void JoinGroup(NameValueCollection rmmProps, string multicastGroup, string multicastInterface, int dataPort)
        {
            // The type lock guards the static state shared by all instances: the group table, the
            // use count and the shared receiver.
            lock (typeof(RMMReceiver))
            {
                if (tc.EntryEnabled)
                    Tr.Entry(tc, "JoinGroup");

                if (tc.DebugEnabled)
                    Tr.Debug(tc, "JoinGroup ", multicastGroup, multicastInterface, dataPort);

                GroupCounter count = (GroupCounter)groups_[multicastGroup];

                if (count != null)
                {
                    // Then we have already joined the group
                    count.count++;
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Already joined. Use count: " + count.count);
                }
                else
                {
                    // First receiver to register - need to join it.
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "We are not joined to this group - joining now.");

                    // The shared receiver is created once, from the first caller's port and
                    // interface. Later joins reuse it whatever values they pass. Both settings are
                    // written into the caller's collection.
                    if (rmmReceiver_ == null)
                    {
                        // We haven't created the RMM receiver yet - do that.
                        rmmProps.Set("DataPort", Convert.ToString(dataPort));
                        rmmProps.Set("MulticastInterface", multicastInterface);
                        rmmReceiver_ = RMReceiver.getInstance(rmmProps, new RMMLogEventListener());
                    }

                    // The group is joined before it is recorded, so if the join throws, nothing is
                    // added to the table.
                    rmmReceiver_.joinMulticastGroup(multicastGroup);
                    groups_.Add(multicastGroup, new GroupCounter());
                    // This counts distinct groups, not receivers.
                    rmmReceiverUseCount_++;
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "RMMReceiver use count: " + rmmReceiverUseCount_);
                }
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "JoinGroup");
            }
        }

        /// <summary>
        /// One call per JoinGroup. The group is left when its count reaches zero. When no groups
        /// remain, the shared receiver is stopped and dropped, so the next join creates a new one
        /// from fresh properties.
        /// </summary>
        private static void LeaveGroup(string multicastGroup)
        {
            lock (typeof(RMMReceiver))
            {
                if (tc.EntryEnabled)
                    Tr.Entry(tc, "LeaveGroup");

                if (tc.DebugEnabled)
                    Tr.Debug(tc, "LeaveGroup ", multicastGroup);

                GroupCounter count = (GroupCounter)groups_[multicastGroup];
                if (count != null)
                {
                    // We are registered to this group.
                    count.count--;

                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Use count is now: " + count.count);

                    if (count.count <= 0)
                    {
                        rmmReceiver_.leaveMulticastGroup(multicastGroup);
                        groups_.Remove(multicastGroup);
                        rmmReceiverUseCount_--;

                        if (tc.DebugEnabled)
                            Tr.Debug(tc, "RMMReceiver use count: " + rmmReceiverUseCount_);

                        if (rmmReceiverUseCount_ == 0)
                        {
                            rmmReceiver_.stop();
                            rmmReceiver_ = null;
                        }
                    }
                }
                else
                {
                    // An unknown group does nothing.
                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "We are not joined to this group??");
                }
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "LeaveGroup");
            }
        }


        /**
         * Register a listener with this receiver. When messages are received they
         * are delivered to the listener.<br>
         * <br>
         * 
         * @param ml
         * Multicast receive listener.
         */
        public virtual void RegisterListener(IMulticastReceiveListener ml)
        {
            lock (this)
            {
                if (tc.EntryEnabled)
                    Tr.Entry(tc, "RegisterListener");

                if (tc.DebugEnabled)
                    Tr.Debug(tc, "RegisterListener", ml);

                listeners_.Add(ml);

                if (tc.EntryEnabled)
                    Tr.Exit(tc, "RegisterListener");
            }
        }// registerListener()

        /**
         * Deregister a listener with this receiver.<br>
         * <br>
         * 
         * If this is the last listener then the receiver is closed.<br>
         * <br>
         * 
         * @param ml
         * Multicast receive listener
         */
        public virtual void DeregisterListener(IMulticastReceiveListener ml)
        {
            lock (this)
            {
                if (tc.EntryEnabled)
                    Tr.Entry(tc, "DeregisterListener");

                if (tc.DebugEnabled)
                    Tr.Debug(tc, "DeregisterListener", ml);

                listeners_.Remove(ml);

                // Removing the last listener closes the receiver.
                if (listeners_.Count == 0)
                {
                    Close();
                }
                if (tc.EntryEnabled)
                    Tr.Exit(tc, "DeregisterListener");
            }
        }// deregisterListener()

        /**
         * Close this receiver.<br>
         * <br>
         * 
         * This closes the topic receiver and de-registers this receiver from the
         * multicast group. If this is the last receiver for the multicast group,
         * the shared RMM receiver is stopped.<br>
         * <br>
         */
        public virtual void Close()
        {
            // closed_ makes the topic close, group leave and factory notification happen once.
            // Repeated calls do nothing. The locks are taken in the order this, then the type lock
            // inside LeaveGroup.
            if (tc.EntryEnabled) Tr.Entry(tc, "Close");

            lock (this)
            {
                if (!closed_)
                {
                    closed_ = true;
                    topicR_.close();
                    topicR_ = null;

                    LeaveGroup(multicastGroup_);

                    rmmFactory_.ClosedNotification(this);
                }
            }
            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close");

        }// close()

        // Implements the MessageListener.onMessage interface.
        public virtual void onMessage(byte[] msg)
        {
            // Delivery holds lock(this), so register and deregister calls from other threads wait
            // until it finishes.
            lock (this)
            {
                // Deliver a message to all of the registered listeners.
                if (tc.EntryEnabled)
                    Tr.Entry(tc, "OnMessage");

                if (tc.DebugEnabled)
                    Tr.Bytes(tc, msg);

                IEnumerator listenerEnum = listeners_.GetEnumerator();
                while (listenerEnum.MoveNext())
                {
                    IMulticastReceiveListener listener = (IMulticastReceiveListener)listenerEnum.Current;

                    if (tc.DebugEnabled)
                        Tr.Debug(tc, "Delivering message to ", listener);

                    IByteBuffer msgBuffer = bufferFactory_.Make(msg);

                    listener.OnMessage(msgBuffer, this);
                } // for

                if (tc.EntryEnabled)
                    Tr.Exit(tc, "OnMessage");
            }
        }// onMessage()


        // Implements the MessageListener.onEvent interface.
        public virtual void onEvent(Event e)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "onEvent");

            if (tc.EventEnabled)
            {
                Tr.Event(tc, "EVENT type: " + e.getType() + ": " + e.getDescription());
                Tr.Event(tc, "Source: " + e.getSourceAddress() + ":" + e.getSourcePort());
                Tr.Event(tc, "Event fields: IntF: " + e.getIntField());
            }

            // Overflow, Close, Gap and Reset all end the consumer. StreamConnect is only traced,
            // and other event types are ignored.
            switch (e.getType())
            {
                // WriteBufferOverflow
                case Event.WriteBufferOverflow:
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Source address of transmiiter:",
                                e.getSourceAddress());
                        Tr.Debug(tc, "Source port of transmitter:",
                                e.getSourcePort() + "");
                    }
                    CloseConsumerWithEvent(e);
                }
                    break;

                    // Close
                case Event.Close:
                {
                    CloseConsumerWithEvent(e);
                }
                    break;

                    // Gap
                case Event.Gap:
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Number of packets lost:",
                                e.getIntField() + "");
                    }
                    CloseConsumerWithEvent(e);
                }
                    break;

                case Event.Reset:
                {
                    CloseConsumerWithEvent(e);
                }
                    break;

                    // STREAM_CONNECT
                case Event.StreamConnect:
                {
                    if (tc.DebugEnabled)
                    {
                        Tr.Debug(tc, "Source address of transmiiter:",
                                e.getSourceAddress());
                        Tr.Debug(tc, "Source port of transmitter:",
                                e.getSourcePort() + "");
                        Tr.Debug(tc, "Stream tag:",
                                e.getStreamTag());
                    }
                }
                    break;
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "onEvent");
        }


        private void CloseConsumerWithEvent(Event ev)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "CloseConsumerWithEvent", ev);
            // The event is wrapped as an IOException, so listeners receive one kind of failure
            // whatever the event.
            IOException exception = new IOException("Multicast connection was lost: " + ev);
            CloseConsumerWithException(exception);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "CloseConsumerWithEvent");

        } // CloseConsumerWithEvent

        private void CloseConsumerWithException(Exception exception)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "CloseConsumerWithException", exception);

            // Listeners are told before the list is cleared and before Close leaves the group.
            foreach (IMulticastReceiveListener receiveListener in listeners_)
            {
                receiveListener.Closed(this, exception);
            }
            listeners_.Clear();
            Close();

            if (tc.EntryEnabled)
                Tr.Exit(tc, "CloseConsumerWithException");

        } // CloseConsumerWithException

    } // RMMReceiver
}
