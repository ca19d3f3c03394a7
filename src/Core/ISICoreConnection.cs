/*
 * The connection makes producer, consumer, browser and bifurcated sessions for a destination
 * address. Its Send and Receive members also move a single message without a session. It creates
 * transactions, temporary destinations, durable subscriptions and ordering contexts, reads
 * destination configuration, and reports events to registered ISICoreConnectionListener objects.
 * Each session it creates returns this connection through IDestinationSession.Connection.
 */
using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A connection to a messaging engine or broker.
  /// </summary>
  public interface ISICoreConnection
  {
    byte[] CreateUniqueId();

    /// <summary>
    /// CloneConnection returns another ISICoreConnection; IsEquivalentTo compares two connections.
    /// </summary>
    ISICoreConnection CloneConnection();

    /// <summary>
    /// The transaction returned here is an ISITransaction, the type the send, receive and delete
    /// calls take; Commit or Rollback ends it.
    /// </summary>
    ISIUncoordinatedTransaction CreateUncoordinatedTransaction();

    ISIXAResource SIXAResource { get; }

    /// <summary>
    /// Differs from the next overload only in that it has no discriminator string.
    /// </summary>
    IProducerSession CreateProducerSession(ISIDestinationAddress destAddr,
                                           CoreDestinationType destType,
                                           IOrderingContext orderContext,
                                           string alternateUser);

    IProducerSession CreateProducerSession(ISIDestinationAddress destinationAddress,
                                           string discriminator,
                                           CoreDestinationType destinationType,
                                           IOrderingContext orderContext,
                                           string alternateUser);

    /// <summary>
    /// CreateBifurcatedConsumerSession takes a long, the same type as IConsumerSession.Id.
    /// </summary>
    IConsumerSession CreateConsumerSession(ISIDestinationAddress destinationAddress,
                                           CoreDestinationType destinationType,
                                           ISelectionCriteria criteria,
                                           Reliability reliability,
                                           bool enableReadAhead,
                                           bool noLocal,
                                           Reliability unrecoverableReliability,
                                           bool bifurcatable,
                                           string alternateUser);

    /// <summary>
    /// The subscriptionName and durableSubscriptionHome pair here is the same pair that
    /// CreateDurableSubscription and DeleteDurableSubscription take.
    /// </summary>
    IConsumerSession CreateConsumerSessionForDurableSubscription(string subscriptionName,
                                                                 string durableSubscriptionHome,
                                                                 ISIDestinationAddress destinationAddress,
                                                                 ISelectionCriteria criteria,
                                                                 bool supportsMultipleConsumers,
                                                                 bool nolocal,
                                                                 Reliability reliability,
                                                                 bool enableReadAhead,
                                                                 Reliability unrecoverableReliability,
                                                                 bool bifurcatable,
                                                                 string alternateUser);

    IBrowserSession CreateBrowserSession(ISIDestinationAddress destinationAddress,
                                         CoreDestinationType destinationType,
                                         ISelectionCriteria criteria,
                                         string alternateUser);

    IBifurcatedConsumerSession CreateBifurcatedConsumerSession(long id);

    /// <summary>
    /// Sends without a producer session, so each call passes the address, type, ordering context
    /// and user that a session would otherwise fix.
    /// </summary>
    void Send(ISIBusMessage msg,
              ISITransaction transaction,
              ISIDestinationAddress destinationAddress,
              CoreDestinationType destinationType,
              IOrderingContext orderContext,
              string alternateUser);

    ISIBusMessage ReceiveNoWait(ISITransaction transaction,
                                Reliability unrecoverableReliability,
                                ISIDestinationAddress destinationAddress,
                                CoreDestinationType destinationType,
                                ISelectionCriteria criteria,
                                Reliability reliability,
                                string alternateUser);

    /// <summary>
    /// Takes the same arguments as ReceiveNoWait, plus a timeout.
    /// </summary>
    ISIBusMessage ReceiveWithWait(ISITransaction transaction,
                                  Reliability unrecoverableReliability,
                                  ISIDestinationAddress destinationAddress,
                                  CoreDestinationType destinationType,
                                  ISelectionCriteria criteria,
                                  Reliability reliability,
                                  int timeout,
                                  string alternateUser);

    /// <summary>
    /// Returns an address that can be used like any other destination address and later passed to
    /// DeleteTemporaryDestination. Distribution is either One or All.
    /// </summary>
    ISIDestinationAddress CreateTemporaryDestination(Distribution distribution, string destinationPrefix);

    void DeleteTemporaryDestination(ISIDestinationAddress destinationAddress);

    /// <summary>
    /// Takes the same selection criteria, multiple-consumer and nolocal arguments as
    /// CreateConsumerSessionForDurableSubscription.
    /// </summary>
    void CreateDurableSubscription(string subscriptionName,
                                   string durableSubscriptionHome,
                                   ISIDestinationAddress destinationAddress,
                                   ISelectionCriteria criteria,
                                   bool supportsMultipleConsumers,
                                   bool nolocal,
                                   string alternateUser);

    void DeleteDurableSubscription(string subscriptionName, string durableSubscriptionHome);

    IDestinationConfiguration GetDestinationConfiguration(ISIDestinationAddress destinationAddress);

    void SendToExceptionDestination(ISIDestinationAddress address,
                                    ISIBusMessage message,
                                    int reason,
                                    string[] inserts,
                                    ISITransaction tran,
                                    string alternateUser);

    /// <summary>
    /// The IOrderingContext returned here can be passed to CreateProducerSession, Send and
    /// RegisterAsynchConsumerCallback.
    /// </summary>
    IOrderingContext CreateOrderingContext();

    void Close();

    /// <summary>
    /// ConnectionListeners returns the registered listeners as an array.
    /// </summary>
    void AddConnectionListener(ISICoreConnectionListener listener);

    void RemoveConnectionListener(ISICoreConnectionListener listener);

    ISICoreConnectionListener[] ConnectionListeners { get; }

    bool IsEquivalentTo(ISICoreConnection rhs);

    string MEName { get; }

    string MEUuid { get; }

    string ResolvedUserId { get; }

    string ApiLevelDescription { get; }

    /// <summary>
    /// ApiMajorVersion and ApiMinorVersion give the API level as numbers, alongside
    /// ApiLevelDescription.
    /// </summary>
    long ApiMajorVersion { get; }

    long ApiMinorVersion { get; }
  }
} // Namespace IBM.XMS.Core
