namespace IBM.XMS
{
    /// <summary>
    /// The root of all XMS messages.
    /// </summary>
    public interface IMessage : XmsPropertyContext, XmsReadablePropertyContext
    {
        /// <summary>
        /// The destination to which a reply to this message is sent.
        /// </summary>
        IDestination JMSReplyTo
        {
            // The destination, possibly a temporary queue or topic, that replies should go to.
            get;
            set;
        }
    }
}
