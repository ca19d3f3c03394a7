using System;

using CT_WMQ = IBM.XMS.Client.WMQ;
using IBM.XMS.Util;

namespace IBM.XMS.Client.WMQ
{
    /// <summary>
    /// Probe id constants for the WMQ client classes. Each value is a string of the form "XMS_WMQ_"
    /// plus a suffix, and every value in this class is distinct, so one id always points back to
    /// exactly one probe point.
    /// </summary>
    internal sealed class XMSProbeIds
    {
        //
        // WmqSession class probe ids
        //
        // 
        // XMS_WMQ_100:
        // Ensures that the QmgrName is not null
        internal const String WmqSession_CheckNonNullQueueManager_1 = "XMS_WMQ_100";

        //
        // XMS_WMQ_105:
        // Broker-State = 
        internal const String WmqSession_GetBrokerResponse_1 = "XMS_WMQ_105";

        //
        // XMS_WMQ_106:
        // PCF Error = 
        internal const String WmqSession_GetBrokerResponse_2 = "XMS_WMQ_106";

        //
        // XMS_WMQ_110:
        // Error while committing transaction tranId = 
        internal const String WmqSession_CommitTransaction_1 = "XMS_WMQ_110";

        //
        // XMS_WMQ_115:
        // Error while rolling back transaction tranId = 
        internal const String WmqSession_RollbackTransaction_1 = "XMS_WMQ_115";


        //
        // WmqSubscriptionEngine class probe ids
        //
        // 
        // XMS_WMQ_125:
        // Invalid destintion type
        internal const String WmqSubscriptionEngine_OpenSubscription_1 = "XMS_WMQ_125";

        // 
        // XMS_WMQ_130:
        // Invalid destintion type
        internal const String WmqSubscriptionEngine_OpenSubscriberQueue_1 = "XMS_WMQ_130";

        // 
        // XMS_WMQ_135:
        // Unexpected error from mqsubrq()
        internal const String WmqSubscriptionEngine_OpenDurableSubscription_1 = "XMS_WMQ_135";

        // 
        // XMS_WMQ_140:
        // Unexpected error from mqsubrq() when performing unsubscribe
        internal const String WmqSubscriptionEngine_DurableUnsubscribe_1 = "XMS_WMQ_140";

        //
        // WmqCleanupHandle class probe ids
        //
        // 
        // XMS_WMQ_200:
        // sessionID=    byteArrayReference=     handleReference=
        internal const String WmqCleanupHandle_CreateCleanUpHandle_1 = "XMS_WMQ_200";

        //
        // WmqMessageConsumer class probe ids
        // 
        // Beginning constructor used by receiveNoWaitInternal and receiveNoWaitWT
        // XMS_WMQ_202:
        // WmqMessageConsumer(this=..., fromQueueNode=..., selector=..., causeSubDest=..., noLocal=..., messageListener=..., sessionAckMode=...) (.NET)
        internal const String WmqMessageConsumer_WmqMessageConsumer_1 = "XMS_WMQ_202";

        //
        // Beginning constructor used by createConsumer
        // XMS_WMQ_203:
        // WmqMessageConsumer(this=..., fromQueue=..., selector=..., parent=..., causeSubDest=..., noLocal=..., queueReceivingMonitor=..., improvedRecieveWithWait=..., properties=..., connectionDefaultAsyncConsumed=..., connectionDefaultSyncConsumed=..., sessionAckMode=...) (.NET)
        internal const String WmqMessageConsumer_WmqMessageConsumer_2 = "XMS_WMQ_203";

        //
        // Beginning constructor used by createDurableConsumer
        // XMS_WMQ_204:
        // WmqMessageConsumer(this=..., cachedDurSubReference=..., selector=...) (.NET)
        internal const String WmqMessageConsumer_WmqMessageConsumer_3 = "XMS_WMQ_204";

        //
        // Beginning constructor used by MQMDBMessageConsumer
        // XMS_WMQ_205:
        // WmqMessageConsumer(this=..., cachedDurSubReference=..., selector=..., messageCreationArgs=...) (.NET)
        internal const String WmqMessageConsumer_WmqMessageConsumer_4 = "XMS_WMQ_205";

        //
        // Beginning of the generic constructor
        // XMS_WMQ_206:
        // this=..., fromQueue=..., fromDest=..., messageSelectorString=..., parent=..., causeSubDest=..., noLocal=..., queueReceivingMonitor=..., isImprovedReceiveWithWait=..., connectionDefaultAsyncConsumed=..., connectionDefaultSyncConsumed=..., sessionAckMode=..., cachedDurSubReference=..., properties=..., messageCreationArgs=...(.NET)
        internal const String WmqMessageConsumer_WmqMessageConsumer_5 = "XMS_WMQ_206";

        //
        // Middle part of the generic constructor
        // XMS_WMQ_207:
        // Started work with fromQueue != NULL, fromDest = 
        internal const String WmqMessageConsumer_WmqMessageConsumer_6 = "XMS_WMQ_207";

        //
        // End of the generic constructor
        // XMS_WMQ_208:
        // Completing work with isAsynchConsumed = 
        internal const String WmqMessageConsumer_WmqMessageConsumer_7 = "XMS_WMQ_208";


