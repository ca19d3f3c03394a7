/*
 * Creates destinations, messages, producers, consumers and browsers on the owning connection's
 * core connection. It tracks each producer, consumer and browser in its own locked list so that
 * Close can shut all of them down. Each child's Close removes it from the list through the
 * matching Remove method. The connection drives Start and Stop, which pass on to the consumers. A
 * consumer created while the connection is started is started at once. Core failures are rethrown
 * through ExceptionMapper with a separate key per operation.
 */
using System;
using System.Collections;

using IBM.XMS;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP.SIB;
using IBM.XMS.Util;

namespace IBM.XMS.Impl
{
    /// <summary>
    /// A non-transacted, auto-acknowledge session: it makes producer, consumer and browser sessions on the connection's
    /// SICore connection.
    /// </summary>
    internal class SessionImpl : ISession
    {
        private static readonly TraceComponent tc = Tr.Register(typeof(SessionImpl), "XmsExternal", "IBM.XMS.CWSIAXMSMessages");

        private ConnectionImpl connection_;
        /// <summary>
        /// Each of the three lists is guarded by locking the list itself. Copy takes the same lock.
        /// </summary>
        private ArrayList producers_ = new ArrayList();
        private ArrayList consumers_ = new ArrayList();
        private ArrayList browsers_ = new ArrayList();

        internal SessionImpl(ConnectionImpl connection)
        {
            connection_ = connection;
        }

        public IDestination CreateQueue(string queueName)
        {
            return DestinationImpl.CreateQueue(queueName);
        }

        public IDestination CreateTopic(string topicName)
        {
            return DestinationImpl.CreateTopic(topicName);
        }

        public IDestination CreateTemporaryQueue()
        {
            // Temporary queues use Distribution.One, and temporary topics below use
            // Distribution.All.
            return CreateTemporaryDestination(Distribution.One, DestinationType.Queue);
        }

        public IDestination CreateTemporaryTopic()
        {
            return CreateTemporaryDestination(Distribution.All, DestinationType.Topic);
        }

        private IDestination CreateTemporaryDestination(Distribution distribution, DestinationType type)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateTemporaryDestination", distribution);

