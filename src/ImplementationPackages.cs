/*
 * Declares constants, enums, interfaces, a delegate and native-layout structs for a messaging
 * client across several namespaces, with no method bodies anywhere. The client namespaces define
 * message-class names, report-option and encoding bit values, property keys and lifecycle states.
 * The WMQ interfaces let a consumer reach its owner's connection handle, lock, queue cache and
 * counters. The comms namespaces declare channel and connection contracts with synchronous and
 * callback-driven I/O, transport metadata and multicast receiver and listener contracts. The SSL
 * namespace holds structs whose field order is the memory layout exchanged with native
 * certificate-chain functions.
 */
namespace IBM.XMS.Client.Impl
{
    /// <summary>
    /// Exposes a single Delete call for temporary destinations, so internal code can remove one
    /// through this interface alone.
    /// </summary>
    internal interface TemporaryDestinationInternal
    {
        void Delete();
    }

    /// <summary>
    /// Every member is a const, so C# copies each value into the assemblies that use it at build
    /// time; changing a value here requires those callers to be rebuilt.
    /// </summary>
    public struct XMSInternalConstants
    {
        /// <summary>
        /// XMSWMQC repeats these message-class strings with identical values, so a change in one
        /// struct leaves the other unchanged.
        /// </summary>
        public const string MESSAGE_CLASS_NONE = "XMS_MESSAGE_TYPE_BASE";

        public const string MESSAGE_CLASS_TEXT = "XMS_MESSAGE_TYPE_TEXT";

        public const string MESSAGE_CLASS_OBJECT = "XMS_MESSAGE_TYPE_OBJECT";

        public const string MESSAGE_CLASS_MAP = "XMS_MESSAGE_TYPE_MAP";

        public const string MESSAGE_CLASS_STREAM = "XMS_MESSAGE_TYPE_STREAM";

        public const string MESSAGE_CLASS_BYTES = "XMS_MESSAGE_TYPE_BYTES";

        public const int PSB_REPLY_DATA_MISSING = 1;

        public const string BLOCKED_DESTINATION = "blockedDestinationCode";

        /// <summary>
        /// Masks that pick one field out of an encoding word. With the WMQConstants native encoding
        /// 0x0222, 0x0222 &amp; 0x0F is 0x2, the reversed-integer flag, and 0x0222 &amp; 0x0F00 is
        /// 0x0200, the reversed IEEE float flag.
        /// </summary>
        public const int ENC_INTEGER_MASK = 0x0000000F;

        public const int ENC_FLOAT_MASK = 0x00000F00;

        /// <summary>
        /// These are plain strings, so the compiler does not check them against the types they
        /// name; renaming a named type must be mirrored here.
        /// </summary>
        public const string WPM_FACTORY_FACTORY = "IBM.XMS.Provider.WpmFactoryFactoryImpl";

        public const string WMQI_FACTORY_FACTORY = "IBM.XMS.Provider.WmqiFactoryFactoryImpl";

        public const string XMS_IMPL_ASSEMBLY = "IBM.XMS.Impl.XmsFactoryFactoryImpl";

        public const string XMS_UTIL_ASSEMBLY = "IBM.XMS.Util";

        public const string XMS_API_RESOURCE_BUNDLE = "IBM.XMS.NLS.XMSAPMessages";
    }
}
namespace IBM.XMS.Client.WMQ
{
    /// <summary>
    /// Passed to WmqConsumerOwner.OperationPerformed together with a syncpoint flag. ASYNCPUT is 0,
    /// so it is the value of an uninitialised Operation, not NONE.
    /// </summary>
    public enum Operation
    {
        ASYNCPUT,
        SYNCPUT,
        GET,
        NONE
    }

    /// <summary>
    /// Contract a consumer uses to reach its owner: the connection handle and its lock, the
    /// open-queue cache, async-service control, subscription bookkeeping and a close counter.
    /// </summary>
    public interface WmqConsumerOwner
    {
        void AddAsyncConsumer();
        /// <summary>
        /// The cache lookup takes the same four values, queue manager, queue name, selector and
        /// options, that the add stores alongside the handle.
        /// </summary>
        void AddQueueToCache(IBM.WMQ.Nmqi.Phobj phobj, string qmgrName, string queueName, string selector, int options);
        IBM.WMQ.Nmqi.Phobj GetQueueFromCache(string qmgrName, string queueName, string selector, int options);
        /// <summary>
        /// Removal is by handle rather than by the four key values, and the bool result reports the
        /// outcome to the caller.
        /// </summary>
        bool RemoveQueueFromCache(IBM.WMQ.Nmqi.Phobj phobj);
        bool IsAsyncRunning();
        void ResumeAsyncService();
        void SuspendAsyncService();
        bool IsSubscriptionInUse(string subscriptionName);
        void RemoveSubscription(string subscriptionName);
        void RemoveAsyncConsumer();
        void Stop();
        void Start();
        /// <summary>
        /// Reports each put or get with whether it ran under syncpoint.
        /// </summary>
        void OperationPerformed(Operation operation, bool syncpoint);
        byte[] ConnectionIdBytes { get; }
        /// <summary>
        /// Paired increment and decrement calls, with the current value readable through
        /// CloseCounter.
        /// </summary>
        void DecrementCloseCounter();
        void IncrementCloseCounter();
        int CloseCounter { get; }
        AcknowledgeMode AcknowledgeMode { get; }
        WmqConnection GetConnection();
        IBM.WMQ.Nmqi.Hconn Hconn { get; }
        object HconnLock { get; }
        IBM.WMQ.Nmqi.NmqiEnvironment NmqiEnvironment { get; }
        IBM.WMQ.Nmqi.NmqiMQ NmqiMQ { get; }
        bool Transacted { get; }
    }

