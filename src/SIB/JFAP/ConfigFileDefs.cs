/*
 * Reads JFAP and comms settings from the IBM.XMS/JFAP and IBM.XMS/Comms configuration sections
 * through ConfigMgr. Each getter except the service port passes along the caller's default.
 */
using System;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP
	{

	/// <summary>
	/// Implementation of a subset of the configuration parameters
	/// available in the .NET client.
	/// </summary>
	internal sealed class ConfigFileDefs
	{
		private const string JFAP_SECTION_NAME = "IBM.XMS/JFAP";
		private const string COMMS_SECTION_NAME = "IBM.XMS/Comms";

		private const string HEARTBEAT_VALUE_NAME = "HeartBeatInterval";
		private const string HIGH_QUEUE_VALUE_NAME = "HighQueueBytes";
		private const string COMMS_SERVICE_UTIL_PORT_NAME = "ServicePort";
		private const string EXCHANGE_TRANSACTED_SENDS_NAME = "ForceTransactedSendExchange";
		private const string EXCHANGE_EXPRESS_SENDS_NAME = "ForceExpressSendExchange";

		public static Int16 GetHeartBeatInterval(Int16 defaultValue)
		{
			// Uses the inclusive GreaterThanOrEqualTo reader with bound 0, whereas
			// GetHighQueueBytes uses the GreaterThan reader with bound 0.
			return ConfigMgr.ReadInt16GreaterThanOrEqualTo(JFAP_SECTION_NAME, HEARTBEAT_VALUE_NAME, 0, defaultValue);
		}

		public static Int32 GetHighQueueBytes(Int32 defaultValue)
		{
			return ConfigMgr.ReadInt32GreaterThan(JFAP_SECTION_NAME, HIGH_QUEUE_VALUE_NAME, 0, defaultValue);
		}

		public static String GetServiceUtilPort()
		{
			// No default is passed for the service port string.
			return ConfigMgr.ReadString(COMMS_SECTION_NAME, COMMS_SERVICE_UTIL_PORT_NAME);
		}

		public static bool GetExchangeTransactedSends(bool defaultValue)
		{
			// Both Force*Exchange keys are read from the Comms section, not the JFAP section.
			return ConfigMgr.ReadBoolean(COMMS_SECTION_NAME, EXCHANGE_TRANSACTED_SENDS_NAME, defaultValue);
		}

		public static bool GetExchangeExpressSends(bool defaultValue)
		{
			return ConfigMgr.ReadBoolean(COMMS_SECTION_NAME, EXCHANGE_EXPRESS_SENDS_NAME, defaultValue);
		}
	}
}
