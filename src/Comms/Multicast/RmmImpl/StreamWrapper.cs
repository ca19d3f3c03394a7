/*
 * Identifies a multicast stream by group address, stream id, reliability and data port, with
 * equality and hashing both taken from its ToString text.
 */
using System;
using IBM.XMS.Util;
using IBM.XMS.Comms.Trm;
using com.ibm.rmm.receiver;

namespace IBM.XMS.Comms.Multicast.RmmImpl
{

   /// <summary> Identifies a multicast stream by its group address, stream id, reliability and data port.
   /// </summary>
   class StreamWrapper
    {

        private bool isReliable;
        private int dataPort;
        private string groupAddress = "";
        private string streamId = "";

        public StreamWrapper(string groupAddress, string streamId, bool isReliable, int dataPort)
        {
            this.groupAddress = groupAddress;
            this.streamId     = streamId;
            this.isReliable   = isReliable;
            this.dataPort     = dataPort;
        }


        /// <summary>
        /// Two wrappers are equal when all four fields render the same text. Any object whose
        /// ToString gives that exact text also compares equal.
        /// </summary>
        public override bool Equals(System.Object o)
        {
            return o != null && o.ToString().Equals(ToString());
        }

        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return "Stream Wrapper: " + groupAddress + ", stream: " + streamId + ", reliable: " + isReliable + ", dataport: " + dataPort;
        }

    }// End class StreamWrapper
}
