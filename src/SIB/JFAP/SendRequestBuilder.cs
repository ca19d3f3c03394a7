using System;
using System.Collections;
using IBM.XMS.Util;
using IBM.XMS.SIB.JFAP.Packets;

namespace IBM.XMS.SIB.JFAP
{
  // Constructs an enumeration out of a single send request

  class SendRequestBuilder : IEnumerator
  {
    private readonly TraceComponent tc = Tr.Register(
      typeof(SendRequestBuilder),
      "XmsSibJFAP",
      "IBM.XMS.CWSIJMessages");

    /// <summary>
    /// Current throws until MoveNext has built a packet, and again once enumeration has ended.
    /// </summary>
    private bool validPacket_ = false;

    private JFAPConnection connection_;
    private IConversation conversation_;
    private JFAPSegmentType segmentType_;
    private IoPriority priority_;

    private IByteBuffer[] data_;
    private int dataSize_;

    private ushort requestNumber_;

    private PrimaryHeader.FlagSet flags_;

    private SendRequest owningRequest_;

    // Index of the data we've yet to process
    private int nextBufToProcessIndex_;

    // Amount of data we haven't got to yet
    private int dataSizeRemaining_;

    // Number of packets we need to send all data
    private int numPacketsNeeded_;

    // Number of packets we've actually built
    private int numPacketsBuilt_ = 0;

    // Ourselves as an emum'ed object.
    // This is changed as we iterate around.
    private SendPacket currSendPacket_;

    // What to build next
    private TransmissionLayout nextLayout_;

    public SendRequestBuilder()
    {
      // A single SendPacket is reused for every packet this builder produces, across all Resets.
      currSendPacket_ = new SendPacket();
    }

    // Public properties
    public IConversation Conversation
    {
      get { return conversation_; }
    }
    public JFAPSegmentType JFAPSegmentType
    {
      get { return segmentType_; }
    }
    public ushort RequestNumber
    {
      get { return requestNumber_; }
    }
    public IoPriority Priority
    {
      get { return priority_; }
      set { priority_ = value; }
    }

    private void SetFields(
           JFAPConnection connection,
           IByteBuffer[] data,
           IoPriority priority,
           bool pooled,
           bool exchange,
           JFAPSegmentType segmentType,
           ushort requestNumber,
           IConversation conversation,
           SendRequest owningRequest)
    {
      connection_ = connection;
      data_ = data;
      priority_ = priority;
      owningRequest_ = owningRequest;
      // Enumeration restarts at the first buffer; nextLayout_ and numPacketsNeeded_ are set by the
      // calling Reset.
      nextBufToProcessIndex_ = 0;
      numPacketsBuilt_ = 0;
      validPacket_ = false;

      // Copy the relevant flags
      flags_ = 0;
      if (pooled)
	flags_ |= PrimaryHeader.FlagSet.PooledStorage;
      if (exchange)
	flags_ |= PrimaryHeader.FlagSet.Exchange;

      segmentType_ = segmentType;
      requestNumber_ = requestNumber;
      conversation_ = conversation;

      // Calculate how many bytes we're trying to send
      dataSize_ = 0;
      // Null data counts as zero bytes. Each buffer contributes its remaining bytes, not its
      // capacity.
      if (data != null)
      {
	foreach (IByteBuffer buf in data)
	{
  	  dataSize_ += buf.NumberRemaining;
	}
      }
      dataSizeRemaining_ = dataSize_;
    }


    //  Reset vs ordinary message
    //  
    public void Reset(JFAPConnection connection,
		      IByteBuffer[] data,
		      IoPriority priority,
		      bool pooled, 
		      bool exchange,
		      JFAPSegmentType segmentType,
		      ushort requestNumber,
		      IConversation conversation,
		      SendRequest owningRequest)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Reset()");
      if (tc.DebugEnabled)
      {
	Tr.Debug(tc, "Reset(): Parameters:");
	Tr.Debug(tc, "connection = " + connection);
	Tr.Debug(tc, "data = " + data);
	Tr.Debug(tc, "priority = " + priority);
	Tr.Debug(tc, "pooled = " + pooled);
	Tr.Debug(tc, "exchange = " + exchange);
	Tr.Debug(tc, "segmentType = " + segmentType);
	Tr.Debug(tc, "requestNumber = " + requestNumber);
	Tr.Debug(tc, "conversation = " + conversation);
      }

      // Segmenting is needed when data plus the primary and conversation headers exceed one
      // transmission.
      SetFields(connection, 
                data, 
                priority, 
                pooled, 
                exchange, 
                segmentType, 
                requestNumber, 
		conversation,
		owningRequest);