            ISIDestinationAddress address = null;
            try
            {
                address = connection_.CoreConnection.CreateTemporaryDestination(distribution, null);
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "CreateTemporaryDestination", "XMS_IMPL_3", this);
            }
            // Unlike destinations made by DestinationImpl.CreateQueue or CreateTopic, a temporary
            // destination is given the core connection as its fourth argument.
            IDestination destination = new DestinationImpl(type, address, null, connection_.CoreConnection);

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateTemporaryDestination", destination);
            return destination;
        }

        public IMessageProducer CreateProducer(IDestination destination)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateProducer", destination);

            MessageProducerImpl producer = null;
            try
            {
                // An IDestination that is not a DestinationImpl fails this cast inside the try
                // block and is mapped with XMS_IMPL_4.
                DestinationImpl dest = (DestinationImpl)destination;
                IProducerSession producerSession = connection_.CoreConnection.CreateProducerSession(dest.Address, dest.Discriminator, dest.CoreDestinationType, null, null);
                producer = new MessageProducerImpl(this, producerSession);
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "CreateProducer", "XMS_IMPL_4", this);
            }
            // Registration happens only after the core producer session was created, so a failed
            // creation leaves nothing in the list.
            lock (producers_)
            {
                producers_.Add(producer);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateProducer", producer);
            return producer;
        }

        public IMessageConsumer CreateConsumer(IDestination destination)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateConsumer", destination);

            MessageConsumerImpl consumer = null;
            try
            {
                DestinationImpl dest = (DestinationImpl)destination;
                // The destination's discriminator becomes the selection criteria in the JMS
                // selector domain.
                ISelectionCriteria criteria = SelectionCriteriaFactory.Instance.CreateSelectionCriteria(dest.Discriminator, null, SelectorDomain.JMS);
                IConsumerSession consumerSession = connection_.CoreConnection.CreateConsumerSession(dest.Address, dest.CoreDestinationType, criteria,
                    Reliability.AssuredPersistent, false, false, Reliability.BestEffortNonPersistent, false, null);
                consumer = new MessageConsumerImpl(this, consumerSession);
                // Adding the consumer and checking Started happen under the lock that Start and
                // Stop take, so neither can run on this session between the two steps.
                lock (consumers_)
                {
                    consumers_.Add(consumer);
                    if (connection_.Started)
                    {
                        consumer.Start();
                    }
                }
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "CreateConsumer", "XMS_IMPL_5", this);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateConsumer", consumer);
            return consumer;
        }

        public IQueueBrowser CreateBrowser(IDestination queue)
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "CreateBrowser", queue);

            QueueBrowserImpl browser = null;
            try
            {
                DestinationImpl dest = (DestinationImpl)queue;
                IBrowserSession browserSession = connection_.CoreConnection.CreateBrowserSession(dest.Address, dest.CoreDestinationType, null, null);
                browser = new QueueBrowserImpl(this, browserSession);
            }
            catch (Exception e)
            {
                throw ExceptionMapper.Map(e, "CreateBrowser", "XMS_IMPL_6", this);
            }
            lock (browsers_)
            {
                browsers_.Add(browser);
            }

            if (tc.EntryEnabled) Tr.Exit(tc, "CreateBrowser", browser);
            return browser;
        }

        public ITextMessage CreateTextMessage(string text)
        {
            // Each message is built on a new message-format message. The bytes message starts from
            // a null argument.
            return new TextMessageImpl(JsMessageFactory.Instance.CreateNewJsTextMessage(text));
        }

        public IBytesMessage CreateBytesMessage()
        {
            return new BytesMessageImpl(JsMessageFactory.Instance.CreateNewJsBytesMessage(null));
        }

        public void Close()
        {
            if (tc.EntryEnabled) Tr.Entry(tc, "Close");

            // Children are closed from snapshots because each child's Close calls back into
            // RemoveConsumer, RemoveProducer or RemoveBrowser, which would change a list while it
            // is being enumerated. The order is consumers, then producers, then browsers, then
            // removal from the connection. If a child's Close throws, the children after it are
            // not closed and the session stays registered.
            foreach (MessageConsumerImpl consumer in Copy(consumers_))
            {
                consumer.Close();
            }
            foreach (MessageProducerImpl producer in Copy(producers_))
            {
                producer.Close();
            }
            foreach (QueueBrowserImpl browser in Copy(browsers_))
            {
                browser.Close();
            }
            connection_.RemoveSession(this);

            if (tc.EntryEnabled) Tr.Exit(tc, "Close");
        }

        internal void Start()
        {
            // Iterating the live list while holding its lock stops consumers from being added or
            // removed during the loop.
            lock (consumers_)
            {
                foreach (MessageConsumerImpl consumer in consumers_)
                {
                    consumer.Start();
                }
            }
        }

        internal void Stop()
        {
            lock (consumers_)
            {
                foreach (MessageConsumerImpl consumer in consumers_)
                {
                    consumer.Stop();
                }
            }
        }

        internal void RemoveProducer(MessageProducerImpl producer)
        {
            // Removing an element that is absent does nothing, so closing a child twice leaves the
            // list unchanged.
            lock (producers_)
            {
                producers_.Remove(producer);
            }
        }

        internal void RemoveConsumer(MessageConsumerImpl consumer)
        {
            lock (consumers_)
            {
                consumers_.Remove(consumer);
            }
        }

        internal void RemoveBrowser(QueueBrowserImpl browser)
        {
            lock (browsers_)
            {
                browsers_.Remove(browser);
            }
        }

        private static object[] Copy(ArrayList list)
        {
            lock (list)
            {
                // ToArray under the lock gives a snapshot that is consistent with concurrent adds
                // and removes.
                return list.ToArray();
            }
        }
    }
}
