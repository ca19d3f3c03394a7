namespace IBM.XMS
{
    /// <summary>
    /// Receives messages delivered asynchronously.
    /// </summary>
    public delegate void MessageListener(IMessage message);
}
