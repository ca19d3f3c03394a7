/*
 * A read-only view of a destination's settings: its names and type, reliability defaults and
 * limits, routing paths, and whether sending and receiving are allowed.
 */
using System;
using System.Collections;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The configuration of a destination.
  /// </summary>
  public interface IDestinationConfiguration
  {
    ISIDestinationAddress[] DefaultForwardRoutingPath { get; }

    int DefaultPriority { get; }

    string ExceptionDestination { get; }

    string Name { get; }

    string UUID { get; }

    string Description { get; }

    IDictionary DestinationContext { get; }

    CoreDestinationType DestinationType { get; }

    /// <summary>
    /// DefaultReliability and MaxReliability use the Reliability enum, whose values run from
    /// BestEffortNonPersistent (1) to AssuredPersistent (5).
    /// </summary>
    Reliability DefaultReliability { get; }

    int MaxFailedDeliveries { get; }

    Reliability MaxReliability { get; }

    ISIDestinationAddress ReplyDestination { get; }

    bool ProducerQOSOverrideEnabled { get; }

    bool ReceiveAllowed { get; }

    bool ReceiveExclusive { get; }

    bool SendAllowed { get; }
  }
} // Namespace IBM.XMS.Core
