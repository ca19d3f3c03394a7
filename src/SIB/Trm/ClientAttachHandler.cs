using System;

using IBM.XMS.Formats.MFP.SIB.TRM;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Trm
{
  //------------------------------------------------------------------------------
  // Class: ClientAttachHandler
  //------------------------------------------------------------------------------
  /// <summary>
  /// This class handles the CLIENT_ATTACH algorithm.
  /// </summary>
  //------------------------------------------------------------------------------
  internal class ClientAttachHandler : ClientHandler
  {
    // The target message engine and subnet.
    private string ME_;
    private string subnet_;

    //------------------------------------------------------------------------------
    // Constructor: ClientAttachHandler
    //------------------------------------------------------------------------------
    /// <summary>
    ///  Constructor.
    /// </summary>
    ///
    /// <param name="cap">The ClientAttach properties.</param>
    /// <param name="credentials">The credentials to use for authentication with the server.</param>
    /// <param name="ME">The target message engine.</param>
    /// <param name="subnet">The target subnet.</param>
    //------------------------------------------------------------------------------
    public ClientAttachHandler(
      ClientAttachProperties cap,
      Credentials credentials,
      string ME,
      string subnet)
      : base(cap, credentials)
    {
      ME_ = ME;
      subnet_ = subnet;
    }

    //------------------------------------------------------------------------------
    // Method: Connect
    //------------------------------------------------------------------------------
    /// <summary>
    /// Performs the connection (handshake) using the ClientAttach algorithm.
    /// </summary>
    ///
    /// <param name="clientConnection">Object representing the client connection.</param>
    ///
    /// <returns>True if success, otherwise false.</returns>
    //------------------------------------------------------------------------------
    public override bool Connect(IClientConnection clientConnection)
    {
      // Only the reply-type check and the catch clear this flag, so it stays true when the reply
      // has the expected type.
      bool success = true;

      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Connect(IClientConnection)");
      }

      try
      {
        // Construct a ClientAttach message and populate it from cap_.
        TrmMessageFactory trmf = TrmMessageFactory.Instance;
        ITrmClientAttachRequest cReq = trmf.CreateNewTrmClientAttachRequest();

        cReq.BusName = cap_.BusName;
        cReq.UserId = userId_;
        cReq.Password = password_;
        cReq.CredentialType = credentialType_;
        cReq.MeName = ME_;
        cReq.SubnetName = subnet_;

        // Convert the packet to a byte array for sending on the wire.
        byte[] cReqBytes = cReq.Encode(clientConnection);

        // Send the ClientAttach on the handshake channel, and collect the reply.
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Connect(): Sending attach request.");
        }
        // The request bytes are sent, and the reply read, on the handshake exchange of this
        // connection. The whole reply, from offset 0 to its length, is parsed as one first contact
        // message.
        byte[] cRepBytes = clientConnection.TrmHandshakeExchange(cReqBytes);
        if (tc.DebugEnabled)
        {
          Tr.Debug(tc, "Connect(): Received attach reply.");
        }

        // Turn the reply into a TrmFirstContact message for this channel.
        fcm_ = trmf.CreateInboundTrmFirstContactMessage(cRepBytes, 0, cRepBytes.Length);

        // Check that the first contact reply is the expected type.
        if (fcm_.MessageType != TrmFirstContactMessageType.ClientAttachReply)
        {
          // The first contact reply was not of the expected type.
          Tr.Error(tc, "PROTOCOL_ERROR_CWSIT0036", new object[] {
                                              ME_,
                                              cap_.BusName,
                                              fcm_.MessageType,
                                              TrmFirstContactMessageType.ClientAttachReply});
          // A wrong reply type is reported through the return value, not an exception. The
          // mismatched reply stays in fcm_.
          success = false;
        }
      }
      catch (System.Exception exception)
      {
        FFDCFilter.ProcessException(
                      exception, "IBM.XMS.SIB.Trm.ClientAttachHandler.Connect", "XMS_TRM_1", this);
        // The "as" cast leaves this null unless the inner exception is an
        // SIAuthenticationException. Any other failure also overwrites an earlier value with null.
        AuthenticationException = exception.InnerException as IBM.XMS.Core.SIAuthenticationException;
        // The exception is not rethrown, so callers see every failure as a false return.
        success = false;
      }

      // The exit trace sits after the catch so it is written on both the success and failure
      // paths.
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Connect(IClientConnection)");
      }
      return success;
    }

    // A trace component, for tracing.
    private static readonly TraceComponent tc = Tr.Register(typeof(ClientAttachHandler),
      "XmsSibTRM",
      "IBM.XMS.CWSITMessages");
  }
}
