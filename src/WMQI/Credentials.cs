/*
 * Holds a user id and password for the authentication handshake, with the credential type fixed at
 * user id and password. The constructor stores both values and traces them through ToString, which
 * masks the password.
 */
using System;
using IBM.XMS.Util;

namespace IBM.XMS.WMQI
{
  /// <summary>
  /// A basic authentication token for the handshake - passed to authentication
  /// adapter
  /// </summary>
  internal sealed class Credentials
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(Credentials), "XmsWmqi", "IBM.XMS.CWSWIMessages");

    /// <summary>
    /// No member assigns this, so CredentialType always reports UserIdPasswd.
    /// </summary>
    private CredentialType credentialType = CredentialType.UserIdPasswd;
    private String userid = "";
    private String password = "";


    /// <summary>
    /// Arguments are stored as given, so null replaces the empty defaults.
    /// </summary>
    public Credentials(String u, String p)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "CredentialType");

      userid = u;

      password = p;

      if (tc.DebugEnabled) Tr.Debug(tc, ToString());

      if (tc.EntryEnabled) Tr.Exit(tc, "CredentialType");

    }



    public CredentialType CredentialType
    {
      get { return credentialType; }
    }

    public String UserId
    {
      get { return userid; }
    }

    public String Password
    {
      get { return password; }
    }

    public override String ToString()
    {
      String tmpPassword = null;

      // Only whether a password exists is shown, so debug tracing never prints it.
      if (password == null)
        tmpPassword = "<null>";
      else
        tmpPassword = "****";

      return ("credentialType=" + credentialType.ToString() + ",userid=" + userid + ",password=" + tmpPassword);
    }
  }
}
