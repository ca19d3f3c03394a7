namespace IBM.XMS
{
    /// <summary>
    /// An administered object that creates connections.
    /// </summary>
    public interface IConnectionFactory : XmsPropertyContext
    {
        /// <summary>
        /// Creates a connection with the default user identity.
        /// </summary>
        IConnection CreateConnection();
    }
}
