/*
 * Transport facts for a conversation: its chain name, whether it is inbound, SSL or HTTP tunnel
 * channels, trust, and bootstrap needs.
 */
using IBM.XMS.Comms;

namespace IBM.XMS.SIB.JFAP
{
    internal interface IConversationMetaData
    {
	    TransportChain ChainName {get;}
	    bool IsInbound {get;}
	    bool ContainsSSLChannel();
        bool ContainsHTTPTunnelChannel();
	    bool IsTrusted {get;}
	    bool RequiresNonJavaBootstrap {get;}
    }
}
