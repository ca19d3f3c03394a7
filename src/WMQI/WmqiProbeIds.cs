/*
 * Probe id strings numbered from XMS_WMQI_1 to XMS_WMQI_7, one for each constant, and each
 * constant name pairs a class and method with a number.
 */
using System;
namespace IBM.XMS.WMQI
{
    internal struct WmqiProbeIds
    {
        internal const String WmqiConnectionFactory_WmqiConnectionFactory_1 = "XMS_WMQI_1";
        internal const String WmqiConnectionFactoryImpl_CreateConnection_1 = "XMS_WMQI_2";
        internal const String ClientConnectionImpl_Connect_1 = "XMS_WMQI_3";
        /// <summary>
        /// ConnectionMulticastSupport_OnMessage has two probes, with suffixes _1 and _2, which map
        /// to ids 4 and 5.
        /// </summary>
        internal const String ConnectionMulticastSupport_OnMessage_1 = "XMS_WMQI_4";
        internal const String ConnectionMulticastSupport_OnMessage_2 = "XMS_WMQI_5";
        internal const String RTTIncoming_HandleMessage_1 = "XMS_WMQI_6";
        internal const String SessionDispatcher_Run_1 = "XMS_WMQI_7";
    }
}
