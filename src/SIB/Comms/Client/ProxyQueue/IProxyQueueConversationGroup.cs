/*
 * Manages the proxy queues of one conversation. It creates browser, asynchronous-consumer and
 * read-ahead queues, and swaps a consumer queue for one bound to a multicast receiver. It also
 * looks a queue up by its short id, buries a queue, and closes the group.
 */
using IBM.XMS.Comms.Multicast;
using IBM.XMS.Core;
using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue
{
  /// <summary>
  /// The proxy queues of one conversation.
  /// </summary>
  internal interface IProxyQueueConversationGroup
  {
    IBrowserProxyQueue CreateBrowserProxyQueue();

    IAsynchConsumerProxyQueue CreateAsynchConsumerProxyQueue(IOrderingContext oc);

    IAsynchConsumerProxyQueue CreateAsynchConsumerProxyQueue(short id, short seqNumber, IOrderingContext oc);

    IAsynchConsumerProxyQueue CreateReadAheadProxyQueue(Reliability unrecoverableReliability);

    IAsynchConsumerProxyQueue ConvertMulticastProxyQueue(IAsynchConsumerProxyQueue queue, IMulticastReceiver multicastReceiver);

    void Bury(IProxyQueue queue);

    void CloseNotification();

    IProxyQueue Find(short proxyQueueId);

    IConversation Conversation { get; }

    void Close();
  }
}
