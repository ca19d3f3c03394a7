/*
 * Holds the settings of one destination as a read-only snapshot: the constructor receives every
 * value, and each virtual property returns its field unchanged. No property has a setter, so this
 * class does not reassign any field after construction. The routing-path array, the reply
 * destination and the context dictionary are kept as the references passed in, so later changes
 * the caller makes to that array or dictionary show through the getters. Subclasses can override
 * any getter because every property is virtual.
 */
using System;
using System.Collections;

using IBM.XMS.Util;
using IBM.XMS.Core;

namespace IBM.XMS.SIB.Comms
{

    /// <summary>
    /// Provides a simple implementation of a Destination Configuration.
    /// </summary>
    internal class DestinationConfigurationImpl : IDestinationConfiguration
    {
        /// <summary>
        /// Stores the array reference given to the constructor as is; nothing checks it, so it may
        /// be null.
        /// </summary>
        private ISIDestinationAddress[] defaultForwardRoutingPath_;
        /// <summary>
        /// These initial values are superseded, because the constructor assigns every one of the
        /// sixteen fields.
        /// </summary>
        private bool sendAllowed_ = false;
        private bool receiveExclusive_ = false;
        private bool receiveAllowed_ = false;
        private ISIDestinationAddress replyDestination_ = null;
        private bool producerQOSOverrideEnabled_ = false;
        private string uuid_ = null;
        private string name_ = null;
        private Reliability maxReliability_;
        private int maxFailedDeliveries_;
        private String exceptionDestination_;
        private CoreDestinationType destinationType_;
        private IDictionary destinationContext_;
        private String description_;
        private Reliability defaultReliability_;
        private int defaultPriority_;

        /// <summary>
        /// The parameters come in a different order from the fields, so a call that swaps two
        /// arguments of the same type, such as the four bools, the two Reliability values or the
        /// string values, still compiles without error.
        /// </summary>
        public DestinationConfigurationImpl(ISIDestinationAddress[] defaultForwardRoutingPath,
                                            int defaultPriority,
                                            Reliability defaultReliability,
                                            String description,
                                            IDictionary destinationContext,
                                            CoreDestinationType destinationType,
                                            String exceptionDestination,
                                            int maxFailedDeliveries,
                                            Reliability maxReliability,
                                            String name,
                                            String uuid,
                                            ISIDestinationAddress replyDestination,
                                            bool producerQOSOverrideEnabled,
                                            bool receiveAllowed,
                                            bool receiveExclusive,
                                            bool sendAllowed)
        {
            this.defaultForwardRoutingPath_ = defaultForwardRoutingPath;
            this.defaultPriority_ = defaultPriority;
            this.defaultReliability_ = defaultReliability;
            this.description_ = description;
            this.destinationContext_ = destinationContext;
            this.destinationType_ = destinationType;
            this.exceptionDestination_ = exceptionDestination;
            this.maxFailedDeliveries_ = maxFailedDeliveries;
            this.maxReliability_ = maxReliability;
            this.name_ = name;
            this.uuid_ = uuid;
            this.replyDestination_ = replyDestination;
            this.producerQOSOverrideEnabled_ = producerQOSOverrideEnabled;
            this.receiveAllowed_ = receiveAllowed;
            this.receiveExclusive_ = receiveExclusive;
            this.sendAllowed_ = sendAllowed;
        }

        /// <summary>
        /// Returns the stored array itself, so a caller that writes into it changes what later
        /// readers of this configuration see.
        /// </summary>
        public virtual ISIDestinationAddress[] DefaultForwardRoutingPath
        {
            get { return defaultForwardRoutingPath_; }
        }

        public virtual int DefaultPriority
        {
            get { return defaultPriority_; }
        }

        public virtual String ExceptionDestination
        {
            get { return exceptionDestination_; }
        }

        public virtual String Name
        {
            get { return name_; }
        }


        /// <summary>
        /// The UUID is kept as a string and not parsed, so whatever the constructor received,
        /// including null, is returned.
        /// </summary>
        public virtual String UUID
        {
            get { return uuid_; }
        }

        public virtual String Description
        {
            get { return description_; }
        }

        /// <summary>
        /// Returns the same dictionary object that was passed to the constructor.
        /// </summary>
        public virtual IDictionary DestinationContext
        {
            get { return destinationContext_; }
        }

        public virtual CoreDestinationType DestinationType
        {
            get { return destinationType_; }
        }

        public virtual Reliability DefaultReliability
        {
            get { return defaultReliability_; }
        }

        public virtual int MaxFailedDeliveries
        {
            get { return maxFailedDeliveries_; }
        }

        public virtual Reliability MaxReliability
        {
            get { return maxReliability_; }
        }

        public virtual ISIDestinationAddress ReplyDestination
        {
            get { return replyDestination_; }
        }

        public virtual bool ProducerQOSOverrideEnabled
        {
            get { return producerQOSOverrideEnabled_; }
        }

        /// <summary>
        /// ReceiveAllowed and ReceiveExclusive are stored independently; nothing here enforces a
        /// relation between them or with SendAllowed.
        /// </summary>
        public virtual bool ReceiveAllowed
        {
            get { return receiveAllowed_; }
        }

        public virtual bool ReceiveExclusive
        {
            get { return receiveExclusive_; }
        }

        public virtual bool SendAllowed
        {
            get { return sendAllowed_; }
        }
    }
}
