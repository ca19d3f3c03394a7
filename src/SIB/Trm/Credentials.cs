/*
 * Holds a user id and password fixed at construction, with a credential type that is always the
 * user id and password constant, since nothing else assigns it. ClientHandler copies all three
 * when a handshake handler is built.
 */
namespace IBM.XMS.SIB.Trm {
  /// <summary>
  /// Access for the required credentials to be sent to the SIB
  /// via the TRM protocol.
  /// </summary>
  sealed class Credentials {
    private string credentialType = TrmConstants.CREDENTIAL_USERID_PASSWORD;
    private string userid = "";
    private string password = "";

    private static readonly Util.TraceComponent tc = Util.Tr.Register(
      typeof(Credentials),
      TrmConstants.TRACE_GROUP,
      TrmConstants.MESSAGE_RESOURCE_BUNDLE);

    public Credentials(string u, string p) {
      if (tc.EntryEnabled) {Util.Tr.Entry(tc, "CredentialType");}
      userid = u;
      password = p;
      if (tc.DebugEnabled) {Util.Tr.Debug(tc, ToString());}
      if (tc.EntryEnabled) {Util.Tr.Exit(tc, "CredentialType");}
    }

    public string CredentialType {
      get {
        return credentialType;
      }
    }

    public string UserId {
      get {
        return userid;
      }
    }

    public string Password {
      get {
        return password;
      }
    }

    /// <summary>
    /// Any non-null password, even an empty one, prints as four asterisks and a null one as
    /// &lt;null&gt;, so the constructor's debug trace never shows the password text.
    /// </summary>
    public override string ToString() {
      string passwordRep = null;
      if (password == null) {
        passwordRep = "<null>";
      }
      else {
        passwordRep = "****";
      }
      return "credentialType=" + credentialType + ",userid=" + userid + ",password=" + passwordRep;
    }
  }
}
