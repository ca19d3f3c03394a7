/*
 * Singleton entry point for TRM first contact messages. The CreateNew methods return empty request
 * and reply objects for the caller to fill and Encode. CreateInboundTrmFirstContactMessage wraps
 * received bytes, so the caller can check MessageType before calling the matching Make method.
 */
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.SIB.TRM
{
    /// <summary>
    /// Creates the TRM first contact messages: new requests and replies to encode, and inbound
    /// messages from received bytes.
    /// </summary>
    public class TrmMessageFactory
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(TrmMessageFactory), "XmsSibMfp", "IBM.XMS.CWSIFMessages");

        private static readonly TrmMessageFactory instance_ = new TrmMessageFactory();

        public static TrmMessageFactory Instance
        {
            get { return instance_; }
        }

        private TrmMessageFactory()
        {
        }

        /// <summary>
        /// New objects start with all strings null; replies also start with return code 0 and an
        /// empty failure reason list.
        /// </summary>
        public ITrmClientBootstrapRequest CreateNewTrmClientBootstrapRequest()
        {
            return new TrmClientBootstrapRequestImpl();
        }

        public ITrmClientAttachRequest CreateNewTrmClientAttachRequest()
        {
            return new TrmClientAttachRequestImpl();
        }

        public ITrmClientBootstrapReply CreateNewTrmClientBootstrapReply()
        {
            return new TrmClientBootstrapReplyImpl();
        }

        public ITrmClientAttachReply CreateNewTrmClientAttachReply()
        {
            return new TrmClientAttachReplyImpl();
        }

        public ITrmFirstContactMessage CreateInboundTrmFirstContactMessage(byte[] array, int offset, int length)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateInboundTrmFirstContactMessage", offset, length);

            // The constructor copies the given range and reads only the type; the fields are
            // decoded later, by whichever Make method the caller picks.
            ITrmFirstContactMessage message = new TrmFirstContactMessageImpl(array, offset, length);

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateInboundTrmFirstContactMessage", message);
            return message;
        }
    }
}
