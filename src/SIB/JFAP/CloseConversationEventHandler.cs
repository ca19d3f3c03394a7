/*
 * Handler signature taking a sender object and ConversationEventArgs, returning nothing.
 */
namespace IBM.XMS.SIB.JFAP
{
    internal delegate void CloseConversationEventHandler(object sender, ConversationEventArgs args);
}
