using IBM.XMS.Formats.MFP.WMQI;

namespace IBM.XMS.WMQI.Multicast
{
    /// <summary>
    /// The multicast topics of a WMQI connection's subscriptions. No topic is received by multicast yet.
    /// </summary>
    internal class ConnectionMulticastSupport
    {
        internal ConnectionMulticastSupport(ClientConnectionImpl connection, IWmqiTable features)
        {
        }

        internal void RegisterTopics(SubscriptionInfo subInfo)
        {
        }

        internal void DeregisterAllTopics(SubscriptionInfo subInfo)
        {
        }

        internal void UpdateTopics(RTTMulticastTopic[] topics)
        {
        }

        internal void Close()
        {
        }
    }
}
