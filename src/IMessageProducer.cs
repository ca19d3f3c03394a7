using System;

namespace IBM.XMS
{
    /// <summary>
    /// Sends messages to a destination.
    /// </summary>
    public interface IMessageProducer : IDisposable
    {
        /// <summary>
        /// Sends a message.
        /// </summary>
        void Send(IMessage message);

        /// <summary>
        /// Closes the producer.
        /// </summary>
        void Close();
    }
}
