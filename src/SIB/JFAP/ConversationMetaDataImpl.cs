using System;
using IBM.XMS.Util;
using IBM.XMS.Comms;

namespace IBM.XMS.SIB.JFAP
{
	/// <summary>
	/// Meta data describing a conversation.
	/// </summary>
	internal class ConversationMetaDataImpl : IConversationMetaData
	{
		/// <summary>
		/// Trace component
		/// </summary>
		private static readonly TraceComponent tc;

    /// <summary>
    /// Transport chain through which conversation was established.
    /// </summary>
    private TransportChain chainName_;

    /// <summary>
    /// If the comms layer contains an SSL channel.
    /// </summary>
    private Boolean containsSSLChannel_;

    /// <summary>
    /// If the comms layer contains an HTTP tunnel channel.
    /// </summary>
    private Boolean containsHTTPTunnelChannel_;

    /// <summary>
    /// If the connection is inbound.
    /// </summary>
    private Boolean isInbound_;

    /// <summary>
    /// Is the transport chain trusted?
    /// </summary>
    private Boolean isTrusted_;


    /// <summary>
    /// Setup TRACE.
    /// </summary>
    static ConversationMetaDataImpl()
    {
      // Registered in the static constructor so tc is set before any instance or trace call uses
      // it, since every member reads tc without a null check.
      tc = Tr.Register(typeof(ConversationMetaDataImpl), "XmsSibJFAP", "IBM.XMS.CWSIJMessages");

      if (tc.DebugEnabled)
      {
        // Identifying stamp, written once per type load and only when debug tracing is enabled.
        Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Jfap/Impl/ConversationMetaDataImpl.cs, netClient, nn00 1.10");
      }
    } // ConversationMetaDataImpl.ConversationMetaDataImpl()


    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="chainName">The transport chain name.</param>
    /// <param name="isInbound">If this connection is inbound.</param>
    /// <param name="containsSSL">If the comms layer contains SSL channel.</param>
    /// <param name="containsHttpTunnel">If the comms layer contains an HTTP tunnel channel.</param>
    protected internal ConversationMetaDataImpl(TransportChain chainName,
                                                Boolean isInbound,
                                                Boolean containsSSL,
                                                Boolean containsHttpTunnel)
    {
      // Entry and Exit are each guarded by EntryEnabled, so they are either both written or both
      // skipped.
      if (tc.EntryEnabled) Tr.Entry(tc, "ConversationMetaDataImpl");
      chainName_ = chainName;
      isInbound_ = isInbound;
      containsSSLChannel_ = containsSSL;
      containsHTTPTunnelChannel_ = containsHttpTunnel;
      // The field is private and no member sets it later, so IsTrusted stays false unless a
      // subclass overrides the property.
      isTrusted_ = false;

      if (tc.DebugEnabled)
      {
        // With debug tracing on, chainName must be non-null because ToString is called on it; the
        // flags print as True or False.
        Tr.Debug(tc, "chainName_=" + chainName_.ToString() +
                     "\nisInbound=" + isInbound_.ToString() +
                     "\ncontainsSSLChannel=" + containsSSLChannel_.ToString() +
                     "\ncontainsHTTPTunnelChannel=" + containsHTTPTunnelChannel_.ToString());
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "ConversationMetaDataImpl");
    } // ConversationMetaDataImpl.ConversationMetaDataImpl()


    /// <summary>
    /// Gets the transport chain name via which the conversation was established.
    /// </summary>
    public virtual TransportChain ChainName
    {
      get
      {
        return chainName_;
      }
    } // ConversationMetaDataImpl.ChainName


    /// <summary>
    /// Whether the connection is inbound.
    /// </summary>
    public virtual Boolean IsInbound
    {
      get
      {
        return isInbound_;
      }
    } // ConversationMetaDataImpl.IsInbound


    /// <summary>
    /// If SSL channel is part of the comms layer.
    /// </summary>
    /// <returns>True if and only if so.</returns>
    public virtual Boolean ContainsSSLChannel()
    {
      return containsSSLChannel_;
    } // ConversationMetaDataImpl.ContainsSSLChannel()


    /// <summary>
    /// If HTTP Tunnel channel is part of the comms layer.
    /// </summary>
    /// <returns>True if and only if so.</returns>
    public virtual Boolean ContainsHTTPTunnelChannel()
    {
      return containsHTTPTunnelChannel_;
    } // ConversationMetaDataImpl.ContainsHTTPTunnelChannel()

    /// <summary>
    /// If the transport chain is trusted.
    /// </summary>
    public virtual Boolean IsTrusted
    {
      get
      {
        return isTrusted_;
      }
    } // get_IsTrusted()


    /// <summary>
    /// If this conversation requires non-Java Bootstrap reply code for compatibility. For example
    /// the Basic protocol stack (available in Version 6) will return true.
    /// </summary>
    /// <returns>True if this conversation requires non-Java Bootstrap reply code for compatibility.</returns>
    public virtual Boolean RequiresNonJavaBootstrap
    {
      get
      {
        // Constant for this class whatever chain or flags it was built with; only an override can
        // change it.
        return true;
      }
    } // get_RequiresNonJavaBootstrap


	} // ConversationMetaDataImpl
} // IBM.XMS.SIB.JFAP
