/*
 * Represents a queue or topic as string properties: a queue keeps its name, and a topic keeps its
 * topic space and discriminator. Address and Discriminator turn these into what SICore needs,
 * using a stored address when one was given. A destination built with a temporary connection
 * deletes itself from that connection on Dispose.
 */
using System;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A queue or a topic. A queue is addressed by its name; a topic by its topic space, with the topic as the
    /// discriminator. The names are kept as the destination's properties, by PropertyMapper's names.
    /// </summary>
    internal class DestinationImpl : XmsPropertyContextImpl, IDestination
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(DestinationImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private const string QUEUE_PREFIX = "queue://";
        private const string TOPIC_PREFIX = "topic://";
        private const string DEFAULT_TOPIC_SPACE = "Default.Topic.Space";

        private const string DEST_NAME = "DEST_NAME";
        private const string DEST_DISCRIM = "DEST_DISCRIM";
        private const string TOPIC_SPACE = "topicSpace";

        private DestinationType typeId_;
        private ISIDestinationAddress address_;
        /// <summary>
        /// Non-null only for temporary destinations; Dispose uses it to delete address_ and then
        /// clears it, so a second Dispose does nothing.
        /// </summary>
        private ISICoreConnection temporaryConnection_;

        private DestinationImpl(DestinationType typeId)
        {
            typeId_ = typeId;
        }

        /// <summary>
        /// For a topic, address holds the topic space and discriminator holds the topic; for a
        /// queue, the discriminator is not stored.
        /// </summary>
        internal DestinationImpl(DestinationType typeId, ISIDestinationAddress address, string discriminator, ISICoreConnection temporaryConnection)
        {
            typeId_ = typeId;
            address_ = address;
            temporaryConnection_ = temporaryConnection;
            if (typeId == DestinationType.Queue)
            {
                SetStringProperty(DEST_NAME, address.DestinationName);
            }
            else
            {
                SetStringProperty(TOPIC_SPACE, address.DestinationName);
                SetStringProperty(DEST_DISCRIM, discriminator);
            }
        }

        internal static DestinationImpl CreateQueue(string name)
        {
            DestinationImpl queue = new DestinationImpl(DestinationType.Queue);
            queue.SetStringProperty(DEST_NAME, name.StartsWith(QUEUE_PREFIX) ? name.Substring(QUEUE_PREFIX.Length) : name);
            return queue;
        }

        internal static DestinationImpl CreateTopic(string name)
        {
            DestinationImpl topic = new DestinationImpl(DestinationType.Topic);
            topic.SetStringProperty(TOPIC_SPACE, DEFAULT_TOPIC_SPACE);
            topic.SetStringProperty(DEST_DISCRIM, name.StartsWith(TOPIC_PREFIX) ? name.Substring(TOPIC_PREFIX.Length) : name);
            return topic;
        }

        public DestinationType TypeId
        {
            get { return typeId_; }
        }

        internal ISIDestinationAddress Address
        {
            get
            {
                // A given address is returned as is, so later changes to the name properties do
                // not affect it.
                if (address_ != null)
                {
                    return address_;
                }
                // Otherwise a new address is built from the stored name on every call.
                string name = GetStringProperty((typeId_ == DestinationType.Queue) ? DEST_NAME : TOPIC_SPACE);
                return SIDestinationAddressFactory.Instance.CreateSIDestinationAddress(name, false);
            }
        }

        internal string Discriminator
        {
            get { return (typeId_ == DestinationType.Queue) ? null : GetStringProperty(DEST_DISCRIM); }
        }

        internal CoreDestinationType CoreDestinationType
        {
            get { return (typeId_ == DestinationType.Queue) ? CoreDestinationType.Queue : CoreDestinationType.TopicSpace; }
        }

        public void Dispose()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Dispose");

            if (temporaryConnection_ != null)
            {
                try
                {
                    temporaryConnection_.DeleteTemporaryDestination(address_);
                }
                catch (Exception e)
                {
                    // temporaryConnection_ is cleared only after a successful delete, so after a
                    // failure a later Dispose tries again.
                    throw ExceptionMapper.Map(e, "Dispose", "XMS_IMPL_18", this);
                }
                temporaryConnection_ = null;
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "Dispose");
        }

        public override string ToString()
        {
            // Produces the prefixed form that CreateQueue and CreateTopic accept; a topic shows
            // only its discriminator, not its topic space.
            return ((typeId_ == DestinationType.Queue) ? QUEUE_PREFIX + GetStringProperty(DEST_NAME) : TOPIC_PREFIX + GetStringProperty(DEST_DISCRIM));
        }
    }
}
