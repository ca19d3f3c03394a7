/*
 * Exception thrown by the packet header readers when bytes fail checks such as eyecatcher, length,
 * priority or segment type.
 */
using System;

namespace IBM.XMS.SIB.JFAP.Packets
{
    internal class InvalidPacketHeaderException : System.Exception
    {
        public InvalidPacketHeaderException() { }

        public InvalidPacketHeaderException(string message)
            : base(message) { }

        public InvalidPacketHeaderException(string message, Exception innerException)
            : base(message, innerException) { }
    }
}