      // How many packets does the transmission size of the connection
      // warrant sending?

      if (dataSize_ + PrimaryHeader.HeaderLength 
                    + ConversationHeader.HeaderLength 
                    > connection.MaxTransmissionSize)
      {
        if (tc.DebugEnabled)
	{
	  Tr.Debug(tc, "Reset(): Segmenting.");
	}

        // We'll need convo: start segment ( convo/conn* ) end segment
        nextLayout_ = TransmissionLayout.SegmentStart;

        // This one packet is the start segment. The count below adds the middle and end packets,
        // which carry no segment-start header.
        numPacketsNeeded_ = 1;

        // For example, take a maximum of 1000, primary plus conversation headers of 40, a start
        // header of 10 and 2000 bytes of data. Then startSize is 950, restSize is 1050 and
        // bytesPerPacket is 960. That gives 1 + 1 + 1 for the remainder of 90, so 3 packets.
        int maxTransmission = connection.MaxTransmissionSize;

        // Size of data that would fill a non-ending segment
        int startSize = maxTransmission - ( PrimaryHeader.HeaderLength 
                                            + ConversationHeader.HeaderLength
                                            + SegmentStartHeader.HeaderLength);

        // Size of remaining data would fill a non-starting segment
        int restSize = dataSize_ - startSize;

        int bytesPerPacket = maxTransmission - ( ConversationHeader.HeaderLength 
                                                 + PrimaryHeader.HeaderLength ); 
        // restSize is always above zero here, because data already exceeds the room without the
        // start header, so segmenting means at least two packets.
        numPacketsNeeded_ += restSize / bytesPerPacket;
        if (restSize % bytesPerPacket > 0)
        {
	  numPacketsNeeded_++;
        }
      }
      else
      {
        // Headers plus data fit one transmission, so a single unsegmented conversation packet is
        // built.
        numPacketsNeeded_ = 1;
        nextLayout_ = TransmissionLayout.Conversation;
      }

      if (tc.EntryEnabled) Tr.Exit(tc, "Reset()");
    } // Reset() request


    // This is here so that we have no data to prevent it holding on.
    public void Clear()
    {
      // Enumeration state is left as is; a Reset must come before the next enumeration.
      connection_ = null;
      conversation_ = null;
      data_ = null;

      // The shared packet also drops its last layout, so it keeps no reference to old data.
      currSendPacket_.ClearLayout();
    }


    // Reset vs connection segment message

    public void Reset(JFAPConnection connection,
		      IByteBuffer[] data,
		      IoPriority priority,
		      bool pooled, 
		      bool exchange,
		      JFAPSegmentType segmentType,
		      SendRequest owningRequest)
    {
      if (tc.EntryEnabled) Tr.Entry(tc, "Reset()");
      if (tc.DebugEnabled)
      {
	Tr.Debug(tc, "Reset(): Parameters:");
	Tr.Debug(tc, "connection = " + connection);
	Tr.Debug(tc, "data = " + data);
	Tr.Debug(tc, "priority = " + priority);
	Tr.Debug(tc, "pooled = " + pooled);
	Tr.Debug(tc, "exchange = " + exchange);
	Tr.Debug(tc, "segmentType = " + segmentType);
      }

      // Connection-level sends carry no request number and no conversation.
      SetFields(connection, 
                data, 
                priority, 
                pooled, 
                exchange, 
                segmentType, 
                0, 
		null,
		owningRequest);

      // Only one packet is ever built for this form.
      nextLayout_ = TransmissionLayout.PrimaryOnly;

      // How many packets does the transmission size of the connection
      // warrant sending?  Should be 1, only.
                                           
      if (dataSize_ + PrimaryHeader.HeaderLength 
                    + ConversationHeader.HeaderLength 
                    > connection.MaxTransmissionSize)
      {
        if (tc.DebugEnabled)
	{
	  Tr.Debug(tc, "Reset(): Size of primary transmission > max " 
                       + "transmission size.");
	}
        // This form cannot segment, so data that won't fit one transmission is rejected here.
        throw new Exception();
      }

      numPacketsNeeded_ = 1;

      if (tc.EntryEnabled) Tr.Exit(tc, "Reset()");

    } // Reset() connection segment


    // Returns the number of packets we need to send for this request.
    // Value may not be correct until first call to MoveNext().

    public int NumberOfPacketsNeeded
    {
      get { return numPacketsNeeded_; }
    }


