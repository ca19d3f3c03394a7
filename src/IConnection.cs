namespace IBM.XMS
{
    /// <summary>
    /// A client's connection to a messaging server.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// Creates a session.
        /// </summary>
        ISession CreateSession(bool transacted, AcknowledgeMode acknowledgeMode);

        /// <summary>
        /// Starts, or restarts, the delivery of incoming messages.
        /// </summary>
        void Start();

        /// <summary>
        /// Stops the delivery of incoming messages.
        /// </summary>
        void Stop();

        /// <summary>
        /// Closes the connection.
        /// </summary>
        void Close();
    }
}
