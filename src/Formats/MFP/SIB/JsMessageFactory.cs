using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP.SIB
{
    /// <summary>
    /// Creates JMS messages: new ones to send, and inbound ones from the bytes of an encoded message.
    /// </summary>
    public class JsMessageFactory
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(JsMessageFactory), "XmsSibMfp", "IBM.XMS.CWSIFMessages");

        private static readonly JsMessageFactory instance_ = new JsMessageFactory();

        public static JsMessageFactory Instance
        {
            get { return instance_; }
        }

        private JsMessageFactory()
        {
        }

        /// <summary>
        /// Decodes the message held in array from offset (an index into array) for length bytes.
        /// </summary>
        public IJsMessage CreateInboundJsMessage(byte[] array, int offset, int length)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateInboundJsMessage", offset, length);

            IJsMessage message = JsMessageImpl.Decode(array, offset, length);

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateInboundJsMessage", message);
            return message;
        }

        public IJsJmsMessage CreateNewJsMessage()
        {
            return new JsMessageImpl(JsBodyType.None);
        }

        public IJsJmsMessage CreateNewJsTextMessage(string text)
        {
            IJsJmsMessage message = new JsMessageImpl(JsBodyType.Text);
            message.Text = text;
            return message;
        }

        public IJsJmsMessage CreateNewJsBytesMessage(byte[] bytes)
        {
            IJsJmsMessage message = new JsMessageImpl(JsBodyType.Bytes);
            message.Bytes = bytes;
            return message;
        }
    }
}
