/*
 * Wraps a message-format message so that XMS property calls read and write its user properties.
 * Create picks the wrapper class from the message's body type, and the reply-to property converts
 * between a destination and the message's reply address and discriminator.
 */
using System;

using IBM.XMS;
using IBM.XMS.Formats.MFP;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A message: a JMS message of the message formats; its properties are the message's user properties.
    /// </summary>
    internal class MessageImpl : XmsPropertyContextImpl, IMessage
    {
        protected IJsJmsMessage jsMessage_;

        internal MessageImpl(IJsJmsMessage jsMessage)
        {
            jsMessage_ = jsMessage;
        }

        /// <summary>
        /// A null message gives null. A text body gives TextMessageImpl and a bytes body gives
        /// BytesMessageImpl. Any other body type falls back to a plain MessageImpl, so the caller
        /// still gets a message with properties.
        /// </summary>
        internal static MessageImpl Create(IJsJmsMessage jsMessage)
        {
            if (jsMessage == null)
            {
                return null;
            }
            switch (jsMessage.BodyType)
            {
                case JsBodyType.Text:
                    return new TextMessageImpl(jsMessage);
                case JsBodyType.Bytes:
                    return new BytesMessageImpl(jsMessage);
                default:
                    return new MessageImpl(jsMessage);
            }
        }

        internal IJsJmsMessage JsMessage
        {
            get { return jsMessage_; }
        }

        /// <summary>
        /// Because this override and the setter below are virtual, the typed setters inherited from
        /// XmsPropertyContextImpl also write into the message's user properties, and the base
        /// class's own table is bypassed.
        /// </summary>
        public override object GetObjectProperty(string name)
        {
            return jsMessage_.GetUserProperty(name);
        }

        public override void SetObjectProperty(string name, object value)
        {
            jsMessage_.SetUserProperty(name, value);
        }

        public IDestination JMSReplyTo
        {
            get
            {
                if (jsMessage_.ReplyTo == null)
                {
                    return null;
                }
                // A non-null discriminator marks a topic and a null one marks a queue. An empty
                // discriminator means a topic that has none, and the destination receives null for
                // it.
                DestinationType type = (jsMessage_.ReplyDiscriminator != null) ? DestinationType.Topic : DestinationType.Queue;
                return new DestinationImpl(type, jsMessage_.ReplyTo, (jsMessage_.ReplyDiscriminator == "") ? null : jsMessage_.ReplyDiscriminator, null);
            }
            set
            {
                // A destination that is not a DestinationImpl throws InvalidCastException here.
                DestinationImpl destination = (DestinationImpl)value;
                jsMessage_.ReplyTo = (destination != null) ? (IJsDestinationAddress)destination.Address : null;
                // A topic with a null discriminator is stored as "", not null, so that the getter
                // still recognises it as a topic. Example: a topic destination with Discriminator
                // null stores "", and the getter rebuilds it as Topic with discriminator null.
                jsMessage_.ReplyDiscriminator = (destination != null && destination.TypeId == DestinationType.Topic) ? destination.Discriminator ?? "" : null;
            }
        }
    }
}
