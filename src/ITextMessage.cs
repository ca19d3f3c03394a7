namespace IBM.XMS
{
    /// <summary>
    /// A message whose body is a string.
    /// </summary>
    public interface ITextMessage : IMessage
    {
        /// <summary>
        /// The body of the message.
        /// </summary>
        string Text
        {
            // This is the whole body, and setting it replaces any earlier text.
            get;
            set;
        }
    }
}
