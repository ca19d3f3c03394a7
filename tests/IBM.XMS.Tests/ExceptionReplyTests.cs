/*
 * Checks how JFAPCommunicator.GetException decodes an exception block: a leading short count, then
 * per exception a message and a reason field. The completion code picks the exception type, and
 * the second exception is chained as the first one's InnerException.
 */
using IBM.XMS.Core;
using IBM.XMS.SIB.Comms.Client;
using IBM.XMS.SIB.JFAP;
using IBM.XMS.Util;
using Xunit;

namespace IBM.XMS.Tests
{
    public class ExceptionReplyTests
    {
        /// <summary>
        /// Each exception is written as a short 0 and a short 2, then the Message id with a
        /// CommsString, then the Reason id, a length of 4 and the int reason.
        /// </summary>
        private static void PutException(IByteBuffer buf, string message, int reason)
        {
            buf.WriteShort((short)0);
            buf.WriteShort((short)2);
            buf.WriteShort((short)DataId.Message);
            new CommsString(message).Encode(buf);
            buf.WriteShort((short)DataId.Reason);
            buf.WriteShort((short)4);
            buf.WriteInt(reason);
        }

        [Fact]
        public void ExceptionBlockDecodesIntoTheCodesExceptionTypes()
        {
            IByteBuffer buf = ByteBufferFactory.Instance.Make(256);
            // The leading short is the number of exceptions that follow.
            buf.WriteShort((short)1);
            PutException(buf, "password refused", 7);
            buf.Flip();
            Assert.IsType<SIAuthenticationException>(JFAPCommunicator.GetException(buf, CompletionCode.AuthenticationException));

            buf = ByteBufferFactory.Instance.Make(256);
            buf.WriteShort((short)2);
            PutException(buf, "link down", 24);
            PutException(buf, "socket closed", 24);
            buf.Flip();
            SIConnectionLostException e = Assert.IsType<SIConnectionLostException>(JFAPCommunicator.GetException(buf, CompletionCode.ConnectionLostException));
            Assert.Contains("link down", e.Message);
            // The second exception is wrapped as the first one's inner exception and has the same
            // type.
            Assert.Contains("socket closed", Assert.IsType<SIConnectionLostException>(e.InnerException).Message);
        }
    }
}