    /// <summary>
    /// Trace message group and bundle names for the client layer.
    /// </summary>
    internal struct XMSTraceConstants
    {
        public const string MSG_GROUP_EXT = "XmsExternal";

        public const string MSG_BUNDLE_EXT = "IBM.XMS.CWSIAXMSMessages";

        public const string MSG_GROUP_INT = "WMQClient";

        public const string MSG_BUNDLE_INT = "IBM.XMS.CWSMQMessages";

        /// <summary>
        /// MSG_GROUP and MSG_BUNDLE alias the external pair, so code that uses them reports through
        /// the external group; pointing them at the internal pair switches every such caller at its
        /// next build.
        /// </summary>
        public const string MSG_GROUP = MSG_GROUP_EXT;

        public const string MSG_BUNDLE = MSG_BUNDLE_EXT;
    }
}
namespace IBM.XMS.Client.WMQ.Common
{
    /// <summary>
    /// Connection contract that also acts as a property context, adding creation and deletion of
    /// temporary destinations.
    /// </summary>
    public interface WmqCommonConnection : IBM.XMS.Provider.ProviderConnection, XmsPropertyContext, XmsReadablePropertyContext
    {
        /// <summary>
        /// destType is a plain int, so the interface itself places no limit on which values are
        /// passed.
        /// </summary>
        WmqDestination CreateTemporaryDestination(int destType, XmsPropertyContext propContext);
        void DeleteTemporaryDestination(WmqDestination dest);
    }

    /// <summary>
    /// Session contract that gives access to its connection and to the handle, environment and MQ
    /// objects it runs on.
    /// </summary>
    internal interface WmqCommonSession : IBM.XMS.Provider.ProviderSession, XmsPropertyContext, XmsReadablePropertyContext
    {
        WmqConnection GetConnection();
        IBM.WMQ.Nmqi.Hconn Hconn { get; }
        IBM.WMQ.Nmqi.NmqiEnvironment NmqiEnvironment { get; }
        IBM.WMQ.Nmqi.NmqiMQ NmqiMQ { get; }
    }
}
namespace IBM.XMS.Client.WMQ.Messages
{
    /// <summary>
    /// Persistence as an enum. Non-persistent is 0 here but WMQ_PER_NON in WMQConstants is 1, so a
    /// value of one numbering cannot be cast straight into the other.
    /// </summary>
    public enum WmqPersistenceType
    {
        /// <summary>
        /// Negative values sit outside the 0 to 2 range of real settings; Unknown and None are
        /// separate sentinels.
        /// </summary>
        Unknown = -3,
        None = -2,
        NonPersistent = 0,
        Persistent = 1,
        AS_Q_DEF = 2
    }
}
namespace IBM.XMS.Client.WMQ.MqV6Impl
{
    /// <summary>
    /// Single-method contract for work handed to a thread.
    /// </summary>
    internal interface IThreadRunnable
    {
        void Run();
    }

    /// <summary>
    /// Report-option flags, feedback codes, message-type bounds, property keys and encoding and
    /// persistence values.
    /// </summary>
    internal struct WMQConstants
    {
        /// <summary>
        /// Each richer level is a superset of the plainer one: 0x01000000, then 0x03000000, then
        /// 0x07000000. A value holding the full-data level also passes a test for the plain bit, so
        /// code must test the widest pattern first to tell levels apart.
        /// </summary>
        public const int MQRO_EXCEPTION = 0x01000000;

        public const int MQRO_EXCEPTION_WITH_DATA = 0x03000000;

        public const int MQRO_EXCEPTION_WITH_FULL_DATA = 0x07000000;

        /// <summary>
        /// Same superset pattern: 0x00200000, 0x00600000 and 0x00e00000 add one bit each.
        /// </summary>
        public const int MQRO_EXPIRATION = 0x00200000;

        public const int MQRO_EXPIRATION_WITH_DATA = 0x00600000;

        public const int MQRO_EXPIRATION_WITH_FULL_DATA = 0x00e00000;