        //
        // Class WmqBytesMessage probe ids
        //
        // 
        // XMS_WMQ_300:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.readDouble()
        internal const String WmqBytesMessage_ReadDouble_1 = "XMS_WMQ_300";

        // 
        // XMS_WMQ_301:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.readUTF()
        internal const String WmqBytesMessage_ReadUTF_1 = "XMS_WMQ_301";

        //
        // XMS_WMQ_302:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeByte(byte value)
        internal const String WmqBytesMessage_WriteByte_1 = "XMS_WMQ_302";

        // 
        // XMS_WMQ_303:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeByte(int value)
        internal const String WmqBytesMessage_WriteByte_2 = "XMS_WMQ_303";

        //
        // XMS_WMQ_304:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeBytes(byte[] value)
        internal const String WmqBytesMessage_WriteBytes_1 = "XMS_WMQ_304";

        //
        // XMS_WMQ_305:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeBytes(byte[] value, int offset, int length)
        internal const String WmqBytesMessage_WriteBytes_2 = "XMS_WMQ_305";

        //
        // XMS_WMQ_306:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeChar(char value)
        internal const String WmqBytesMessage_WriteChar_1 = "XMS_WMQ_306";

        //
        // XMS_WMQ_307
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeChar(int value)
        internal const String WmqBytesMessage_WriteChar_2 = "XMS_WMQ_307";

        //
        // XMS_WMQ_308:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeDouble(double value)
        internal const String WmqBytesMessage_WriteDouble_1 = "XMS_WMQ_308";

        //
        // XMS_WMQ_309:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeDouble(byte[] value)
        internal const String WmqBytesMessage_WriteDouble_2 = "XMS_WMQ_309";

        //
        // XMS_WMQ_310:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeFloat(float value).
        internal const String WmqBytesMessage_WriteFloat_1 = "XMS_WMQ_310";

        //
        // XMS_WMQ_311:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeFloat(int value).
        internal const String WmqBytesMessage_WriteFloat_2 = "XMS_WMQ_311";

        //
        // XMS_WMQ_312:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeInt(int value)
        internal const String WmqBytesMessage_WriteInt_1 = "XMS_WMQ_312";

        //
        // XMS_WMQ_313:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeInt(int value)
        internal const String WmqBytesMessage_WriteInt_2 = "XMS_WMQ_313";

        //
        // XMS_WMQ_314:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeLong(long value)
        internal const String WmqBytesMessage_WriteLong_1 = "XMS_WMQ_314";

        //
        // XMS_WMQ_315:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeLong(byte[] value)
        internal const String WmqBytesMessage_WriteLong_2 = "XMS_WMQ_315";

        //
        // XMS_WMQ_316:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeShort(short value)
        internal const String WmqBytesMessage_WriteShort_1 = "XMS_WMQ_316";

        //
        // XMS_WMQ_317:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeShort(int value)
        internal const String WmqBytesMessage_WriteShort_2 = "XMS_WMQ_317";

        //
        // XMS_WMQ_318:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeUTF(string value)
        internal const String WmqBytesMessage_WriteUTF_1 = "XMS_WMQ_318";

        //
        // XMS_WMQ_319:
        // IBM.XMS.Client.WMQ.WmqBytesMessage.writeUTF(byte[] value)
        internal const String WmqBytesMessage_WriteUTF_2 = "XMS_WMQ_319";

        //
        // XMS_WMQ_320:
        // Buffer too small: failed at offset = 
        internal const String WmqBytesMessage_ExportBody_1 = "XMS_WMQ_320";

        //
        // WmqObjectMessage class probe ids
        //
        //
        // XMS_WMQ_350: Unable to deserialize serializable object
        internal const String WmqObjectMessage_get_Object_1 = "XMS_WMQ_350";

        // 
        // XMS_WMQ_351: Unable to serialize serializable object
        internal const String WmqObjectMessage_set_Object_1 = "XMS_WMQ_351";

        //
        // XMS_WMQ_400: Invalid BYTE format in MapMessage
        internal const String WmqMapMessage_ImportBody_1 = "XMS_WMQ_400";


        //
        // WmqStreamMessage class probe ids
        //
        // 
        // XMS_WMQ_450: Message body has been exported...
        internal const String WmqStreamMessage_ImportBody_1 = "XMS_WMQ_450";
            
        // 
        // XMS_WMQ_451: Message body is empty...
        internal const String WmqStreamMessage_ReadField_1 = "XMS_WMQ_451";

        // 
        // XMS_WMQ_452: Field is empty...
        internal const String WmqStreamMessage_ReadField_2 = "XMS_WMQ_452";
        
        // 
        // WmqCleanup class probe ids
        //
        // XMS_WMQ_500
        internal const String WmqCleanup_PerformCleanup_1 = "XMS_WMQ_500";

        // 
        // XmsErrUtil
        // XMS_WMQ_E1:
        // IBM.XMS.Client.WMQ.XMSErrUtil.NewException(..)
        internal const String XmsErrUtil_NewException_1 = "XMS_WMQ_E1";
    }
}
