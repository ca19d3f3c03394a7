/*
 * Holds the names of connection factory and connection properties as string constants, grouped by
 * connection type, together with the integer values some of those properties take. Because the
 * fields are const, their values are compiled into the code that uses them, so changing one
 * requires recompiling that code.
 */
namespace IBM.XMS
{
    /// <summary>
    /// XMS constants: property names and their values.
    /// </summary>
    public sealed class XMSC
    {
        /// <summary>
        /// Private, so the class is used only for its constants.
        /// </summary>
        private XMSC()
        {
        }

        #region General
        public const int I_ZERO = 0;
        public const int I_ONE = 1;
        public const int ONE_THOUSAND = 1000;
        #endregion

        #region Connection types
        public const string CONNECTION_TYPE = "XMSC_CONNECTION_TYPE";
        /// <summary>
        /// The values taken by CONNECTION_TYPE, one for each connection type.
        /// </summary>
        public const int CT_WMQ = 1;
        public const int CT_RTT = 2;
        public const int CT_WPM = 3;
        #endregion

        #region Connection factory properties
        public const string USERID = "XMSC_USERID";
        public const string PASSWORD = "XMSC_PASSWORD";
        public const string CLIENT_ID = "XMSC_CLIENT_ID";
        #endregion

        #region WPM connection factory properties
        /// <summary>
        /// Some property names, such as this one, CCSID, receiveCCSID and receiveConversion, have
        /// no XMSC_ prefix.
        /// </summary>
        public const string WPM_BUS_NAME = "busName";
        public const string WPM_PROVIDER_ENDPOINTS = "XMSC_WPM_PROVIDER_ENDPOINTS";
        public const string WPM_TARGET_TRANSPORT_CHAIN = "XMSC_WPM_TARGET_TRANSPORT_CHAIN";
        public const string WPM_TARGET_SIGNIFICANCE = "XMSC_WPM_TARGET_SIGNIFICANCE";
        public const string WPM_TARGET_TYPE = "XMSC_WPM_TARGET_TYPE";
        public const string WPM_TARGET_GROUP = "XMSC_WPM_TARGET_GROUP";
        public const string WPM_CONNECTION_PROXIMITY = "XMSC_WPM_CONNECTION_PROXIMITY";
        public const string WPM_LOCAL_ADDRESS = "XMSC_WPM_LOCAL_ADDRESS";
        public const string WPM_SSL_CIPHER_SUITE = "XMSC_WPM_SSL_CIPHER_SUITE";
        public const string WPM_SSL_KEYRING_LABEL = "XMSC_WPM_SSL_KEYRING_LABEL";
        public const string WPM_MULTICAST_INTERFACE = "XMSC_WPM_MULTICAST_INTERFACE";
        public const string WPM_NON_PERSISTENT_MAP = "XMSC_WPM_NON_PERSISTENT_MAP";
        public const string WPM_PERSISTENT_MAP = "XMSC_WPM_PERSISTENT_MAP";
        #endregion

        #region RTT connection factory properties
        public const string RTT_CONNECTION_PROTOCOL = "XMSC_RTT_CONNECTION_PROTOCOL";
        /// <summary>
        /// The only value defined here for RTT_CONNECTION_PROTOCOL.
        /// </summary>
        public const int RTT_CP_TCP = 1;
        public const string RTT_HOST_NAME = "XMSC_RTT_HOST_NAME";
        public const string RTT_PORT = "XMSC_RTT_PORT";
        public const string RTT_LOCAL_ADDRESS = "XMSC_RTT_LOCAL_ADDRESS";
        public const string RTT_BROKER_PING_INTERVAL = "XMSC_RTT_BROKER_PING_INTERVAL";
        #endregion

        #region WMQ properties
        public const string CCSID = "CCSID";
        public const string WMQ_HOST_NAME = "XMSC_WMQ_HOST_NAME";
        public const string WMQ_PORT = "XMSC_WMQ_PORT";
        public const string WMQ_QUEUE_MANAGER = "XMSC_WMQ_QUEUE_MANAGER";
        public const string WMQ_CONNECTION_MODE = "XMSC_WMQ_CONNECTION_MODE";
        public const string WMQ_PROVIDER_VERSION = "XMSC_WMQ_PROVIDER_VERSION";
        public const string WMQ_RECEIVE_CCSID = "receiveCCSID";
        /// <summary>
        /// A value of WMQ_RECEIVE_CCSID.
        /// </summary>
        public const int WMQ_RECEIVE_CCSID_JVM_DEFAULT = 0;
        public const string WMQ_RECEIVE_CONVERSION = "receiveConversion";
        /// <summary>
        /// The two values defined here for WMQ_RECEIVE_CONVERSION.
        /// </summary>
        public const int WMQ_RECEIVE_CONVERSION_CLIENT_MSG = 1;
        public const int WMQ_RECEIVE_CONVERSION_QMGR = 2;
        #endregion
    }
}