    // Private routine to build a primary only packet (e.g. one with the
    // cot_hsk_success headers within)
    private TransmissionLayout BuildPrimarySegment()
    {
      // The whole data array goes out as one packet.
      currSendPacket_.SetLayoutToPrimarySegment(dataSize_, priority_, flags_, segmentType_, data_, owningRequest_);

      // Have we just sent all the data?
      dataSizeRemaining_ = 0;
      numPacketsBuilt_++;

      // Unknown makes the next MoveNext end the enumeration.
      return TransmissionLayout.Unknown;
    }


    // Private routine to build a packet containing a non-segmented
    // conversation layer

    private TransmissionLayout BuildConversationSegment(
                                              JFAPSegmentType segmentType )
    {
      int maxTransmission = connection_.MaxTransmissionSize;

      // Amount of free space in a non-segmenting packet
      int free = maxTransmission;
      free -= PrimaryHeader.HeaderLength;
      free -= ConversationHeader.HeaderLength;

      // Last packet of a small message, or only packet of a large message
      if (dataSizeRemaining_ <= free && numPacketsBuilt_ == 0)
      {
        // Only the unsegmented layout gets here. The numPacketsBuilt_ test keeps the final segment
        // of a large message out, and the original array is sent without copying.
        currSendPacket_.SetLayoutToConversation(
                                   dataSize_, 
                                   priority_, 
                                   flags_, 
                                   segmentType, 
                                   data_, 
                                   requestNumber_, 
                                   conversation_,
			           owningRequest_);
        numPacketsBuilt_++;

        return TransmissionLayout.Unknown;
      }

      // Iterate across one or more buffers, filling the packet to
      // size with as much data as possible

      // Since data may span packet boundaries any number of times,
      // we construct almighty transient buffer arrays.

      int index = nextBufToProcessIndex_;
      // Whole buffers are shared by reference; a buffer that straddles the packet boundary is
      // split by copying its first free bytes.
      int ourDataSize = 0;
      ArrayList ourData = new ArrayList();

      while (dataSizeRemaining_ > 0 && free > 0)
      {
        if (data_[index].NumberRemaining <= free)
	{
	  // Half-to-fill packet contains some or all of the buffer

	  ourData.Add(data_[index]);
	  ourDataSize += data_[index].NumberRemaining;
          free -= data_[index].NumberRemaining;
	  dataSizeRemaining_ -= data_[index].NumberRemaining;
	  // The index moves only past buffers that were consumed whole.
	  index++;

          // loop back and look for next data
        }
	else
	{
	  // Half-to-fill packet contains less than a buffer

	  // Make a new buffer and copy the first number of bytes
	  // covered by the free value
	  IByteBuffer buf = ByteBufferFactory.Instance.Make(free);
	  // The copied part fills the packet exactly, which is why free is added rather than the
	  // buffer's size.
	  ourDataSize += free;
	  // Read into the lower-level bytes, ignoring any rewoundness
	  buf.Write(data_[index]);
	  // Reset the position (of the new buf, since
          // the old one needs to be left rewound)
	  buf.Rewind();

	  ourData.Add(buf);

	  // Taken after Rewind, so it counts the bytes copied into the new buffer.
	  dataSizeRemaining_ -= buf.NumberRemaining;

	  // We don't increment index, because we've only filled part of
	  // the buffer we've got, so we need another packet anyway
          // Just exit the loop now

          free = 0;
        }
      } // while(dataSizeRemaining_)

      // The next packet resumes at this index, which is the split buffer when one was split.
      nextBufToProcessIndex_ = index;
      numPacketsBuilt_++;

      currSendPacket_.SetLayoutToConversation(   ourDataSize, 
                                                 priority_, 
                                                 flags_, 
                                                 segmentType, 
                                                 (IByteBuffer[])(ourData.ToArray(typeof(IByteBuffer))), 
                                                 requestNumber_, 
						 conversation_,
						 owningRequest_ );

      // More to come?
      if (dataSizeRemaining_ > 0)
      {
	// The next packet is a middle segment if what remains still won't fit with the primary and
	// conversation headers, otherwise the end.
	if (ConversationHeader.HeaderLength 
            + PrimaryHeader.HeaderLength 
            + dataSizeRemaining_ > maxTransmission)

        {
	  return TransmissionLayout.SegmentMiddle;
        }
        else
        {
	  return TransmissionLayout.SegmentEnd;
        }
      }
      else
      {
	return TransmissionLayout.Unknown;
      }
    } // BuildConversationSegment()


