/*
 * Interfaces for the WMQI RTT message kinds, all built on IWmqiMessage, which adds to IJsMessage
 * the values common to every kind. WmqiMessageFactory creates and decodes the classes behind these
 * interfaces. Properties that have only a setter can be given a value but cannot be read back
 * through the interface, and properties that have only a getter can only be read.
 */
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.Formats.MFP.WMQI
{
    /// <summary>
    /// A message of the RTT protocol spoken with a WMQI broker. WmqiMessageFactory describes the layout.
    /// </summary>
    public interface IWmqiMessage : IJsMessage
    {
        /// <summary>
        /// The new modifier hides the Priority of IJsMessage, so which Priority a caller uses
        /// depends on the static type through which it reaches the message.
        /// </summary>
        new int Priority { get; set; }

        string Discriminator { get; set; }

        bool Persistent { get; }

        long PubendId { get; }

        long Timestamp { get; }

        byte[] ApiMessageIdAsBytes { get; }
    }

    /// <summary>
    /// A normal message carries a JMS message after its fields; in the segment layout those fields
    /// are Tid, PubendId and ApiMessageIdAsBytes, in that order.
    /// </summary>
    public interface IWmqiNormalMessage : IWmqiMessage
    {
        int Tid { get; }
    }

    public interface IWmqiConnGrantMessage : IWmqiMessage
    {
        string Server { get; }

        string Connection { get; }

        int Client { get; }

        string ClientId { get; }

        string PublisherId { get; }
    }

    public interface IWmqiConnFailMessage : IWmqiMessage
    {
        int Code { get; }

        int Version { get; }
    }

    public interface IWmqiErrorMessage : IWmqiMessage
    {
        int Code { get; }

        int Id { get; }
    }

    /// <summary>
    /// Track can be set on this request, while the reply kinds expose their Track for reading only.
    /// </summary>
    public interface IWmqiStartDeliveryRequest : IWmqiMessage
    {
        int Track { get; set; }
    }

    public interface IWmqiStartDeliveryReply : IWmqiMessage
    {
        int Track { get; }
    }

    public interface IWmqiStopDeliveryReply : IWmqiMessage
    {
        int Track { get; }
    }

    public interface IWmqiDisconnectRequest : IWmqiMessage
    {
        int Track { get; set; }
    }

    public interface IWmqiDisconnectReply : IWmqiMessage
    {
        int Track { get; }
    }

    public interface IWmqiTopicQueryReply : IWmqiMessage
    {
        int Track { get; }
    }

    public interface IWmqiPublishReply : IWmqiMessage
    {
        int Track { get; }

        int Status { get; }
    }

    public interface IWmqiControlReleaseReply : IWmqiMessage
    {
        int Track { get; }

        int Status { get; }
    }

    public interface IWmqiUnsubscribeReply : IWmqiMessage
    {
        int Track { get; }

        int URStatus { get; }
    }

    public interface IWmqiSubscribeRequest : IWmqiMessage
    {
        int Track { get; set; }

        string Subject { get; set; }

        string Query { get; set; }

        int SubscriptionMode { get; set; }

        bool MulticastEnabled { get; set; }

        bool ReliableMulticast { get; set; }

        string DurableSubName { get; set; }
    }

    public interface IWmqiSubscribeReply : IWmqiMessage
    {
        int Track { get; }

        int Id { get; }

        bool MulticastEnabled { get; }

        /// <summary>
        /// These tables are IWmqiTable values, which the factory encodes as field kind 7: a row
        /// count, then for each row its cells.
        /// </summary>
        IWmqiTable TopicsTable { get; }

        IWmqiTable TminsTable { get; }

        IWmqiTable StartTimeTable { get; }

        string ReconnId { get; }
    }

    public interface IWmqiFeatureExchangeMessage : IWmqiMessage
    {
        bool Query { get; set; }

        IWmqiTable Features { get; }
    }

    /// <summary>
    /// Write-only: MessageDataTag, QopQuery and NonStop can be set but not read back through this
    /// interface.
    /// </summary>
    public interface IWmqiPingRequest : IWmqiMessage
    {
        byte[] MessageDataTag { set; }

        bool QopQuery { set; }

        bool NonStop { set; }
    }

    /// <summary>
    /// Declares no members beyond those of IWmqiMessage.
    /// </summary>
    public interface IWmqiPingReply : IWmqiMessage
    {
    }

    public interface IWmqiNotUnderstoodMessage : IWmqiMessage
    {
        int Version { set; }
    }

    public interface IWmqiQopUpdateMessage : IWmqiMessage
    {
        int QopCode { get; }
    }

    public interface IWmqiMulticastControlRequest : IWmqiMessage
    {
        byte[] Message { set; }
    }

    public interface IWmqiMulticastControlReply : IWmqiMessage
    {
        byte[] Message { get; }
    }

    public interface IWmqiMulticastTopicsUpdateMessage : IWmqiMessage
    {
        IWmqiTable TopicsTable { get; }
    }

    public interface IWmqiFreeWindowAdvertisementMessage : IWmqiMessage
    {
        long Start { set; }

        long NumAvail { set; }
    }

    public interface IWmqiControlSilenceMessage : IWmqiMessage
    {
        long PubEnd { get; }

        long EndTS { get; }
    }

    /// <summary>
    /// Declares the same two members as IWmqiControlSilenceMessage, but as a separate type, so
    /// neither interface converts to the other.
    /// </summary>
    public interface IWmqiGapMessage : IWmqiMessage
    {
        long PubEnd { get; }

        long EndTS { get; }
    }
}
