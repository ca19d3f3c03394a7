/*
 * Byte buffer contract with capacity, position, limit and mark, a byte order, and reads and writes
 * of bytes, chars, shorts, ushorts, ints and longs. Members that return IByteBuffer can be
 * chained, as in buffer.Clear().WriteInt(1).Flip().
 */
namespace IBM.XMS.Util
{
    /// <summary>
    /// BIG_ENDIAN has the same value as BigEndian, so the enum holds only two distinct orders.
    /// </summary>
    public enum ByteOrder { BigEndian, LittleEndian, BIG_ENDIAN = BigEndian }

    public interface IByteBuffer
    {
       byte[] ByteArray { get;}
       ByteOrder Order { get; set; }
                
       int Capacity { get;}
        
       int Position { get; set; }
        
       int Limit { get; set; }
        
       int Mark { get;}
        
       int NumberRemaining { get;}
        
       bool Remaining { get;}
        
       bool ReadOnly { get;}
       
       /// <summary>
       /// Release has a counterpart in IByteBufferFactory.Release.
       /// </summary>
       void Release();

       IByteBuffer SetMark();
       
       IByteBuffer Rewind();

       IByteBuffer Reset();

       IByteBuffer Clear();

       IByteBuffer Empty();

       IByteBuffer Clone();

       IByteBuffer Flip();
       
       /// <summary>
       /// Indexer that reads or writes a single byte at a given index.
       /// </summary>
       byte this[int index] { get; set; }
       
       byte Read();
       
       IByteBuffer Read(IByteBuffer dest);

       IByteBuffer Read(byte[] val);
     
       /// <summary>
       /// The offset and length choose a slice of the array, both here and in the matching Write
       /// overload.
       /// </summary>
       IByteBuffer Read(byte[] val, int offset, int length);
     
       IByteBuffer Write(IByteBuffer byteBuffer);
      
       IByteBuffer Write(byte val);
     
       IByteBuffer Write(byte[] val);

       IByteBuffer Write(byte[] val, int offset, int length);
       
       /// <summary>
       /// Each typed value has a form with no index and a form that takes an index.
       /// </summary>
       char ReadChar();

       char ReadChar(int index);
      
       IByteBuffer WriteChar(char val);

       IByteBuffer WriteChar(char[] val);

       IByteBuffer WriteChar(char[] val, int offset, int length);

       IByteBuffer WriteChar(int index, char val);
      
       int ReadInt();

       int ReadInt(int index);
      
       IByteBuffer WriteInt(int val);
      
       IByteBuffer WriteInt(int index, int val);
      
       long ReadLong();
     
       long ReadLong(int index);
      
       IByteBuffer WriteLong(long val);
      
       IByteBuffer WriteLong(int index, long val);
      
       short ReadShort();

       short ReadShort(int index);
      
       IByteBuffer WriteShort(short val);
      
       IByteBuffer WriteShort(int index, short val);

       /// <summary>
       /// Unsigned forms of the short read and write members.
       /// </summary>
       ushort ReadUShort();

       ushort ReadUShort(int index);
      
       IByteBuffer WriteUShort(ushort val);
      
       IByteBuffer WriteUShort(int index, ushort val);
      
    }
}
