namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// The JMS delivery mode of a message.
    /// </summary>
    public enum PersistenceType
    {
        NonPersistent = 1,
        Persistent = 2
    }
}
