using System;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Formats.MFP.SIB.TRM;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.Trm
{
  /// <summary>
  /// Base for client handshakes. It copies the attach properties and credential fields at
  /// construction so that subclasses can build their requests from them.
  /// </summary>
  abstract class ClientHandler : IClientComponentHandshake {
    private static readonly Util.TraceComponent tc = Util.Tr.Register(
    typeof(ClientHandler),
    TrmConstants.TRACE_GROUP,
    TrmConstants.MESSAGE_RESOURCE_BUNDLE);

    private SIAuthenticationException authException_;

    // Variables that are shared between subclasses.
    protected ClientAttachProperties cap_;
    protected ITrmFirstContactMessage fcm_;
    protected string userId_;
    protected string password_;
    protected string credentialType_;



    // Start of implementation of IClientComponentHandshake interface.

    /// <summary>
    /// Carries out a client handshake. 
    /// This is overriden by the Bootstrap and Attach handler subclasses.
    /// </summary>
    /// <param name="clientConnection">The ClientConnection object which
    /// can be used as a helper object by a handshake implementation.</param>
    /// <returns>true if the handshake completed successfully, else false.</returns>    
    public abstract bool Connect(IClientConnection clientConnection);

    /// <summary>
    /// credentials must not be null, because its properties are read here.
    /// </summary>
    public ClientHandler(ClientAttachProperties cap, Credentials credentials) {      
      cap_ = cap;
      userId_ = credentials.UserId;
      password_ = credentials.Password;
      credentialType_ = credentials.CredentialType;
    }

    /// <summary>
    /// Only traces the connection and exception. It leaves fcm_ and the authentication exception
    /// unchanged.
    /// </summary>
    public void Fail(IClientConnection cc, Exception ex) {
      if (tc.EntryEnabled) {Util.Tr.Entry(tc, "Fail");}
      if (tc.DebugEnabled) {Util.Tr.Debug(tc, "Fail(): ClientConnection = " + cc.ToString() + " Exception = " + ex.ToString());}
      if (tc.EntryEnabled) {Util.Tr.Exit(tc, "Fail");}
    }


    /// <summary>
    /// A shortcut to request the first contact reply message
    /// from successful either a bootstrap or an attach handshake.
    /// </summary>
    internal ITrmFirstContactMessage Reply {
      get {
        // Null until a subclass's Connect has parsed a reply.
        return fcm_;
      }
    }

    /// <summary>
    /// Stored and returned as given; nothing in this class sets it.
    /// </summary>
    internal SIAuthenticationException AuthenticationException {
      get {
        return authException_;
      }
      set {
        authException_ = value;
      }
    }



    // End of implementation of IClientComponentHandshake interface.

  }
}
