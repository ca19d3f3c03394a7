/*
 * Connects a WMQI client connection to a multicast stream receiver. The constructor reads the
 * MULTICAST rows of the feature table, copies the recognised parameters into receiver properties,
 * and creates a receiver only when multicast is enabled. Each subscription is recorded, and its
 * multicast topics are registered with the receiver for the address of the connection's end point.
 * An inbound message on a topic is parsed and handed to the connection together with every
 * recorded subscription that has that topic. UpdateTopics swaps a changed topic in for each
 * subscription that has it, and Close deregisters everything and closes the receiver. Adding,
 * removing and searching subscriptions take the list's lock, while receiver calls are made outside
 * it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Net;
using IBM.XMS.Comms.Multicast;
using IBM.XMS.Formats.MFP.WMQI;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI.Multicast
{
    /// <summary>
    /// The multicast topics of a WMQI connection's subscriptions: receives their streams from the broker's
    /// address and hands each message to the connection for the subscriptions of its topic.
    /// </summary>
    internal class ConnectionMulticastSupport : IMulticastStreamReceiveListener
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(ConnectionMulticastSupport),
            "XmsWmqi", "IBM.XMS.CWSWIMessages");

        // The MULTICAST feature parameters and the receiver properties they set.
        private static readonly string[,] receiverProperties = {
            { SessionConfig.MULTICAST_DATA_PORT, MulticastConstants.DataPort },
            { SessionConfig.MULTICAST_MULTICAST_INTERFACE, MulticastConstants.MulticastInterface },
            { SessionConfig.MULTICAST_PROTOCOL_TYPE, MulticastConstants.ProtocolType },
            { SessionConfig.MULTICAST_SOCKET_BUFFER_SIZE_KBYTE, MulticastConstants.SocketBufferSizeKbytes },
            { SessionConfig.MULTICAST_PACKET_BUFFERS, MulticastConstants.PacketBuffers },
            { SessionConfig.MULTICAST_MAX_MEMORY_ALLOWED_K_BYTES, MulticastConstants.MaxMemoryAllowedKBytes },
            { SessionConfig.MULTICAST_BACKOFF_TIME_MILLIS, MulticastConstants.BackoffTimeMillis } };

        private ClientConnectionImpl connection;
        private IPAddress brokerAddress;
        private IMulticastStreamReceiver receiver;
        private ArrayList subscriptions = new ArrayList();

        internal ConnectionMulticastSupport(ClientConnectionImpl connection, IWmqiTable features)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "ConnectionMulticastSupport");

            this.connection = connection;
            // The end point is cast to IPEndPoint; its address is the source given for every topic
            // registration and deregistration.
            brokerAddress = ((IPEndPoint)connection.ConnectionProperties.EndPoint).Address;
            NameValueCollection props = new NameValueCollection();
            bool enabled = false;
            // Each row is read as (feature, parameter, value). Rows for other features are
            // skipped, and a null table leaves multicast disabled.
            for (int i = 0; features != null && i < features.Count; i++)
            {
                if (!SessionConfig.MULTICAST.Equals(features[i, 0]))
                    continue;
                string param = (string)features[i, 1];
                string value = (string)features[i, 2];
                if (SessionConfig.MULTICAST_ENABLED.Equals(param))
                    enabled = "true".Equals(value, StringComparison.OrdinalIgnoreCase);
                for (int j = 0; j < receiverProperties.GetLength(0); j++)
                {
                    // Unmatched parameters are ignored, and a repeated parameter keeps its last
                    // value.
                    if (receiverProperties[j, 0].Equals(param))
                        props[receiverProperties[j, 1]] = value;
                }
            }
            // When multicast is disabled, receiver stays null, so RegisterTopics does nothing and
            // Close skips its work.
            if (enabled)
                receiver = MulticastFactory.Instance.GetStreamReceiver(props);

            if (tc.EntryEnabled)
                Tr.Exit(tc, "ConnectionMulticastSupport");
        }

        internal void RegisterTopics(SubscriptionInfo subInfo)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "RegisterTopics");

            if (receiver != null)
            {
                // The subscription is recorded before its topics are registered, so a message
                // arriving on a just-registered topic already finds it through SubscriptionsOf.
                lock (subscriptions)
                {
                    subscriptions.Add(subInfo);
                }
                foreach (RTTMulticastTopic topic in subInfo.MulticastTopics.Values)
                {
                    receiver.RegisterTopic(topic, brokerAddress, this, false, topic.HasQop);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "RegisterTopics");
        }

        internal void DeregisterAllTopics(SubscriptionInfo subInfo)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "DeregisterAllTopics");

            bool registered;
            lock (subscriptions)
            {
                // Contains and Remove run under one lock, so two concurrent calls for the same
                // subscription deregister its topics only once.
                registered = subscriptions.Contains(subInfo);
                subscriptions.Remove(subInfo);
            }
            // A subscription that was never recorded returns without touching receiver; this
            // covers all of them when multicast is disabled and receiver is null.
            if (registered)
            {
                foreach (RTTMulticastTopic topic in subInfo.MulticastTopics.Values)
                {
                    receiver.DeregisterTopic(this, brokerAddress, topic, false);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "DeregisterAllTopics");
        }

        internal void UpdateTopics(RTTMulticastTopic[] topics)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "UpdateTopics");

            foreach (RTTMulticastTopic topic in topics)
            {
                // Each subscription holding this topic name is moved to the new topic object: the
                // old one is deregistered, the subscription's map is updated, then the new one is
                // registered.
                foreach (SubscriptionInfo subInfo in SubscriptionsOf(topic.Topic))
                {
                    // The old topic is looked up by name in the subscription's map before
                    // ChangeMulticastTopic replaces it.
                    receiver.DeregisterTopic(this, brokerAddress, (MulticastTopic)subInfo.MulticastTopics[topic.Topic], false);
                    subInfo.ChangeMulticastTopic(topic);
                    receiver.RegisterTopic(topic, brokerAddress, this, false, topic.HasQop);
                }
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "UpdateTopics");
        }

        internal void Close()
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "Close");

            if (receiver != null)
            {
                // Iterates over a copy because DeregisterAllTopics removes each subscription from
                // the list.
                foreach (SubscriptionInfo subInfo in (ArrayList)subscriptions.Clone())
                {
                    DeregisterAllTopics(subInfo);
                }
                receiver.Close();
                // Clearing receiver makes a second Close do nothing, and RegisterTopics after
                // Close registers nothing.
                receiver = null;
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "Close");
        }

        public void OnMessage(string topic, IByteBuffer message)
        {
            if (tc.EntryEnabled)
                Tr.Entry(tc, "OnMessage", topic);

            try
            {
                // The whole buffer is parsed as one inbound WMQI message.
                byte[] data = message.ByteArray;
                IWmqiMessage msg = (IWmqiMessage)WmqiMessageFactory.Instance.CreateInboundWmqiMessage(data, 0, data.Length);
                // Subscriptions are matched by topic name at delivery time; if none match, an
                // empty list is still passed.
                connection.NewMulticastMessage(SubscriptionsOf(topic), msg);
            }
            catch (Exception e)
            {
                // Parse or delivery failures are recorded for first failure data capture and not
                // rethrown to the caller of OnMessage.
                FFDCFilter.ProcessException(e, "IBM.XMS.WMQI.Multicast.ConnectionMulticastSupport.OnMessage", "XMS_WMQI_4", this);
            }

            if (tc.EntryEnabled)
                Tr.Exit(tc, "OnMessage");
        }

        /// <summary>
        /// Notice that the receiver has closed is ignored.
        /// </summary>
        public void Closed(IMulticastReceiver multicastReceiver)
        {
        }

        // The subscriptions that receive the topic.
        private ArrayList SubscriptionsOf(string topic)
        {
            // A new list is returned so callers can use it after the lock is released while other
            // threads change the subscriptions.
            ArrayList result = new ArrayList();
            lock (subscriptions)
            {
                foreach (SubscriptionInfo subInfo in subscriptions)
                {
                    if (subInfo.MulticastTopics.ContainsKey(topic))
                        result.Add(subInfo);
                }
            }
            return result;
        }
    }
}
