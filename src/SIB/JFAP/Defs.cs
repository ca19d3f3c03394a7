/*
 * Protocol version numbers, capability bit flags, default sizes, heartbeat values and send options
 * used by the JFAP client code.
 */
using System;

namespace IBM.XMS.SIB.JFAP
{
	internal class VersionDefs
	{
		public const Int16 FAP_VERSION_1 = 1;
		public const Int16 FAP_VERSION_2 = 2;		  
		/// <summary>
		/// The current version is version 2.
		/// </summary>
		public const Int16 CURRENT_FAP_VERSION = FAP_VERSION_2;

		private VersionDefs() {}
	}

	internal class CapabilityDefs
	{
		/// <summary>
		/// Each capability is a distinct bit, so the sums below equal bitwise ORs: version 1 is
		/// 1+2+4 = 7, and version 2 adds 8, 16 and 32 for 63.
		/// </summary>
		public const Int16 CAPABILITIY_SUPPORTS_TRANSACTIONS = 1 << 0;
		public const Int16 CAPABILITIY_SUPPORTS_RELIABLE_MSGS = 1 << 1;
		public const Int16 CAPABILITIY_SUPPORTS_ASSURED_MSG = 1 << 2;
		public const Int16 CAPABILITIY_REQUIRES_NONJAVA_BOOTSTRAP = 1 << 3;
		public const Int16 CAPABILITIY_REQUIRES_JMS_MESSAGES = 1 << 4;
		public const Int16 CAPABILITIY_REQUIRES_JMF_ENCODING = 1 << 5;

		public const Int16 CAPABILITIES_FAP_VERSION_1 = CAPABILITIY_SUPPORTS_TRANSACTIONS 
			+ CAPABILITIY_SUPPORTS_RELIABLE_MSGS 
			+ CAPABILITIY_SUPPORTS_ASSURED_MSG;

		public const Int16 CAPABILITIES_FAP_VERSION_2 = CAPABILITIY_SUPPORTS_TRANSACTIONS 
			+ CAPABILITIY_SUPPORTS_RELIABLE_MSGS 
			+ CAPABILITIY_SUPPORTS_ASSURED_MSG 
			+ CAPABILITIY_REQUIRES_NONJAVA_BOOTSTRAP 
			+ CAPABILITIY_REQUIRES_JMS_MESSAGES 
			+ CAPABILITIY_REQUIRES_JMF_ENCODING;

		/// <summary>
		/// The three version-2 bits total 56, so the mask is ~56 = -57. ANDed with a capability
		/// word, it clears bits 3 to 5 and keeps every other bit.
		/// </summary>
		public const Int16 CAPABILITIES_FAP_VERSION_2_MASK = -1 & ~ ( CAPABILITIY_REQUIRES_NONJAVA_BOOTSTRAP
			+ CAPABILITIY_REQUIRES_JMS_MESSAGES
			+ CAPABILITIY_REQUIRES_JMF_ENCODING );

		private CapabilityDefs() {}
	}

	internal class ReadAheadDefs
	{
		/// <summary>
		/// 100*1024 = 102400 bytes.
		/// </summary>
		public const Int32 HIGH_QUEUE_BYTES = 100*1024;


		private ReadAheadDefs() {}
	}

	internal class HeartbeatDefs
	{
		public const Int32 DEFAULT_HEARTBEAT_INTERVAL = 300;  
		public const Int32 DEFAULT_HEARTBEAT_TIMEOUT = 7;

		private HeartbeatDefs() {}
	}

	internal class IoDefaults
	{
		/// <summary>
		/// 4096 bytes minimum and 1048576 bytes default; the read and write buffers are 32768 bytes
		/// each.
		/// </summary>
		public const int MIN_MAX_TRANSMISSION_SIZE = 4 * 1024;
		public const int DEFAULT_MAX_TRANSMISSION_SIZE = 1024 * 1024;
		public const int DEFAULT_READ_BUFFER_SIZE = 32*1024;
		public const int DEFAULT_WRITE_BUFFER_SIZE = 32*1024;
	}

	internal class CommsDefaults
	{
		public const bool EXCHANGE_TRANSACTED_SENDS = false;
		public const bool EXCHANGE_EXPRESS_SENDS = false;
		public const bool FLUSH_RH_RECEIVE_WAIT = false;
	}
}
