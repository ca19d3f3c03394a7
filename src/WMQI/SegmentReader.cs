using System;
using IBM.XMS.Util;
using IBM.XMS.Core;
using IBM.XMS.Formats.MFP.WMQI;

namespace IBM.XMS.WMQI
{
  /// <summary>
  ///  The segment reader enscapulates the functions of reading the WMQI
  ///  protocol message headers out of the IO stream. Any other scalar fields
  ///  in the message that we always need access too, will go in here
  /// </summary>
  internal class SegmentReader
  {
    private static readonly TraceComponent tc = Tr.Register(typeof(SegmentReader), "XmsWmqi", "IBM.XMS.CWSWIMessages");
    private static readonly NLSHelper nls = tc.NLSHelper;

    /// <summary>
    /// The segment header is a 2-byte magic value followed by a 4-byte payload length.
    /// </summary>
    private const int SEG_HDR_SIZE = 6;

    private const ushort DEFAULT_MAGIC = 0xCAB1;

    private IConversation conversation;
    private IByteBuffer buffer;
    private IByteBuffer segHdrBuffer = ByteBufferFactory.Instance.Make(SEG_HDR_SIZE);
    private int maxMessageSize;

    public SegmentReader(IConversation conversation, int maxMessageSize)
    {
      this.conversation = conversation;
      this.maxMessageSize = maxMessageSize;
    }

    public IByteBuffer Buffer
    {
      set { this.buffer = value; }
      get { return this.buffer; }
    }

    /// <summary>
    ///  Read a message off the wire and populate the
    ///  the headermessage fields
    /// </summary>
    public IByteBuffer Get()
    {
      //clear out the old buffer - this is required to catch the population of
      //that buffer with the new data
      buffer = null;

      segHdrBuffer.Rewind();

      ReadFully(segHdrBuffer, SEG_HDR_SIZE);

      segHdrBuffer.Rewind();

      ushort magic = segHdrBuffer.ReadUShort();

      // Anything other than the expected magic means the stream is out of step, so the read fails
      // rather than guessing a length.
      if (magic != DEFAULT_MAGIC)
        throw new SIException(
          nls.FormatResString("INVALID_HEADER_MAGIC_CWSWI0110", magic));

      int msgLen = segHdrBuffer.ReadInt();

      // The length counts payload only and must lie between 0 and maxMessageSize before anything
      // is allocated.
      if (msgLen < 0 || msgLen > maxMessageSize)
        throw new SIException(
          nls.FormatResString("INVALID_HEADER_MSGLEN_CWSWI0111", msgLen));

      // Allocate buffer for whole segment and read payload
      buffer = ByteBufferFactory.Instance.Make(msgLen + SEG_HDR_SIZE);

      buffer.Rewind();
      buffer.WriteUShort(DEFAULT_MAGIC);
      buffer.WriteInt(msgLen);

      ReadFully(buffer, msgLen);

      buffer.Rewind();

      return buffer;
    }

    /// <summary>
    ///  Read the data that is anticipated into the buffer, there should be len of them
    /// </summary>
    private void ReadFully(IByteBuffer buf, int len)
    {
      while (len > 0)
      {
        int readBytes = conversation.Receive(buf, buf.Position, len);

        if (readBytes < 0)
          throw new SIConnectionDroppedException(
              nls.FormatResString("CONN_DROPPED_CWSWI0112", readBytes));

        len -= readBytes;
      }
    }

    public void Close()
    {
      conversation.Close();
    }  
  }
}