        /// <summary>
        /// 0x100, 0x300 and 0x700 nest the same way in the low bits.
        /// </summary>
        public const int MQRO_COA = 0x00000100;

        public const int MQRO_COA_WITH_DATA = 0x00000300;

        public const int MQRO_COA_WITH_FULL_DATA = 0x00000700;

        /// <summary>
        /// 0x800, 0x1800 and 0x3800 nest in the bits just above the previous group, so the two
        /// groups never overlap.
        /// </summary>
        public const int MQRO_COD = 0x00000800;

        public const int MQRO_COD_WITH_DATA = 0x00001800;

        public const int MQRO_COD_WITH_FULL_DATA = 0x00003800;

        /// <summary>
        /// Zero-valued option; ANDing with it always yields zero, so it is chosen by leaving its
        /// counterpart bit, PASS_CORREL_ID (0x40), clear.
        /// </summary>
        public const int MQRO_COPY_MSG_ID_TO_CORREL_ID = 0x00000000;

        /// <summary>
        /// Independent single bits, 0x40 and 0x80, whose cleared state means the zero-valued
        /// alternatives beside them.
        /// </summary>
        public const int MQRO_PASS_CORREL_ID = 0x00000040;

        public const int MQRO_NEW_MSG_ID = 0x00000000;

        public const int MQRO_PASS_MSG_ID = 0x00000080;

        public const int MQRO_DEAD_LETTER_Q = 0x00000000;

        /// <summary>
        /// 0x08000000 set means discard; clear means the zero-valued dead-letter choice.
        /// </summary>
        public const int MQRO_DISCARD_MSG = 0x08000000;

        public const int MQRO_NONE = 0x00000000;

        /// <summary>
        /// Two separate low bits, 0x1 and 0x2, so both can be set at once.
        /// </summary>
        public const int MQRO_NAN = 0x00000002;

        public const int MQRO_PAN = 0x00000001;

        /// <summary>
        /// Feedback codes are plain integers rather than bit flags, so they are compared for
        /// equality, not masked.
        /// </summary>
        public const int MQFB_NONE = 0;

        public const int MQFB_EXPIRATION = 258;

        public const int MQFB_COA = 259;

        public const int MQFB_COD = 260;

        public const int MQFB_PAN = 275;

        public const int MQFB_NAN = 276;

        /// <summary>
        /// Message-type value used for reports.
        /// </summary>
        public const int MQMT_REPORT = 4;

        /// <summary>
        /// Inclusive bounds of an application range, 65536 to 999999999.
        /// </summary>
        public const int MQMT_APPL_FIRST = 65536;

        public const int MQMT_APPL_LAST = 999999999;

        /// <summary>
        /// Property-name keys; most use an XMSC_WMQ_ prefix.
        /// </summary>
        public const string WMQ_BROKER_CONTROLQ = "XMSC_WMQ_BROKER_CONTROLQ";

        public const string WMQ_BROKER_PUBQ = "XMSC_WMQ_BROKER_PUBQ";

        public const string WMQ_BROKER_QMGR = "XMSC_WMQ_BROKER_QMGR";

        public const string WMQ_BROKER_SUBQ = "XMSC_WMQ_BROKER_SUBQ";

        /// <summary>
        /// A few keys here are short lower- or mixed-case names without the prefix, so a lookup
        /// must use them exactly as written.
        /// </summary>
        public const string WMQ_BROKER_VERSION = "brokerVersion";

        public const string WMQ_CCSID = "CCSID";

        public const string WMQ_CHANNEL = "XMSC_WMQ_CHANNEL";

        public const string WMQ_CLEANUP_INTERVAL = "XMSC_WMQ_CLEANUP_INTERVAL";

        public const string WMQ_CONNECT_OPTIONS = "XMSC_WMQ_CONNECT_OPTIONS";

        public const string WMQ_CONNECTION_MODE = "XMSC_WMQ_CONNECTION_MODE";

        public const string WMQ_CONNECTION_TAG = "XMSC_WMQ_CONNECTION_TAG";

        public const string WMQ_FAIL_IF_QUIESCE = "failIfQuiesce";

        public const string WMQ_HEADER_COMP = "XMSC_WMQ_HEADER_COMP";

        public const string WMQ_HOST_NAME = "XMSC_WMQ_HOST_NAME";

        public const string WMQ_LOCAL_ADDRESS = "XMSC_WMQ_LOCAL_ADDRESS";

        public const string WMQ_MESSAGE_SELECTION = "XMSC_WMQ_MESSAGE_SELECTION";

        public const string WMQ_MSG_BATCH_SIZE = "XMSC_WMQ_MSG_BATCH_SIZE";

        public const string WMQ_PERSISTENCE = "persistence";

        public const string WMQ_POLLING_INTERVAL = "XMSC_WMQ_POLLING_INTERVAL";

        public const string WMQ_PORT = "XMSC_WMQ_PORT";

        public const string WMQ_PRIORITY = "priority";

