using System.Collections;

using IBM.XMS.Core;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// A JMS message: the JMS header fields, typed user properties (string, bool, byte, short, int,
    /// long, float, double, byte[]) and a text or bytes body. A destination that is a topic is the
    /// topic space address plus the topic as its discriminator. Timestamp is in milliseconds since
    /// 1970 (UTC) and TimeToLive in milliseconds, 0 for unlimited.
    /// </summary>
    public interface IJsJmsMessage : IJsMessage
    {
        new int Priority { get; set; }

        new Reliability Reliability { get; set; }

        PersistenceType JmsDeliveryMode { get; set; }

        long Timestamp { get; set; }

        long TimeToLive { get; set; }

        string MessageId { get; set; }

        string CorrelationId { get; set; }

        string JmsType { get; set; }

        IJsDestinationAddress Destination { get; set; }

        string Discriminator { get; set; }

        IJsDestinationAddress ReplyTo { get; set; }

        string ReplyDiscriminator { get; set; }

        object GetUserProperty(string name);

        void SetUserProperty(string name, object value);

        ICollection UserPropertyNames { get; }

        void ClearUserProperties();

        JsBodyType BodyType { get; set; }

        string Text { get; set; }

        byte[] Bytes { get; set; }
    }
}
