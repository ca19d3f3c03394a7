/*
 * When a conversation's state is created, attaches new client conversation state and adds client
 * link-level state only if the link has none.
 */
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.Comms.Client
{
     class JFAPClientCommunicator
        : JFAPCommunicator
    {
        #region Constructors

        /// <summary>
        /// Constructor.
        /// </summary>
        public JFAPClientCommunicator()
            : base()
        {
        }
        #endregion
          
        protected override
            void CreateConversationState()
        {
            // DestinationSessionProxy.InflateData casts this attachment back to
            // ClientConversationState to borrow and release comms strings.
            Conversation.Attachment = new ClientConversationState();

            if ((ClientLinkLevelState)Conversation.LinkLevelAttachment == null)
                Conversation.LinkLevelAttachment = new ClientLinkLevelState();
        }
    }
}
