using System;
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Comms;
using IBM.XMS.SIB.JFAP.Packets;

namespace IBM.XMS.SIB.JFAP
{
	/// <summary>
  /// Subclass of JFAPConnection specific to the client.
	/// </summary>
	internal class JFAPClientConnection : JFAPConnection
	{
		/// <summary>
		/// Trace component.
		/// </summary>
		private static TraceComponent tc = Tr.Register(typeof(JFAPClientConnection),
																																										"XmsSibJFAP",
																																										"IBM.XMS.CWSIJMessages");

    /// <summary>
    /// Meta data information for all conversations established as a result of handshaking
    /// over this JFAPClientConnection.
    /// </summary>
    IConversationMetaData metaData_;


    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="connection">Underlying connection.</param>
    /// <param name="senderFactory">Sender allocator to be used by conversations.</param>
    /// <param name="metaData">The meta data common to all conversations established over this connection.</param>
    public JFAPClientConnection(IBM.XMS.Comms.IConnection connection,
                                ISenderFactory senderFactory,
                                IConversationMetaData metaData)
                                  : base(connection, senderFactory)
    {
      // Kept as given and returned unchanged by MetaData for every conversation on this
      // connection.
      metaData_ = metaData;
    } // JFAPClientConnection.JFAPClientConnection(...)


    /// <summary>
    /// Handler for unknown conversations.
    /// </summary>
    /// <param name="primaryHdr">The primary header of the segment.</param>
    /// <param name="convHdr">The conversation header of the segment.</param>
    /// <param name="payloadBuffer">Rest of the bytes in the segment.</param>
    /// <returns>True if the segment should be dropped. This call always returns false.</returns>
    protected override Boolean UnknownConversationHandler(
                                        PrimaryHeader primaryHdr,
                                        ConversationHeader convHdr,
                                        IByteBuffer payloadBuffer)
    {
      // assume any unknown conversation is the application.
      if (tc.DebugEnabled)
      {
        // Only traced; the segment itself is not consumed or answered here.
        Tr.Debug(tc, "JFAPClientConnection::UnknownConversationHandler() invoked!");
      }
      // This result becomes DispatchConversationDataPacket's return value; false makes
      // ProcessMultiSegmentData hand a reassembled message to UnhandledConversationPacket.
      return false;
    } // UnknownConversationHandler(...)


    /// <summary>
    /// Accessor for conversation meta data.
    /// </summary>
    public override IConversationMetaData MetaData
    {
      get
      {
        // Same instance for all conversations; it is never replaced after construction.
        return metaData_;
      }
    } // get_MetaData()
  }
}
