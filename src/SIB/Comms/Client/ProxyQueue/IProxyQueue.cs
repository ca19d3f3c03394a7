using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue
{
  /// <summary>
  /// A client side queue that holds the messages sent to a session.
  /// </summary>
  internal interface IProxyQueue
  {
    short Id { get; }

    /// <summary>
    /// A queue uses msgBatch to drop buffers from a batch it no longer expects.
    /// </summary>
    void Put(IByteBuffer msgBuffer, short msgBatch, bool lastInBatch);

    DestinationSessionProxy DestinationSessionProxy { get; }

    IConversationHelper ConversationHelper { get; }
  }
}
