using System;

using IBM.XMS;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A message whose body is a string.
    /// </summary>
    internal class TextMessageImpl : MessageImpl, ITextMessage
    {
        internal TextMessageImpl(IJsJmsMessage jsMessage)
            : base(jsMessage)
        {
        }

        /// <summary>
        /// Reads and writes the text body of the underlying JMS message directly.
        /// </summary>
        public string Text
        {
            get { return jsMessage_.Text; }
            set { jsMessage_.Text = value; }
        }
    }
}
