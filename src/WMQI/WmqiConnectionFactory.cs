/*
 * Holds the WMQI client settings and the entry point for creating WMQI core connections.
 * BaseConfig starts from built-in defaults, and each named key in the IBM.XMS/WMQI configuration
 * section can override them when an instance is built. ClientConnectionImpl reads these values and
 * overwrites the version fields. WmqiConnectionFactory loads its concrete implementation by type
 * name once, in the static constructor; Instance then either returns that object or rethrows the
 * load failure.
 */
using System;
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Comms;

namespace IBM.XMS.WMQI
{
    internal class BaseConfig
    {
      /// <summary>
      /// Each instance field's initializer is the default value passed to ConfigMgr in the
      /// constructor.
      /// </summary>
      public bool multicastEnabled = true;
      public const int MAJOR_VERSION = 1;
      public const int MINOR_VERSION = 2;
      public const string SUBTOPIC_SEPARATOR = "/";
      public const char SUBTOPIC_MATCHMANY_CHARB = '#';
      public const char SUBTOPIC_MATCHONE_CHARB = '+';
      public const char SUBTOPIC_SEPARATOR_CHARB = '/';
      public const string CPID_SEPARATOR = "@";

      public const char NONWILD_MARKER = '\u0001';
   
      public const int DEFAULT_PRIORITY = 4;
      public const int CONTROL_PRIORITY = 40;
      /// <summary>
      /// Static initializers run in text order, so TOPIC_PREFIX_LENGTH and TEMP_TOPIC_PREFIX_LENGTH
      /// must stay below the strings they measure. A char joined to a string yields a string, so
      /// TEMP_TOPIC_PREFIX is NONWILD_MARKER, then TEMP, then a slash: six characters.
      /// EXTERNAL_TOPIC_PREFIX is $TOPIC/, which is seven.
      /// </summary>
      public static readonly string TEMP_TOPIC_PREFIX = BaseConfig.NONWILD_MARKER + "TEMP" + SUBTOPIC_SEPARATOR_CHARB;
      public static readonly string EXTERNAL_TOPIC_PREFIX = "$" + "TOPIC" + SUBTOPIC_SEPARATOR_CHARB;
      public static readonly int TOPIC_PREFIX_LENGTH = EXTERNAL_TOPIC_PREFIX.Length;
      public static readonly string EXTERNAL_TEMP_TOPIC_PREFIX = "$TEMP" + SUBTOPIC_SEPARATOR_CHARB;
      public static readonly int TEMP_TOPIC_PREFIX_LENGTH = TEMP_TOPIC_PREFIX.Length;
   
         
      private const string MULTICAST_ENABLED_NAME = "MulticastEnabled";

      public const string ENABLE_QOP_SECURITY_NAME = "EnableQopSecurity";
      public bool enableQopSecurity = false;

      private const string AUTH_TIMEOUT_NAME = "AuthTimeout";

      private const string EXPECTED_MESSAGE_SIZE_NAME       = "ExpectedMessageSize";
      private const string MAX_MESSAGE_SIZE_NAME            = "MaxMessageSize";
      private const string MESSAGE_SIZE_EXTRA_ALLOWANCE     = "MessageSizeExtraAllowance";
      /// <summary>
      /// authTimeout is handed to Security.Authorize during Connect.
      /// </summary>
      public long   authTimeout  = 10000;
      public int    expectedMessageSize  = 200;
      public int    maxMessageSize = 100000;
      public int    messageSizeExtraAllowance    = 500;
      
      private const string ENABLE_CLIENT_FLOW_CONTROL_NAME  = "EnableClientFlowControl";
      /// <summary>
      /// When false, AdvanceRecvWindow returns at once and never advertises window.
      /// </summary>
      public bool   enableClientFlowControl = false;
      private const string CLIENT_PING_INTERVAL_NAME        = "ClientPingInterval";
      private const string PING_TIMEOUT_MULTIPLE_NAME       = "PingTimeoutMultiple";
      private const string PING_MIN_NAME    = "PingMinSleepTime";

      public int clientPingInterval = 30000;
      public int pingTimeoutMultiple = 3;
      public int pingMinSleepTime = 100;
      
      /// <summary>
      /// Connect overwrites these with the version reported by the server before comparing them to
      /// the constants.
      /// </summary>
      public int majorVersion = MAJOR_VERSION;
      public int minorVersion = MINOR_VERSION;

      private string RTT_SECTION_NAME = "IBM.XMS/WMQI";
      
