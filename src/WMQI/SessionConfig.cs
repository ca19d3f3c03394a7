/*
 * Session constants: a message queue size of 1000, topic wildcard and separator characters, and
 * key strings for multicast properties. The wildcards appear in both string and char form, so
 * string and char code read their values from one place. Every multicast key string is the same as
 * the name of its constant.
 */
using System;
namespace IBM.XMS.WMQI
{
    internal struct SessionConfig 
    {
        /// <summary>
        /// The number 1000 is stored here as a fixed constant.
        /// </summary>
        public const int MAX_MESSAGE_QUEUE_SIZE = 1000;   
        /// <summary>
        /// String and char constants are paired: SUBTOPIC_MATCHMANY with SUBTOPIC_MATCHMANY_CHAR
        /// both hold '#', and SUBTOPIC_MATCHONE with SUBTOPIC_MATCHONE_CHAR both hold '+'.
        /// </summary>
        public const String SUBTOPIC_MATCHMANY = "#";
        public const String SUBTOPIC_MATCHONE = "+";
        /// <summary>
        /// The separator has only a char form, '/'.
        /// </summary>
        public const Char SUBTOPIC_SEPARATOR_CHAR = '/';
        public const Char SUBTOPIC_MATCHMANY_CHAR = '#';
        public const Char SUBTOPIC_MATCHONE_CHAR = '+';
        
        // Multicast message properties
        public const String MULTICAST = "MULTICAST";
        /// <summary>
        /// From here down, each value is the same text as its constant name, so MULTICAST_ENABLED
        /// holds "MULTICAST_ENABLED".
        /// </summary>
        public const String MULTICAST_ENABLED = "MULTICAST_ENABLED";
        public const String MULTICAST_DATA_PORT = "MULTICAST_DATA_PORT";
        public const String MULTICAST_LOG_ERROR_REPORTS  = "MULTICAST_LOG_ERROR_REPORTS";
        public const String MULTICAST_TRACING_LEVEL = "MULTICAST_TRACING_LEVEL";
        public const String MULTICAST_LOG_FILE = "MULTICAST_LOG_FILE";
        public const String MULTICAST_BACKOFF_TIME_MILLIS = "MULTICAST_BACKOFF_TIME_MILLIS";
        public const String MULTICAST_NACK_CHECK_PERIOD_MILLIS = "MULTICAST_NACK_CHECK_PERIOD_MILLIS";
        /// <summary>
        /// The unit is written into the key text itself: KBYTE here, MILLIS in the two keys above,
        /// and K_BYTES in MULTICAST_MAX_MEMORY_ALLOWED_K_BYTES.
        /// </summary>
        public const String MULTICAST_SOCKET_BUFFER_SIZE_KBYTE = "MULTICAST_SOCKET_BUFFER_SIZE_KBYTE";
        public const String MULTICAST_MULTICAST_INTERFACE = "MULTICAST_MULTICAST_INTERFACE";
        public const String MULTICAST_MULTICAST_IPV6INTERFACE = "MULTICAST_MULTICAST_IPV6INTERFACE";
        public const String MULTICAST_PACKET_BUFFERS = "MULTICAST_PACKET_BUFFERS";
        public const String MULTICAST_PROTOCOL_TYPE = "MULTICAST_PROTOCOL_TYPE";
        public const String MULTICAST_MAX_MEMORY_ALLOWED_K_BYTES = "MULTICAST_MAX_MEMORY_ALLOWED_K_BYTES";
    }
}
