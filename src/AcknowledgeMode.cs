namespace IBM.XMS
{
    /// <summary>
    /// How a session acknowledges the messages it receives.
    /// </summary>
    public enum AcknowledgeMode
    {
        /// <summary>
        /// The session acknowledges each message as it is delivered.
        /// </summary>
        AutoAcknowledge = 1
    }
}
