/*
 * Runs the bootstrap step of a client handshake: Connect copies the bus name, the credentials held
 * by the ClientHandler base and the attach properties' bootstrap parameters into a TRM client
 * bootstrap request. It encodes that request against the client connection and exchanges it
 * through TrmHandshakeExchange. The decoded reply is kept in the inherited fcm_ field, which the
 * base class exposes as Reply. Every outcome comes back as a bool: a reply of another message type
 * or any exception gives false, and nothing is thrown to the caller.
 */
using System;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Formats.MFP.SIB.TRM;

namespace IBM.XMS.SIB.Trm
{
  class ClientBootstrapHandler : ClientHandler {
    private static readonly Util.TraceComponent tc = Util.Tr.Register(
      typeof(ClientBootstrapHandler),
      TrmConstants.TRACE_GROUP,
      TrmConstants.MESSAGE_RESOURCE_BUNDLE);

    ////////////////////////////////////////////////////////////////////////////
    // Start of constructors and properties for ClientBootstrapHandler
    ////////////////////////////////////////////////////////////////////////////

    private string bootstrapTransportChain_;

    /// <summary>
    /// The base constructor copies the attach properties, user id, password and credential type;
    /// the chain string is only held here until Connect puts it unchanged into the request.
    /// </summary>
    public ClientBootstrapHandler(ClientAttachProperties cap, Credentials credentials, string bootstrapTransportChain) : base(cap, credentials) {
      bootstrapTransportChain_ = bootstrapTransportChain;
    }

    ////////////////////////////////////////////////////////////////////////////
    // End of constructors and properties for ClientBootstrapHandler
    ////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// This is a client bootstrap handler.
    /// </summary>
    public override bool Connect(IClientConnection clientConnection) {
      // Flag to indicate whether the handshake was successful.
      bool handshake = true;
      if (tc.EntryEnabled) {Util.Tr.Entry(tc, "Connect(IClientConnection)");}
      try {
        TrmMessageFactory factory = TrmMessageFactory.Instance;
        // Create the Bootstrap request
        ITrmClientBootstrapRequest cbreq = factory.CreateNewTrmClientBootstrapRequest();
        // A null cap_ or BootstrapParameters throws on these lines, and the catch below turns that
        // into a false result like any other failure.
        cbreq.BusName = this.cap_.BusName;
        cbreq.UserId = this.userId_;
        cbreq.Password = this.password_;
        cbreq.CredentialType = this.credentialType_;
        cbreq.TargetGroupName = this.cap_.BootstrapParameters.TargetGroupName;
        cbreq.TargetGroupType = this.cap_.BootstrapParameters.TargetGroupType;
        cbreq.TargetSignificance = this.cap_.BootstrapParameters.TargetSignificance;
        cbreq.ConnectionProximity = this.cap_.BootstrapParameters.ConnectionProximity;
        cbreq.ConnectionMode = this.cap_.BootstrapParameters.ConnectionMode;
        cbreq.TargetTransportChain = this.cap_.BootstrapParameters.TargetTransportChain;
        cbreq.BootstrapTransportChain = this.bootstrapTransportChain_;

        // Encode the bootstrap request message
        byte[] requestBytes = cbreq.Encode(clientConnection);
        if (tc.DebugEnabled) {Util.Tr.Debug(tc, "Connect(): Sending bootstrap request.");}
        // Exchange the handshake messages
        byte[] replyBytes = clientConnection.TrmHandshakeExchange(requestBytes);
        if (tc.DebugEnabled) {Util.Tr.Debug(tc, "Connect(): Received bootstrap reply.");}
        // fcm_ is assigned before the type check, so after a mismatch Reply still returns the
        // unexpected message rather than an earlier one.
        fcm_ = factory.CreateInboundTrmFirstContactMessage(replyBytes, 0, replyBytes.Length);

        TrmFirstContactMessageType type = fcm_.MessageType;
        // Check for failure
        if (type != TrmFirstContactMessageType.ClientBootstrapReply) {
          Util.Tr.Error(tc, "PROTOCOL_ERROR_CWSIT0038", new object[] { this.cap_.BusName, fcm_.MessageType, TrmFirstContactMessageType.ClientBootstrapReply });
          handshake = false;
        }
      } catch (Exception exception) {
        // XMS_TRM_1 is the same string as TrmProbeIds.ClientAttachHandler_Connect_1. The exception
        // is swallowed, so the exit trace below still runs and the caller only sees false.
        Util.FFDCFilter.ProcessException(exception, "IBM.XMS.SIB.Trm.ClientAttachHandler.Connect", "XMS_TRM_1", this);
        handshake = false;
      }
      if (tc.EntryEnabled) {Util.Tr.Exit(tc, "Connect(IClientConnection)");}
      return handshake;
    }
  }
}