        public const string WMQ_PUB_ACK_INTERVAL = "XMSC_WMQ_PUB_ACK_INTERVAL";

        public const string WMQ_QMGR_CCSID = "XMSC_WMQ_QMGR_CCSID";

        public const string WMQ_QUEUE_MANAGER = "XMSC_WMQ_QUEUE_MANAGER";

        public const string WMQ_RECEIVE_EXIT = "XMSC_WMQ_RECEIVE_EXIT";

        public const string WMQ_RECEIVE_EXIT_INIT = "XMSC_WMQ_RECEIVE_EXIT_INIT";

        public const string WMQ_SECURITY_EXIT = "XMSC_WMQ_SECURITY_EXIT";

        public const string WMQ_SECURITY_EXIT_INIT = "XMSC_WMQ_SECURITY_EXIT_INIT";

        public const string WMQ_SEND_EXIT = "XMSC_WMQ_SEND_EXIT";

        public const string WMQ_SEND_EXIT_INIT = "XMSC_WMQ_SEND_EXIT_INIT";

        /// <summary>
        /// The certificate-store setting has two further keys with _COL and _STR suffixes alongside
        /// the base key.
        /// </summary>
        public const string WMQ_SSL_CERT_STORES = "XMSC_WMQ_SSL_CERT_STORES";

        public const string WMQ_SSL_CERT_STORES_COL = "XMSC_WMQ_SSL_CERT_STORES_COL";

        public const string WMQ_SSL_CERT_STORES_STR = "XMSC_WMQ_SSL_CERT_STORES_STR";

        public const string WMQ_SSL_CIPHER_SPEC = "XMSC_WMQ_SSL_CIPHER_SPEC";

        public const string WMQ_SSL_CIPHER_SUITE = "XMSC_WMQ_SSL_CIPHER_SUITE";

        public const string WMQ_SSL_FIPS_REQUIRED = "XMSC_WMQ_SSL_FIPS_REQUIRED";

        public const string WMQ_SSL_KEY_REPOSITORY = "XMSC_WMQ_SSL_KEY_REPOSITORY";

        public const string WMQ_SSL_KEY_RESETCOUNT = "XMSC_WMQ_SSL_KEY_RESETCOUNT";

        public const string WMQ_SSL_PEER_NAME = "XMSC_WMQ_SSL_PEER_NAME";

        public const string WMQ_TEMP_Q_PREFIX = "XMSC_WMQ_TEMP_Q_PREFIX";

        public const string WMQ_TEMP_TOPIC_PREFIX = "XMSC_WMQ_TEMP_TOPIC_PREFIX";

        public const string WMQ_TEMPORARY_MODEL = "XMSC_WMQ_TEMPORARY_MODEL";

        public const string WMQ_RESCAN_INTERVAL = "XMSC_WMQ_RESCAN_INTERVAL";

        /// <summary>
        /// Integer, decimal and float encodings each have their own nibble: 0x000F, 0x00F0 and
        /// 0x0F00, so one of each can be ORed into a single word.
        /// </summary>
        public const int WMQ_ENCODING_INTEGER_NORMAL = 0x0001;

        public const int WMQ_ENCODING_INTEGER_REVERSED = 0x0002;

        public const int WMQ_ENCODING_DECIMAL_NORMAL = 0x0010;

        public const int WMQ_ENCODING_DECIMAL_REVERSED = 0x0020;

        public const int WMQ_ENCODING_FLOAT_IEEE_NORMAL = 0x0100;

        public const int WMQ_ENCODING_FLOAT_IEEE_REVERSED = 0x0200;

        public const int WMQ_ENCODING_FLOAT_S390 = 0x0300;

        /// <summary>
        /// Evaluates to 0x0002 | 0x0020 | 0x0200 = 0x0222, reversed order for all three fields.
        /// </summary>
        public const int WMQ_ENCODING_NATIVE = WMQ_ENCODING_INTEGER_REVERSED | WMQ_ENCODING_DECIMAL_REVERSED | WMQ_ENCODING_FLOAT_IEEE_REVERSED;

        /// <summary>
        /// Negative values are sentinels: -2 for the application and -1 for the queue definition;
        /// real settings run from 1 to 3.
        /// </summary>
        public const int WMQ_PER_APP = -2;

        public const int WMQ_PER_QDEF = -1;

        public const int WMQ_PER_NON = 1;

        public const int WMQ_PER_PER = 2;

        public const int WMQ_PER_NPHIGH = 3;

        /// <summary>
        /// -2 follows the same application sentinel, and 0 stands for unlimited, so a positive
        /// value is a real expiry.
        /// </summary>
        public const int WMQ_EXP_APP = -2;

        public const int WMQ_EXP_UNLIMITED = 0;

        /// <summary>
        /// Priority reuses the -2 and -1 sentinels of the persistence values above.
        /// </summary>
        public const int WMQ_PRI_APP = -2;

