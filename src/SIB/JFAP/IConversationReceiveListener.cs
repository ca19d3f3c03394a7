/*
 * Receive listener that also returns a buffer when it is told of a bad eye catcher.
 */
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP
{
    internal interface IConversationReceiveListener : IReceiveListener
    {
        IByteBuffer OnBadEyeCatcherReceived();
    }
}
