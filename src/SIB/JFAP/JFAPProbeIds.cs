/*
 * Lists the probe identifiers that tag failure points in the JFAP layer. Each constant name joins
 * a class, a method and a sequence number within that method, and its string value carries a
 * distinct overall number from 1 to 39. Because the members are const strings, each value is
 * copied into the code that uses it when that code is compiled.
 */
using System;

using IBM.XMS.Util;

namespace IBM.XMS.SIB.JFAP
{
    internal class JFAPProbeIds
    {
        /// <summary>
        /// Ids 1 to 3 belong to CommsString methods; the suffix in the name restarts at 1 for each
        /// method, while the number in the value keeps counting.
        /// </summary>
        public const String CommsString_SetString_1 = "XMS_JFAP_1";
        public const String CommsString_SetBytes_1 = "XMS_JFAP_2";
        public const String CommsString_Validate_1 = "XMS_JFAP_3";
        /// <summary>
        /// Ids 4 to 9 cover plain and secure socket creation, with three probes each.
        /// </summary>
        public const String SocketChannelFactory_MakeSocket_1 = "XMS_JFAP_4";
        public const String SocketChannelFactory_MakeSocket_2 = "XMS_JFAP_5";
        public const String SocketChannelFactory_MakeSocket_3 = "XMS_JFAP_6";
        public const String SecureSocketChannelFactory_MakeSecureSocket_1 = "XMS_JFAP_7";
        public const String SecureSocketChannelFactory_MakeSecureSocket_2 = "XMS_JFAP_8";
        public const String SecureSocketChannelFactory_MakeSecureSocket_3 = "XMS_JFAP_9";
        /// <summary>
        /// Ids 10 to 17 belong to ConversationImpl, and 18 to 35 to JFAPConnection.
        /// </summary>
        public const String ConversationImpl_InitiateHandshaking_1 = "XMS_JFAP_10";
        public const String ConversationImpl_OnError_1 = "XMS_JFAP_11";
        public const String ConversationImpl_OnError_2 = "XMS_JFAP_12";
        public const String ConversationImpl_OnNewData_1 = "XMS_JFAP_13";
        public const String ConversationImpl_OnSendComplete_1 = "XMS_JFAP_14";
        public const String ConversationImpl_WakeupAllWithException_1 = "XMS_JFAP_15";
        public const String ConversationImpl_WakeupAllWithException_2 = "XMS_JFAP_16";
        public const String ConversationImpl_WakeupAllWithException_3 = "XMS_JFAP_17";
        public const String JFAPConnection_DispatchConversationDataPacket_1 = "XMS_JFAP_18";
        public const String JFAPConnection_Invalidate_1 = "XMS_JFAP_19";
        public const String JFAPConnection_NewConversation_1 = "XMS_JFAP_20";
        public const String JFAPConnection_NewConversation_2 = "XMS_JFAP_21";
        public const String JFAPConnection_NewConversation_3 = "XMS_JFAP_22";
        public const String JFAPConnection_NewConversation_4 = "XMS_JFAP_23";
        public const String JFAPConnection_NewConversation_5 = "XMS_JFAP_24";
        public const String JFAPConnection_PhysicalClose_1 = "XMS_JFAP_25";
        public const String JFAPConnection_PhysicalClose_2 = "XMS_JFAP_26";
        public const String JFAPConnection_PostReceive_1 = "XMS_JFAP_27";
        public const String JFAPConnection_ProcessHeartbeat_1 = "XMS_JFAP_28";
        public const String JFAPConnection_ProcessHeartbeat_2 = "XMS_JFAP_29";
        public const String JFAPConnection_ProcessMultiSegmentData_1 = "XMS_JFAP_30";
        public const String JFAPConnection_ProcessSegmentStart_1 = "XMS_JFAP_31";
        public const String JFAPConnection_ProcessSegmentStart_2 = "XMS_JFAP_32";
        public const String JFAPConnection_SendIoCompletionCallback_1 = "XMS_JFAP_33";
        public const String JFAPConnection_SendIoCompletionCallback_2 = "XMS_JFAP_34";
        public const String JFAPConnection_StartReceive_1 = "XMS_JFAP_35";
        /// <summary>
        /// After RequestTable's 36 and 37, number 38 goes back to JFAPConnection, so the overall
        /// numbers follow declaration order rather than class grouping; a new probe takes the next
        /// unused number, 40, to keep the values distinct.
        /// </summary>
        public const String RequestTable_Add_1 = "XMS_JFAP_36";
        public const String RequestTable_Add_2 = "XMS_JFAP_37";
        public const String JFAPConnection_SendHeartbeatRequest_1 = "XMS_JFAP_38";
        public const String Sender_Interlocked_DriveQueuedSends_1 = "XMS_JFAP_39";
    }
}