        public const int WMQ_PRI_QDEF = -1;
    }
    /// <summary>
    /// Started is 0, so a default WmqAsyncState reads as Started.
    /// </summary>
    internal enum WmqAsyncState
    {
        Started,
        Stopped,
        Closed
    }

    /// <summary>
    /// Browser lifecycle; Disconnected sits between Started and Closed.
    /// </summary>
    internal enum WmqQueueBrowserState
    {
        Started,
        Disconnected,
        Closed
    }

    /// <summary>
    /// Same order as WmqAsyncState, so Started is again the zero default.
    /// </summary>
    internal enum WmqSessionState
    {
        Started,
        Stopped,
        Closed
    }

    /// <summary>
    /// Order differs from the session and async enums: Stopped is 0 and Started is 1, so a default
    /// connection state is Stopped and numeric values must not be compared across these enums.
    /// </summary>
    public enum WmqV6ConnectionState
    {
        Stopped,
        Started,
        Closed
    }

    /// <summary>
    /// Client-wide constants: message-class names, encoding masks and short property codes.
    /// </summary>
    internal struct XMSWMQC
    {
        /// <summary>
        /// The string ends with a space, so text appended to it needs no extra separator.
        /// </summary>
        public const string XMS_WMQ_FORMAL_NAME = "Message Service Client .NET ";

        /// <summary>
        /// Same values as XMSInternalConstants, kept as separate constants in this struct.
        /// </summary>
        public const string MESSAGE_CLASS_NONE = "XMS_MESSAGE_TYPE_BASE";

        public const string MESSAGE_CLASS_TEXT = "XMS_MESSAGE_TYPE_TEXT";

        public const string MESSAGE_CLASS_OBJECT = "XMS_MESSAGE_TYPE_OBJECT";

        public const string MESSAGE_CLASS_MAP = "XMS_MESSAGE_TYPE_MAP";

        public const string MESSAGE_CLASS_STREAM = "XMS_MESSAGE_TYPE_STREAM";

        public const string MESSAGE_CLASS_BYTES = "XMS_MESSAGE_TYPE_BYTES";

        public const int PSB_REPLY_DATA_MISSING = 1;

        public const string BLOCKED_DESTINATION = "blockedDestinationCode";

        public const int ENC_INTEGER_MASK = 0x0000000F;

        public const int ENC_FLOAT_MASK = 0x00000F00;

        /// <summary>
        /// Short property codes; each one in this struct is distinct, so a new code must not reuse
        /// an existing one.
        /// </summary>
        public const string VERSION = "VER";

        public const string DESCRIPTION = "DESC";

        public const string TRANSPORT_TYPE = "TRAN";

        public const string QUEUE_MANAGER = "QMGR";

        public const string HOST_NAME = "HOST";

        public const string PORT = "PORT";

        public const string CHANNEL = "CHAN";

        public const string CCSID = "CCS";

        /// <summary>
        /// Exit settings pair a base code with an initialisation code formed by appending I.
        /// </summary>
        public const string RECEIVE_EXIT = "RCX";

        public const string RECEIVE_EXIT_INIT = "RCXI";

        public const string SECURITY_EXIT = "SCX";

        public const string SECURITY_EXIT_INIT = "SCXI";

        public const string SEND_EXIT = "SDX";

        public const string SEND_EXIT_INIT = "SDXI";

        public const string SYNCPOINT_ALL_GETS = "SPAG";

        public const string USE_CONN_POOLING = "UCP";

        public const string POLLING_INTERVAL = "PINT";

        public const string MSG_BATCH_SIZE = "MBS";

        public const string SSL_CIPHER_SUITE = "SCPHS";

        public const string SSL_PEER_NAME = "SPEER";

        public const string SSL_CERT_STORES = "SCRL";

        public const string FAIL_IF_QUIESCE = "FIQ";

        public const string RESCAN_INTERVAL = "RINT";

        public const string LOCAL_ADDRESS = "LA";

        public const string BROKER_CONTROL_QUEUE = "BCON";

        public const string BROKER_PUB_QUEUE = "BPUB";

        public const string BROKER_SUB_QUEUE = "BSUB";

        public const string BROKER_CCSUB_QUEUE = "CCSUB";

        public const string BROKER_QUEUE_MANAGER = "BQM";

        public const string BROKER_VERSION = "BVER";

        public const string MESSAGE_SELECTION = "MSEL";

        public const string PUB_ACK_INTERVAL = "PAI";

        public const string STATUS_REFRESH_INTERVAL = "SRI";

        public const string SUBSCRIPTION_STORE = "SUBST";

        public const string CLEANUP_LEVEL = "CL";

        public const string CLEANUP_INTERVAL = "CLINT";

        public const string CLONE_SUPPORT = "CLS";

        public const string SPARSE_SUBS = "SSUBS";

        public const string TEMPORARY_MODEL = "TM";

