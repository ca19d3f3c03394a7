/*
 * Lets the server side of a JFAP connection accept packets for conversation ids it has no record
 * of. Such a packet first gets a conversation created under that id, and is then dispatched
 * through the base class as if the conversation had already existed. The metadata given at
 * construction is stored once and handed back unchanged by MetaData.
 */
namespace IBM.XMS.SIB.JFAP
{
   using System;
   using IBM.XMS.Core;
   using IBM.XMS.Util;
   using IBM.XMS.Comms;
   using IBM.XMS.SIB.JFAP.Packets;

   // =================================================================================
   // -------------------------------- JFAPServerConnection ---------------------------
   // =================================================================================
   internal class JFAPServerConnection : JFAPConnection
   {
      private static TraceComponent tc = Tr.Register(typeof(JFAPServerConnection), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");
      private IConversationMetaData metaData_;

      public JFAPServerConnection(IConnection connection, ISenderFactory senderFactory, IConversationMetaData metaData) : base(connection, senderFactory)
      {
         metaData_ = metaData;
      }

      protected override bool UnknownConversationHandler(PrimaryHeader primaryHdr, ConversationHeader convHdr, IByteBuffer payloadBuffer)
      {
         try
         {
            // The conversation must exist before dispatch. If creating it throws, the error is
            // traced only when debug is on, and false is returned without dispatching the packet.
            NewConversation(convHdr.Id);
         }
         catch (Exception ex)
         {
            if ( tc.DebugEnabled )
            {
               Tr.Debug(tc, "JFAPServerConnection::UnknownConversationHandler() : " + ex.ToString());
            }
            return false;
         }
         return DispatchConversationDataPacket(primaryHdr, convHdr, payloadBuffer);
      }

      public override IConversationMetaData MetaData
      {
         get
         {
            return metaData_;
         }
      }
   }
}