    // Private routine to build a packet containing a starting segment
    private TransmissionLayout BuildStartSegment()
    {
      int maxTransmission = connection_.MaxTransmissionSize;

      // Amount of free space in a non-segmenting packet
      int free = maxTransmission;
      free -= PrimaryHeader.HeaderLength;
      free -= ConversationHeader.HeaderLength;
      // The first segment also carries the segment-start header, so it holds that much less data.
      free -= SegmentStartHeader.HeaderLength;

      // This is always the first packet, so it starts at buffer 0.
      int index = 0;
      int ourDataSize = 0;
      ArrayList ourData = new ArrayList();

      // The loop is bounded only by free. Reset chose segmenting because the data exceeds this
      // room, so the packet fills before the buffers run out.
      while (free > 0)
      {
        if (data_[index].NumberRemaining <= free)
	{
	  // Half-to-fill packet contains some or all of the buffer

	  ourData.Add(data_[index]);
	  ourDataSize += data_[index].NumberRemaining;
          free -= data_[index].NumberRemaining;
	  dataSizeRemaining_ -= data_[index].NumberRemaining;
	  index++;

          // loop back and look for next data
        }
	else
	{
	  // Half-to-fill packet contains less than a buffer

	  // Make a new buffer and copy the first number of bytes
	  // covered by the free value
	  IByteBuffer buf = ByteBufferFactory.Instance.Make(free);
	  ourDataSize += free;
	  // Read into the lower-level bytes, ignoring any rewoundness
	  buf.Write(data_[index]);
	  // Reset the position (of the new buf, since
          // the old one needs to be left rewound)
	  buf.Rewind();

	  ourData.Add(buf);

	  dataSizeRemaining_ -= buf.NumberRemaining;

	  // We don't increment index, because we've only filled part of
	  // the buffer we've got, so we need another packet anyway
          // Just exit the loop now

          free = 0;
        }
      } // data loop

      nextBufToProcessIndex_ = index;
      numPacketsBuilt_++;

      // Unlike the other segments, the start segment also carries dataSize_, the length of the
      // whole message.
      currSendPacket_.SetLayoutToStartSegment(ourDataSize, 
                                              priority_, 
                                              flags_, 
                                              segmentType_, 
                                              (IByteBuffer[])(ourData.ToArray(typeof(IByteBuffer))), 
                                              requestNumber_, 
				              conversation_,
				              dataSize_,
					      owningRequest_);

      // Presumably we're in middle or end mode at this point
      if (ConversationHeader.HeaderLength 
          + PrimaryHeader.HeaderLength 
          + dataSizeRemaining_ > maxTransmission)

      {
	// Data always remains after a start segment, so the next layout is never Unknown.
	return TransmissionLayout.SegmentMiddle;
      }
      else
      {
	return TransmissionLayout.SegmentEnd;
      }
    } // BuildStartSegment()


    //
    // Implementation of the IEnumerator interface
    //

    public bool EnumerationComplete
    {
      // True once the last packet has been built, even before MoveNext has returned false.
      get { return (nextLayout_ == TransmissionLayout.Unknown); }
    }

    void IEnumerator.Reset()
    {
      // Not restartable; the owning request must be Reset for a new send.
      throw new NotSupportedException();
    }

    public Object Current
    {
      get
      {
        if (validPacket_)
        {
          // Returns the same object each time, and every MoveNext overwrites its layout, so a
          // packet must be finished with before advancing.
          return currSendPacket_;
        }
        else
        {
          throw new InvalidOperationException();
        }
      }
    }

    public bool MoveNext()
    {
      // Each build routine returns the layout for the following packet; Unknown ends the sequence.
      switch (nextLayout_)
      {
	case TransmissionLayout.PrimaryOnly:
	  nextLayout_ = BuildPrimarySegment();
          validPacket_ = true;
	  return true;

	case TransmissionLayout.Conversation:
	  nextLayout_ = 
             BuildConversationSegment(segmentType_);
          validPacket_ = true;
	  return true;

        case TransmissionLayout.SegmentStart:
          nextLayout_ = BuildStartSegment();
          validPacket_ = true;
          return true;

        case TransmissionLayout.SegmentMiddle:
          nextLayout_ = 
	     BuildConversationSegment(JFAPSegmentType.SegmentMiddle);
          validPacket_ = true;
          return true;

        case TransmissionLayout.SegmentEnd:
          nextLayout_ = 
	     BuildConversationSegment(JFAPSegmentType.SegmentEnd);
          validPacket_ = true;
          return true;

        case TransmissionLayout.Unknown:
          validPacket_ = false;
          return false;

        default:

          // An unexpected layout ends enumeration instead of throwing.
          nextLayout_ = TransmissionLayout.Unknown;
          validPacket_ = false;
          return false;
      }
    }
  }
}
