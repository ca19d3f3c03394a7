namespace IBM.XMS
{
    /// <summary>
    /// A single-threaded context for sending and receiving messages.
    /// </summary>
    public interface ISession
    {
        /// <summary>
        /// Creates a queue destination.
        /// </summary>
        IDestination CreateQueue(string queueName);

        /// <summary>
        /// Creates a topic destination.
        /// </summary>
        IDestination CreateTopic(string topicName);

        /// <summary>
        /// Creates a temporary queue that lives as long as the connection.
        /// </summary>
        IDestination CreateTemporaryQueue();

        /// <summary>
        /// Creates a temporary topic that lives as long as the connection.
        /// </summary>
        IDestination CreateTemporaryTopic();

        /// <summary>
        /// Creates a message producer for the destination.
        /// </summary>
        IMessageProducer CreateProducer(IDestination destination);

        /// <summary>
        /// Creates a message consumer for the destination.
        /// </summary>
        IMessageConsumer CreateConsumer(IDestination destination);

        /// <summary>
        /// Creates a queue browser for the destination.
        /// </summary>
        IQueueBrowser CreateBrowser(IDestination queue);

        /// <summary>
        /// Creates a text message with the given body.
        /// </summary>
        ITextMessage CreateTextMessage(string text);

        /// <summary>
        /// Creates a bytes message.
        /// </summary>
        IBytesMessage CreateBytesMessage();

        /// <summary>
        /// Closes the session.
        /// </summary>
        void Close();
    }
}