        public const string MESSAGE_RETENTION = "MRET";

        public const string TEMPQ_PREFIX = "TQPFX";

        /// <summary>
        /// Internal constants in an internal struct, so they are visible only within this assembly.
        /// </summary>
        internal const string ARM_CORRELATOR_PROPERTY = "JMS_IBM_ArmCorrelator";

        internal const string WAS_RM_CORRELATOR_PROPERTY = "JMS_IBM_RMCorrelator";
    }
}
namespace IBM.XMS.Comms
{
    /// <summary>
    /// Byte-level channel offering blocking calls and Begin/End asynchronous pairs, plus Restart
    /// and Close, and disposable.
    /// </summary>
    public interface IChannel : System.IDisposable
    {
        /// <summary>
        /// Follows the .NET Begin/End pattern: each Begin call returns an IAsyncResult that must be
        /// passed to the matching End call, which returns the byte count.
        /// </summary>
        System.IAsyncResult BeginSend(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state);
        int EndSend(System.IAsyncResult asyncResult);
        int Send(byte[] buffer, int offset, int count);
        System.IAsyncResult BeginReceive(byte[] buffer, int offset, int count, System.AsyncCallback callback, object state);
        int EndReceive(System.IAsyncResult asyncResult);
        int Receive(byte[] buffer, int offset, int count);
        /// <summary>
        /// Restart and Close are separate from Dispose on this contract.
        /// </summary>
        void Restart();
        void Close();
    }

    /// <summary>
    /// Buffer-level connection with callback-driven sends and receives, a single-buffer or
    /// buffer-array send, and blocking overloads returning a byte count.
    /// </summary>
    public interface IConnection : System.IDisposable
    {
        void Send(IBM.XMS.Util.IByteBuffer buffer, object state, IoCompletionCallback completionCallback);
        void Send(IBM.XMS.Util.IByteBuffer[] bufferList, object state, IoCompletionCallback completionCallback);
        int Send(IBM.XMS.Util.IByteBuffer buffer);
        /// <summary>
        /// partialFillCompletion is passed by the caller with each receive, alongside the state
        /// object and completion callback.
        /// </summary>
        void Receive(IBM.XMS.Util.IByteBuffer buffer, object state, bool partialFillCompletion, IoCompletionCallback completionCallback);
        int Receive(IBM.XMS.Util.IByteBuffer buffer);
        void Close();
    }

    /// <summary>
    /// Read-only description of a connection: its transport chain, direction, whether it is
    /// trusted, and whether SSL or HTTP tunnel channels are present.
    /// </summary>
    public interface IConnectionMetaData
    {
        TransportChain ChainName
        {
            get;
        }

        bool IsInbound
        {
            get;
        }

        bool ContainsSSLChannel();

        bool ContainsHTTPTunnelChannel();

        bool IsTrusted
        {
            get;
        }
    }

    /// <summary>
    /// Completion signature for IConnection's asynchronous calls: bytes moved, an exception, and a
    /// state object of the kind those calls accept.
    /// </summary>
    public delegate void IoCompletionCallback(int bytesTransferred, System.Exception ex, object state);

    /// <summary>
    /// Probe identifiers; each name pairs a method with a sequence number, and each maps to a
    /// distinct id string from XMS_COMMS_1 to XMS_COMMS_13, so a new probe needs the next unused
    /// number.
    /// </summary>
    internal struct ProbeIds
    {
        internal const string MulticastFactory_GetInstance_1 = "XMS_COMMS_1";

        internal const string HttpData_ParseHeader_1 = "XMS_COMMS_2";

        internal const string HttpTunnel_CreateSessionCookie_1 = "XMS_COMMS_3";

        internal const string HttpTunnel_ParseCookies_1 = "XMS_COMMS_4";

        internal const string HttpTunnel_ParseProperties_1 = "XMS_COMMS_5";

        internal const string HttpChannel_Send_1 = "XMS_COMMS_6";

        internal const string HttpChannel_Receive_1 = "XMS_COMMS_7";

        internal const string SocketChannelFactory_MakeSocket_1 = "XMS_COMMS_8";

        internal const string SocketChannelFactory_MakeSocket_2 = "XMS_COMMS_9";

        internal const string SocketChannelFactory_MakeSocket_3 = "XMS_COMMS_10";

        internal const string SecureSocketChannelFactory_MakeSecureSocket_1 = "XMS_COMMS_11";

        internal const string SecureSocketChannelFactory_MakeSecureSocket_2 = "XMS_COMMS_12";

        internal const string SecureSocketChannelFactory_MakeSecureSocket_3 = "XMS_COMMS_13";
    }

    /// <summary>
    /// Trace group and bundle for the comms layer.
    /// </summary>
    internal struct TraceConstants
    {
        internal const string MSG_GROUP           = "XmsComms";
        internal const string MSG_BUNDLE          = "IBM.XMS.CWSICMessages";
    }

