using System.Collections;

using IBM.XMS.SIB.JFAP;

namespace IBM.XMS.SIB.Comms.Client
{
    /// <summary>
    /// Handshake properties used to handle communications negotiation.
    /// </summary>
    /// <remarks>
    /// <para>Contains the following properties:</para>
    /// <list type="bullet">
    /// <item>
    /// <term>majorVersion</term><description>The FAP protocol major version used.</description>
    /// </item>
    /// <item>
    /// <term>minorVersion</term><description>The FAP protocol minor version used.</description>
    /// </item>
    /// <item>
    /// <term>fapLevel</term><description>The FAP level supported by the ME.</description>
    /// </item>
    /// <item>
    /// <term>maxMessageSize</term><description>The maximum FAP message packet size that can be sent.</description>
    /// </item>
    /// <item>
    /// <term>receiverHeartbeatInterval</term><description>Frequency the receiver <b>expects</b> to receive heartbeats
    /// from the sender.</description>
    /// </item>
    /// <item>
    /// <term>senderHeartbeatInterval</term><description>Frequency the sender <b>should send</b> heartbeats to the receiver.</description>
    /// </item>
    /// </list>
    /// </remarks>
    internal class CATHandshakeProperties : IHandshakeProperties
    {
        /// <summary>
        /// The nine keys exceed this initial capacity; Hashtable grows as needed, so this is only a
        /// sizing hint.
        /// </summary>
        private const int HASHTABLE_CAPACITY = 8;
        private Hashtable hashTable_;
        /// <summary>
        /// Boxed enum keys compare by value, so each property always maps to the same slot.
        /// </summary>
        private enum Keys
        {
            MAJOR_VERSION = 1,
            MINOR_VERSION = 2,
            FAP_LEVEL = 3,
            MAX_MESSAGE_SIZE = 4,
            HEARTBEAT_INTERVAL = 5,
            SOURCE_ME_NAME = 6,
            CAPABILITIES = 7,
            MAX_TRANS_SIZE = 8,
            PRODUCT_ID = 9
        }
        
        /// <summary>
        /// No defaults are stored. Reading a value-type property before it is set unboxes null and
        /// throws NullReferenceException. SourceMEName returns null instead.
        /// </summary>
        public CATHandshakeProperties()
        {
            hashTable_ = new Hashtable(HASHTABLE_CAPACITY);
        }

        public short MinorVersion
        {
            get
            {
                // Unboxing needs the exact stored type. The setters store the property's own type,
                // so any other code writing to hashTable_ must do the same or the cast throws
                // InvalidCastException.
                return ((short)hashTable_[Keys.MINOR_VERSION]);
            }
            set
            {
                hashTable_[Keys.MINOR_VERSION] = value;
            }
        }

        public short MajorVersion
        {
            get
            {
                return ((short)hashTable_[Keys.MAJOR_VERSION]);
            }
            set
            {
                hashTable_[Keys.MAJOR_VERSION] = value;
            }
        }

        public short FAPLevel
        {
            get
            {
                return ((short)hashTable_[Keys.FAP_LEVEL]);
            }
            set
            {
                hashTable_[Keys.FAP_LEVEL] = value;
            }
        }

        /// <summary>
        /// Stored as long, so a boxed int written under this key would fail to unbox here.
        /// </summary>
        public long MaxMessageSize
        {
            get
            {
                return ((long)hashTable_[Keys.MAX_MESSAGE_SIZE]);
            }
            set
            {
                hashTable_[Keys.MAX_MESSAGE_SIZE] = value;
            }
        }

        public short HeartbeatInterval
        {
            get
            {
                return ((short)hashTable_[Keys.HEARTBEAT_INTERVAL]);
            }
            set
            {
                hashTable_[Keys.HEARTBEAT_INTERVAL] = value;
            }
        }

        public string SourceMEName
        {
            get
            {
                return (string)(hashTable_[Keys.SOURCE_ME_NAME]);
            }
            set
            {
                hashTable_[Keys.SOURCE_ME_NAME] = value;
            }
        }

        public short Capabilities
        {
            get
            {
                return (short)hashTable_[Keys.CAPABILITIES];
            }
            set
            {
                hashTable_[Keys.CAPABILITIES] = value;
            }
        }

        /// <summary>
        /// Stored as int, unlike MaxMessageSize which is long.
        /// </summary>
        public int MaxTransmissionSize
        {
            get
            {
                return (int)hashTable_[Keys.MAX_TRANS_SIZE];
            }
            set
            {
                hashTable_[Keys.MAX_TRANS_SIZE] = value;
            }
        }

        public ProductId ProductId 
        {
            get
            {
                return (ProductId)hashTable_[Keys.PRODUCT_ID];
            }
            set
            {
                hashTable_[Keys.PRODUCT_ID] = value;
            }
        }
    }
}
