/*
 * Credential kinds: Unknown is 0 and UserIdPasswd is 1.
 */
namespace IBM.XMS.WMQI
{
    internal enum CredentialType {Unknown, UserIdPasswd}
}
