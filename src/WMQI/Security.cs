/*
 * Authorizes credentials on a conversation within a long timeout and returns an int.
 */
namespace IBM.XMS.WMQI
{
    internal interface Security
    {
        int Authorize(IConversation conversation, Credentials credentials, long timeout);
    }
}