    /// <summary>
    /// Backed by a byte, so values run from 0 to 4, and an unset TransportChain is Unspecified.
    /// </summary>
    public enum TransportChain : byte
    {
        Unspecified,
        TCP,
        SSL,
        HTTP,
        HTTPS
    }
}
namespace IBM.XMS.Comms.Channels
{
    /// <summary>
    /// Hooks over HTTP requests and responses: Adjust methods take a message, Digest methods take
    /// one as well, with the response digest also receiving the channel.
    /// </summary>
    internal interface HttpWatcher
    {
        void AdjustResponse(HttpResponse response);
        void AdjustRequest(HttpRequest request);
        void DigestResponse(HttpResponse response, IChannel channel);
        void DigestRequest(HttpRequest request);
        /// <summary>
        /// Read-only flag the watcher exposes about whether transmission continues.
        /// </summary>
        bool ContinueWithTransmission
        {
            get;
        }
    }
}
namespace IBM.XMS.Comms.Multicast
{
    /// <summary>
    /// Callback contract for a multicast receiver: one call per message and one when the receiver
    /// closes, with the exception passed in.
    /// </summary>
    public interface IMulticastReceiveListener
    {
        void OnMessage(IBM.XMS.Util.IByteBuffer message, IMulticastReceiver multicastReceiver);
        void Closed(IMulticastReceiver multicastReceiver, System.Exception exception);
    }

    /// <summary>
    /// Listeners are added and removed one at a time through register and deregister calls.
    /// </summary>
    public interface IMulticastReceiver
    {
        void RegisterListener(IMulticastReceiveListener multicastReceiveListener);
        void DeregisterListener(IMulticastReceiveListener multicastReceiveListener);
        void Close();
    }

    public interface IMulticastStreamReceiveListener
    {
        void OnMessage(string topic, IBM.XMS.Util.IByteBuffer message);
        void Closed(IMulticastReceiver multicastReceiver);
    }

    /// <summary>
    /// Topic-based receiver that also joins and leaves multicast groups by address string.
    /// </summary>
    public interface IMulticastStreamReceiver
    {
        bool RegisterTopic(MulticastTopic multicastTopic,
                    System.Net.IPAddress sourceAddress,
                    IMulticastStreamReceiveListener mmr,
                    bool isIPv6,
                    bool hasQop);

        /// <summary>
        /// Parameter order differs from RegisterTopic: listener first, then source, then topic, so
        /// arguments cannot be copied across unchanged.
        /// </summary>
        bool DeregisterTopic(IMulticastStreamReceiveListener mmr,
                     System.Net.IPAddress sourceAddress,
                     MulticastTopic multicastTopic,
                     bool isIPv6);

        void Close();

        /// <summary>
        /// Join returns a bool result while Leave returns nothing.
        /// </summary>
        bool JoinMulticastGroup(string groupAddress);
        void LeaveMulticastGroup(string groupAddress);
    }

    /// <summary>
    /// Configuration key names for multicast settings, plus a marker character.
    /// </summary>
    public struct MulticastConstants
    {
        public const string DataPort = "DataPort";
        public const string ProtocolType = "ProtocolType";
        public const string PacketBufferSizeBytes = "PacketBufferSizeBytes";
        public const string SocketBufferSizeKbytes = "SocketBufferSizeKbytes";
        public const string MulticastInterface = "MulticastInterface";
        public const string PacketBuffers = "PacketBuffers";
        public const string LogLevel = "LogLevel";
        public const string DebugLevel = "DebugLevel";
        public const string MaxMemoryAllowedKBytes = "MaxMemoryAllowedKBytes";
        public const string BackoffTimeMillis = "BackoffTimeMillis";
        public const char NONWILD_MARKER = '\u0001';
    }
}
namespace IBM.XMS.Comms.SSL
{
    /// <summary>
    /// Native certificate-chain context; C# lays struct fields out sequentially by default, so
    /// fields must stay in this order for marshalling to match the native structure.
    /// </summary>
    internal struct CERT_CHAIN_CONTEXT
    {
        /// <summary>
        /// Byte size of the structure, read by the native side per the platform convention for
        /// cbSize fields.
        /// </summary>
        public int cbSize;
        public CERT_TRUST_STATUS TrustStatus;
        public int cChain;
        /// <summary>
        /// nint is pointer-sized, 4 bytes in a 32-bit process and 8 in a 64-bit one, so the struct
        /// size changes with the process bitness.
        /// </summary>
        public nint rgpChain;
        public int cLowerQualityChainContext;
        public nint rgpLowerQualityChainContext;

        /// <summary>
        /// Marshals as a 4-byte Win32 BOOL rather than a 1-byte value, keeping later field offsets
        /// correct.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
        public bool fHasRevocationFreshnessTime;
        public int dwRevocationFreshnessTime;
    }