      /// <summary>
      /// Every setting is read here, with the field's initializer value passed as the default
      /// argument for its key.
      /// </summary>
      internal BaseConfig() 
      {
        multicastEnabled = ConfigMgr.ReadBoolean(RTT_SECTION_NAME, MULTICAST_ENABLED_NAME, multicastEnabled);
        enableQopSecurity = ConfigMgr.ReadBoolean(RTT_SECTION_NAME, ENABLE_QOP_SECURITY_NAME, enableQopSecurity);
        authTimeout = IBM.XMS.Util.ConfigMgr.ReadInt64 (RTT_SECTION_NAME, AUTH_TIMEOUT_NAME, authTimeout);
        expectedMessageSize = ConfigMgr.ReadInt32(RTT_SECTION_NAME, EXPECTED_MESSAGE_SIZE_NAME, expectedMessageSize);
        maxMessageSize = ConfigMgr.ReadInt32(RTT_SECTION_NAME, MAX_MESSAGE_SIZE_NAME, maxMessageSize);
        messageSizeExtraAllowance = ConfigMgr.ReadInt32(RTT_SECTION_NAME, MESSAGE_SIZE_EXTRA_ALLOWANCE, messageSizeExtraAllowance);
        enableClientFlowControl = ConfigMgr.ReadBoolean(RTT_SECTION_NAME, ENABLE_CLIENT_FLOW_CONTROL_NAME, enableClientFlowControl);
        clientPingInterval = ConfigMgr.ReadInt32(RTT_SECTION_NAME, CLIENT_PING_INTERVAL_NAME, clientPingInterval);
        pingTimeoutMultiple = ConfigMgr.ReadInt32(RTT_SECTION_NAME, PING_TIMEOUT_MULTIPLE_NAME, pingTimeoutMultiple);
        pingMinSleepTime = ConfigMgr.ReadInt32(RTT_SECTION_NAME, PING_MIN_NAME, pingMinSleepTime);
      }
    }
    /// <summary>
    /// An instance of this class is used to fetch ConnectionFactories.
    /// </summary>
    public abstract class WmqiConnectionFactory : ISICoreConnectionFactory
    {
        private const String CLIENT_FACTORY_IMPL = "IBM.XMS.WMQI.WmqiConnectionFactoryImpl";
        private static readonly TraceComponent tc = Tr.Register(typeof(WmqiConnectionFactory), "XmsWmqi", "IBM.XMS.CWSWIMessages");

        /// <summary>
        /// The static constructor sets exactly one of these two: the implementation object on
        /// success, or the exception on failure.
        /// </summary>
        private static readonly WmqiConnectionFactory instance_ = null;
        private static readonly Exception createException_ = null;
        
        /// <summary>
        /// Runs once, before the type is first used. Type.GetType with a name lacking an assembly
        /// searches the executing assembly and the core library. A missing type gives null, which
        /// makes Activator.CreateInstance throw; that exception is logged and stored rather than
        /// thrown, so the type still initializes.
        /// </summary>
        static WmqiConnectionFactory()
        {
          if(tc.EntryEnabled)
              Tr.Entry(tc,"static WmqiConnectionFactory");
          try
          {
              instance_ = (WmqiConnectionFactory) Activator.CreateInstance(Type.GetType(CLIENT_FACTORY_IMPL));
          }
          catch (Exception e)
          {            
              FFDCFilter.ProcessException(e, "IBM.XMS.WMQI.WmqiConnectionFactory.WmqiConnectionFactory", "XMS_WMQI_1");
              Tr.Error(tc, "EXCP_DURING_INIT_CWSIT0024", CLIENT_FACTORY_IMPL, e );
              createException_ = e;
          }   
          if(tc.EntryEnabled)
            Tr.Exit(tc, "static WmqiConnectionFactory");
        }
        
        /// <summary>
        /// CreateConnection provides a specialized SICoreConnection subclass. This
        /// connection (and any connections created from it) will be used with the WMQI
        /// formatting layer.
        /// </summary>
        /// <param name="credentials">The <c>Credentials</c> object associated with this connection.</param>
        /// <param name="connectionProperties">A SICoreConnectionProperties object that specifies
        /// all desired properties for the connection.</param>
        internal abstract ISICoreConnection CreateConnection(
            Credentials credentials, 
            SICoreConnectionProperties connectionProperties);

        /// <summary>
        /// If the implementation could not be created, every read throws the stored initialization
        /// exception.
        /// </summary>
        public static WmqiConnectionFactory Instance
        {
            get
            {
                if (null != instance_)
                {
                    return instance_;
                }
                // else
                throw createException_;
            }
        }

        /// <summary>
        /// Wraps the user name and password in a Credentials object and passes them, with the
        /// properties, to the implementation's abstract overload.
        /// </summary>
        public ISICoreConnection CreateConnection(
            String username, 
            String password, 
            SICoreConnectionProperties connectionProperties)
        {

            return CreateConnection(new Credentials(username, password), connectionProperties);
        }
    }
}
