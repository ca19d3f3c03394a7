// Stand-in for the RMM receiver library (com.ibm.rmm.receiver): the listener interfaces its users implement
// and the events it reports to them.
using System;
using System.Net;

namespace com.ibm.rmm.receiver
{
    public interface MessageListener
    {
        void onMessage(byte[] msg);
        void onEvent(Event e);
    }

    public interface StreamSelector
    {
        bool acceptStream(byte[] streamTag, int taglen, long streamId, IPAddress sourceAddr, int sourcePort);
    }

    public interface LogEventListener
    {
        void onDebugEvent(int msgKey, object[] parms, object caller, string module);
        void onLogEvent(int msgKey, object[] parms, Exception exception, string module);
    }

    public class Event
    {
        public const int StreamConnect = 1;
        public const int Gap = 2;
        public const int Reset = 3;
        public const int Close = 4;
        public const int WriteBufferOverflow = 5;

        private readonly int type_;
        private readonly string description_;
        private readonly IPEndPoint source_;
        private readonly int intField_;
        private readonly string streamTag_;

        internal Event(int type, string description, IPEndPoint source, int intField, string streamTag)
        {
            type_ = type;
            description_ = description;
            source_ = source;
            intField_ = intField;
            streamTag_ = streamTag;
        }

        public int getType()
        {
            return type_;
        }

        public string getDescription()
        {
            return description_;
        }

        public IPAddress getSourceAddress()
        {
            return source_.Address;
        }

        public int getSourcePort()
        {
            return source_.Port;
        }

        public int getIntField()
        {
            return intField_;
        }

        public string getStreamTag()
        {
            return streamTag_;
        }

        public override string ToString()
        {
            return description_ + " (stream " + streamTag_ + " from " + source_ + ")";
        }
    }
}