    /// <summary>
    /// One element of a simple chain, pointing to a certificate context and its revocation and
    /// usage data.
    /// </summary>
    internal struct CERT_CHAIN_ELEMENT
    {
        public int cbSize;
        public nint pCertContext;
        public CERT_TRUST_STATUS TrustStatus;
        public nint pRevocationInfo;
        public nint pIssuanceUsage;
        public nint pApplicationUsage;

        /// <summary>
        /// Marshalled as a pointer to a null-terminated UTF-16 string.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pwszExtendedErrorInfo;
    }

    /// <summary>
    /// Parameters for finding an issuer chain, including callback and argument pointers.
    /// </summary>
    internal struct CERT_CHAIN_FIND_ISSUER_PARA
    {
        public int cbSize;

        /// <summary>
        /// Marshalled as a pointer to a null-terminated ANSI string, unlike the UTF-16 strings in
        /// the other structs.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPStr)]
        public string pszUsageIdentifier;
        public int dwKeySpec;
        public int dwAcquirePrivateKeyFlags;
        public int cIssuer;
        public nint rgIssuer;
        public nint pfnFindCallback;
        public nint pvFindArg;
        public nint pdwIssuerChainIndex;
        public nint pdwIssuerElementIndex;
    }

    /// <summary>
    /// Input to chain policy verification: size, flags and an extra-parameter pointer.
    /// </summary>
    internal struct CERT_CHAIN_POLICY_PARA
    {
        public int cbSize;
        public int dwFlags;
        public nint pvExtraPolicyPara;
    }

    /// <summary>
    /// Output of policy verification; the error code and indexes locate the failing chain and
    /// element.
    /// </summary>
    internal struct CERT_CHAIN_POLICY_STATUS
    {
        public int cbSize;
        public int dwError;
        public int lChainIndex;
        public int lElementIndex;
        public nint pvExtraPolicyStatus;
    }

    /// <summary>
    /// Certificate context: encoded bytes pointer and length, info pointer and store handle.
    /// </summary>
    internal struct CERT_CONTEXT
    {
        public int dwCertEncodingType;
        public nint pbCertEncoded;
        public int cbCertEncoded;
        public nint pCertInfo;
        public nint hCertStore;
    }

    /// <summary>
    /// Usage list given as a count and a pointer to an array of identifier pointers.
    /// </summary>
    internal struct CERT_ENHKEY_USAGE
    {
        public int cUsageIdentifier;
        public nint rgpszUsageIdentifier;
    }

    /// <summary>
    /// Certificate fields in native order; uint is used for the version and extension count to
    /// match the unsigned native types.
    /// </summary>
    internal struct CERT_INFO
    {
        public uint dwVersion;
        public CRYPT_BLOB SerialNumber;
        public CRYPT_ALGORITHM_IDENTIFIER SignatureAlgorithm;
        public CRYPT_BLOB Issuer;
        public FILETIME NotBefore;
        public FILETIME NotAfter;
        public CRYPT_BLOB Subject;
        public CERT_PUBLIC_KEY_INFO SubjectPublicKeyInfo;
        public CRYPT_BIT_BLOB IssuerUniqueId;
        public CRYPT_BIT_BLOB SubjectUniqueId;
        public uint cExtension;
        public nint rgExtension;
    }

    /// <summary>
    /// Algorithm identifier followed by the public key bits.
    /// </summary>
    internal struct CERT_PUBLIC_KEY_INFO
    {
        public CRYPT_ALGORITHM_IDENTIFIER Algorithm;
        public CRYPT_BIT_BLOB PublicKey;
    }

    /// <summary>
    /// The private fields are never set from managed code but still occupy space, so the marshalled
    /// layout and size keep them.
    /// </summary>
    internal struct CERT_REVOCATION_INFO
    {
        public int cbSize;
        public int dwRevocationResult;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)]
        public string pszRevocationOid;
        private nint pvOidSpecificInfo;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
        private bool fHasFreshnessTime;
        private int dwFreshnessTime;
        private nint pCrlInfo;
    }

    /// <summary>
    /// One chain of elements: count and element pointer array, trust status and freshness data.
    /// </summary>
    internal struct CERT_SIMPLE_CHAIN
    {
        public int cbSize;
        public CERT_TRUST_STATUS TrustStatus;
        public int cElement;
        public nint rgpElement;
        public nint pTrustListInfo;

        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.Bool)]
        public bool fHasRevocationFreshnessTime;
        public int dwRevocationFreshnessTime;
    }

    /// <summary>
    /// Two status words, errors and information, embedded in several structs above.
    /// </summary>
    internal struct CERT_TRUST_STATUS
    {
        public int dwErrorStatus;
        public int dwInfoStatus;
    }

    /// <summary>
    /// Usage-match type plus an embedded usage list, laid out inline rather than by pointer.
    /// </summary>
    internal struct CERT_USAGE_MATCH
    {
        public int dwType;
        public CERT_ENHKEY_USAGE Usage;
    }
}
