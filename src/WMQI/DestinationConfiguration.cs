using System.Collections;

using IBM.XMS.Core;

namespace IBM.XMS.WMQI
{
	/// <summary>
	/// Every property except Name returns a fixed value, so only the address given to the
	/// constructor differs between instances.
	/// </summary>
	internal class DestinationConfiguration : IDestinationConfiguration
	{
		internal ISIDestinationAddress destAddr;

		internal DestinationConfiguration(ISIDestinationAddress destAddr)
		{
			this.destAddr = destAddr;
		}

		//
		//
		// API Section
		//
		//

		/// <summary>
		/// Return the configured default priority
		/// of this destination.
		/// </summary>
		/// <returns>
		/// The configured default priority
		/// of this destination.
		/// </returns>
		public int DefaultPriority
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Returns the maximum reliability configured against the
		/// destination.
		/// </summary>
		/// <returns>The maximum reliability
		/// configured against the destination.</returns>
		public Reliability MaxReliability
		{
            get
            {
                return Reliability.None;
            }
		}

		//
		// Destination existance/context check
		//
		public bool ReceiveAllowed
		{
			// Receive and send are always allowed, and the address is never checked for existence.
			get
			{
				return true;
			}
		}

		//
		// Destination exception destination
		//
		public string ExceptionDestination
		{
			get
			{
				return null;
			}
		}

		public string UUID
		{
			get
			{
				return null;
			}
		}
		
		//
		// Producer Overrides
		//
		public bool ProducerQOSOverrideEnabled
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Null here, as in ExceptionDestination, UUID, DestinationContext and
		/// DefaultForwardRoutingPath, so callers must treat these as absent rather than empty.
		/// </summary>
		public ISIDestinationAddress ReplyDestination
		{
			get
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the default reliability configured against the
		/// destination.
		/// </summary>
		public Reliability DefaultReliability
		{
            get
            {
                return Reliability.None;
            }
		}
		
		/// <summary>
		/// Zero is returned as is, and no per-destination setting is consulted.
		/// </summary>
		public int MaxFailedDeliveries
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Returns the description of the destination.
		/// </summary>
		/// <returns>
		/// The description of the destination. May be null if
		/// not set.
		/// </returns>
		public string Description
		{
            get
            {
                return null;
            }
		}

		/// <summary>
		/// Always reported as a topic space, whatever address was supplied.
		/// </summary>
		public CoreDestinationType DestinationType
		{
            get
            {
                return CoreDestinationType.TopicSpace;
            }
		}

		/// <summary>
		/// Returns the name of the destination.
		/// </summary>
		/// <returns>
		/// The name of the destination.
		/// </returns>
		public string Name
		{
            get
            {
                // Throws NullReferenceException if the constructor was given a null address.
                return destAddr.DestinationName;
            }
		}

		/// <summary>
		/// Returns the administered destinations context.
		/// </summary>
		/// <returns>
		/// The administered destinations context.
		/// </returns>
        public System.Collections.IDictionary DestinationContext
		{
            get
            {
                return null;
            }
		}

		//
		// Destination existance/context check
		//
		public bool SendAllowed
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// Returns whether the destination is exclusively for point
		/// to point messaging so that it cannot be restricted.
		/// </summary>
		/// <returns>
		/// True if the destination is exclusively for point
		/// to point messaging so that it cannot be restricted.
		/// </returns>
		public bool ReceiveExclusive
		{
            get
            {
                return false;
            }
		}

		public ISIDestinationAddress[] DefaultForwardRoutingPath
		{
            get
            {
                return null;
            }
		}
	}
}
