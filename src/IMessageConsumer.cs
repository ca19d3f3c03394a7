using System;

namespace IBM.XMS
{
    /// <summary>
    /// Receives messages from a destination.
    /// </summary>
    public interface IMessageConsumer : IDisposable
    {
        /// <summary>
        /// The listener to which messages are delivered asynchronously.
        /// </summary>
        MessageListener MessageListener
        {
            // With a listener set, messages are pushed to it rather than pulled. Receive waits
            // forever, Receive(long) waits up to a timeout in milliseconds, and ReceiveNoWait does
            // not wait.
            get;
            set;
        }

        /// <summary>
        /// Receives the next message, waiting until one is available.
        /// </summary>
        IMessage Receive();

        /// <summary>
        /// Receives the next message that arrives within the timeout in milliseconds.
        /// </summary>
        IMessage Receive(long timeout);

        /// <summary>
        /// Receives the next message if one is available immediately.
        /// </summary>
        IMessage ReceiveNoWait();

        /// <summary>
        /// Closes the consumer.
        /// </summary>
        void Close();
    }
}
