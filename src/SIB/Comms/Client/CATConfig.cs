namespace IBM.XMS.SIB.Comms.Client
{
    using IBM.XMS.Util;

    /// <summary>
    /// Reads comms tuning values from the "IBM.XMS/Comms" section. Each getter takes its default
    /// from the caller.
    /// </summary>
    class CATConfig
    {
        private const string COMMS_SECTION_NAME = "IBM.XMS/Comms";
        private const string HIGH_QUEUE_BYTES_NAME = "HighQueueBytes";
        private const string LOW_QUEUE_BYTES_FACTOR_NAME = "LowQueueBytesFactor";
        private const string HIGH_QUEUE_BYTES_MAX_NAME = "HighQueueBytesMax";
        private const string HIGH_QUEUE_BYTES_THRESHOLD_NAME = "HighQueueBytesThreshold";
        private const string HIGH_QUEUE_BYTES_TIMEOUT_NAME = "HighQueueBytesTimeout";
        private const string FLUSH_RH_RECV_WAIT_KEY = "ForceRHRecvWithWaitFlush";

        /// <summary>
        /// The default value for the high queue bytes
        /// </summary>
        public const int HIGH_QUEUE_BYTES = 102400;

        /// <summary>
        /// The default value for the low queue bytes as a factor of the high
        /// value.
        /// </summary>
        public const double LOW_QUEUE_BYTES_FACTOR = 0.5;

        /// <summary>
        /// The default value for the high queue bytes threshold
        /// </summary>
        public const int HIGH_QUEUE_THRESHOLD = 0;

        /// <summary>
        /// The default value for the high queue bytes max
        /// </summary>
        public const int HIGH_QUEUE_BYTES_MAX = 10240000;

        /// <summary>
        /// The default value for the high queue bytes timeout
        /// </summary>
        public const int HIGH_QUEUE_BYTES_TIMEOUT = 2000;

        internal static int GetHighQueueBytes(int defaultValue)
        {
            // This passes 0 as the bound to ReadInt32GreaterThan. The max and timeout settings use
            // the same bound.
            return ConfigMgr.ReadInt32GreaterThan(COMMS_SECTION_NAME,
                                                  HIGH_QUEUE_BYTES_NAME,
                                                  0, defaultValue);
        }

        /// <summary>
        /// The factor scales the high value. With the defaults, low queue bytes are 102400 * 0.5 =
        /// 51200.
        /// </summary>
        internal static double GetLowQueueBytesFactor(double defaultValue)
        {
            // Unlike the integer settings, the factor is read with no bound.
            return ConfigMgr.ReadDouble(COMMS_SECTION_NAME,
                                        LOW_QUEUE_BYTES_FACTOR_NAME,
                                        defaultValue);
        }

        internal static int GetHighQueueBytesMax(int defaultValue)
        {
            return ConfigMgr.ReadInt32GreaterThan(COMMS_SECTION_NAME,
                                                  HIGH_QUEUE_BYTES_MAX_NAME,
                                                  0, defaultValue);
        }

        internal static int GetHighQueueBytesThreshold(int defaultValue)
        {
            // This is read without the bound used for the other integers, so no bound here
            // excludes the default threshold of 0.
            return ConfigMgr.ReadInt32(COMMS_SECTION_NAME,
                                       HIGH_QUEUE_BYTES_THRESHOLD_NAME,
                                       defaultValue);
        }

        internal static int GetHighQueueBytesTimeout(int defaultValue)
        {
            return ConfigMgr.ReadInt32GreaterThan(COMMS_SECTION_NAME,
                                                  HIGH_QUEUE_BYTES_TIMEOUT_NAME,
                                                  0, defaultValue);
        }

        internal static bool GetFlushReceiveWait(bool defaultValue)
        {
            return ConfigMgr.ReadBoolean(COMMS_SECTION_NAME,
                                         FLUSH_RH_RECV_WAIT_KEY,
                                         defaultValue);
        }
    }
}
