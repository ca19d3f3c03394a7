/*
 * Pairs a long value with an 8-byte uuid as an immutable key for a message. Two handles are equal
 * when both parts are equal, and the hash combines both parts, so handles can key a Hashtable.
 */
using IBM.XMS.Core;
using IBM.XMS.Util;

namespace IBM.XMS.Formats.MFP
{
    /// <summary>
    /// Identifies a message on the messaging engine that holds it: the system message value
    /// and the uuid of the messaging engine that assigned it.
    /// </summary>
    public class JsMessageHandle : SIMessageHandle
    {
        private long systemMessageValue_;
        private SIBUuid8 systemMessageSourceUuid_;

        public JsMessageHandle(long systemMessageValue, SIBUuid8 systemMessageSourceUuid)
        {
            systemMessageValue_ = systemMessageValue;
            systemMessageSourceUuid_ = systemMessageSourceUuid;
        }

        public long SystemMessageValue
        {
            get { return systemMessageValue_; }
        }

        public SIBUuid8 SystemMessageSourceUuid
        {
            get { return systemMessageSourceUuid_; }
        }

        public override bool Equals(object obj)
        {
            JsMessageHandle other = obj as JsMessageHandle;
            return other != null && other.systemMessageValue_ == systemMessageValue_
                && other.systemMessageSourceUuid_.Equals(systemMessageSourceUuid_);
        }

        public override int GetHashCode()
        {
            // XOR of the two hashes keeps equal handles hashing alike, as Equals requires.
            return systemMessageValue_.GetHashCode() ^ systemMessageSourceUuid_.GetHashCode();
        }

        public override string ToString()
        {
            // Uuid first, then the value: a value of 42 gives the uuid text followed by _42.
            return systemMessageSourceUuid_ + "_" + systemMessageValue_;
        }
    }
}
