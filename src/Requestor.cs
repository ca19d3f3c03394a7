using System;

namespace IBM.XMS
{
    /// <summary>
    /// This class supports workstyles that allow a request-reply sequence to be performed synchronously.
    /// This class is not intended for use in the Application Server environment.
    /// </summary> 
    public class Requestor : IDisposable
    {
        #region Fields
        /// <summary>
        /// The session
        /// </summary>        
        private ISession session;
        /// <summary>
        /// The destination
        /// </summary>        
        private IDestination destination;
        /// <summary>
        /// The temp destination
        /// </summary>        
        private IDestination tempDest;
        /// <summary>
        /// The message producer
        /// </summary>        
        private IMessageProducer producer;
        /// <summary>
        /// The message consumer
        /// </summary>        
        private IMessageConsumer consumer;
        /// <summary>
        /// This is set once by Dispose and makes Request throw afterwards.
        /// </summary>
        private bool disposed_;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructor with session and destination.
        /// </summary>
        /// <param name="session">The session</param>
        /// <param name="destination">The destination</param>
        public Requestor(ISession session, IDestination destination)
        {
            this.session = session;
            this.destination = destination;

            // Any type other than Queue gets a temporary topic. A null destination throws here,
            // before anything is created.
            if (destination.TypeId == DestinationType.Queue)
            {
                tempDest = session.CreateTemporaryQueue();
            }
            else
            {
                tempDest = session.CreateTemporaryTopic();
            }

            producer = session.CreateProducer(destination);
            consumer = session.CreateConsumer(tempDest);
        }
        #endregion

        #region Methods
        #region General methods
        /// <summary>
        /// Sends a request message to the specified IDestination. 
        /// </summary>
        /// <param name="message">A message to send.</param>
        /// <returns>The response message received.</returns>
        public virtual IMessage Request(IMessage message)
        {
            if (disposed_)
            {
                throw new IllegalStateException(this.GetType().FullName);
            }
            // This overwrites any reply-to the caller set, so replies must come back to this
            // Requestor's temporary destination.
            message.JMSReplyTo = tempDest;
            producer.Send(message);

            // Receive has no timeout here, so this waits until a reply arrives on tempDest.
            return consumer.Receive();
        }

        /// <summary>
        /// Closes the requestor and releases system resources.
        /// </summary>
        public void Close()
        {
            Dispose();
        }
        #endregion
        #endregion

        #region IDisposable implementation
        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed_)
            {
                // The consumer reading tempDest is disposed before tempDest itself. The session is
                // only dropped, not disposed, because the caller supplied it.
                if (disposing)
                {
                    consumer.Dispose();
                    tempDest.Dispose();
                    producer.Dispose();
                    session = null;
                }

                // Dispose(false) only sets this flag without touching the consumer, producer or
                // tempDest.
                disposed_ = true;
            }
        }
        #endregion
    }
}
