using IBM.XMS.Comms;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.SIB.Comms.Client
{
    /// <summary>
    /// This class represents the Meta data about a Conversation. Note that as soon as
    /// AssignConversationGroup has been called on an intialConversation, someone else may
    /// be using the conversation. The only thing we can gurantee to be immutable is that:
    ///
    /// LinkToAssign.AssignConversationState(conversation)
    ///
    /// Has been called on the Conversation.
    /// </summary>
    internal class ConnectionMetaDataImpl : IBM.XMS.Comms.IConnectionMetaData
    {
        /// <summary>
        /// Read-through wrapper. Each property below asks conversationMetaData_ at call time, so
        /// later changes to the conversation metadata show up here.
        /// </summary>
        private IConversationMetaData conversationMetaData_;
        private CATHandshakeProperties handshakeProperties_;

        public virtual TransportChain ChainName
        {
            get
            {
                return conversationMetaData_.ChainName;
            }
        }

        public virtual bool IsInbound
        {
            get
            {
                return conversationMetaData_.IsInbound;
            }
        }

        /// <summary>
        /// Neither argument is checked. A null conversationMetaData only fails when a property or
        /// method is called.
        /// </summary>
        public ConnectionMetaDataImpl(IConversationMetaData conversationMetaData, CATHandshakeProperties handshakeProperties)
        {
            this.conversationMetaData_ = conversationMetaData;
            this.handshakeProperties_ = handshakeProperties;
        }

        public virtual bool ContainsSSLChannel()
        {
            return conversationMetaData_.ContainsSSLChannel();
        }

        public virtual bool ContainsHTTPTunnelChannel()
        {
            return conversationMetaData_.ContainsHTTPTunnelChannel();
        }

        public virtual bool IsTrusted
        {
            get
            {
                return conversationMetaData_.IsTrusted;
            }
        }
        // This property is used by MFP to determine whether Non-Java Boostrap should be used with this connection
        public virtual bool RequiresNonJavaBootstrap
        {
            get
            {
                return true; //This is always set to true because non-java Bootstrap is always used.
            }
        }
    }
}
