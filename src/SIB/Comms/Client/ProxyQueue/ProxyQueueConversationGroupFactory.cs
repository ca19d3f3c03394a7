using IBM.XMS;
using IBM.XMS.SIB.Comms;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.Comms.Client.ProxyQueue;
using IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl;
using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue
{
  /// <summary>
  /// Factory for proxy queue conversation groups.
  /// </summary>
  internal abstract class ProxyQueueConversationGroupFactory
  {
    /// <summary>
    /// Created eagerly when the type is first used; every caller of Instance shares this one
    /// implementation object.
    /// </summary>
    private static ProxyQueueConversationGroupFactory instance_
                                                      = new ProxyQueueConversationGroupFactoryImpl();

    /// <summary>
    /// Read-only, so the shared factory cannot be swapped after type initialization.
    /// </summary>
    public static ProxyQueueConversationGroupFactory Instance
    {
      get { return instance_; }
    }

    /// <summary>
    /// Factory method to create an instance of a
    /// ProxyQueueConversation.
    /// </summary>
    /// <param name="conversation">
    /// The parent conversation.
    /// </param>
    /// <returns> A newly created proxy queue conversation group.
    /// </returns>
    public abstract IProxyQueueConversationGroup Create (IConversation conversation);
  }
}
