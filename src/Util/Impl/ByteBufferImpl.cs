using System;

namespace IBM.XMS.Util.Impl
{
  
  //------------------------------------------------------------------------------
  // Class: ByteBufferImpl
  //------------------------------------------------------------------------------
  /// <summary>
  /// Class ByteBufferImpl.
  /// </summary>
  //------------------------------------------------------------------------------
  internal sealed class ByteBufferImpl : IByteBuffer
  {
    /// <summary>
    /// The constructors and the methods here keep position_ &lt;= limit_ &lt;= array_.Length. mark_
    /// is either noMark_ (-1) or no greater than position_. order_ is BigEndian, the enum's default
    /// value, until Order is set. Typed reads and writes advance by these byte sizes.
    /// </summary>
    private const int sizeOfChar = 2;
    private const int sizeOfShort = 2;
    private const int sizeOfInt = 4;
    private const int sizeOfLong = 8;
    private const int sizeOfSingle = 4;
    private const int sizeOfDouble = 8;

    /// <summary>The backing store of this buffer.</summary>
    private byte[] array_;

    /// <summary>The byte order of this buffer.</summary>
    private ByteOrder order_;

    /// <summary>The current position in this buffer.</summary>
    private int position_;

    /// <summary>The limit of this buffer.</summary>
    private int limit_;

    /// <summary>Value of mark when no mark is set.</summary>
    private const int noMark_ = -1;

    /// <summary>Whether or not the content of this buffer is read-only.</summary>
    private bool readOnly_;

    //------------------------------------------------------------------------------
    // Method: ValidateTransferParams
    //------------------------------------------------------------------------------
    /// <summary>
    /// Validates parameters for Transfer operations.
    /// </summary>
    /// <param name="val">The array to copy into or from this buffer.</param>
    /// <param name="offset">The position within val to start transferring data.</param>
    /// <param name="length">The number of elements to copy.</param>
    /// <param name="typeSize">The size in bytes of one element.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    //------------------------------------------------------------------------------
    private void ValidateTransferParams(Array val, int offset, int length, int typeSize)
    {
      // remaining is counted in bytes, while length counts elements of val, so size converts
      // between them. For example, writing 3 chars needs 6 bytes and fails if only 5 remain.
      int remaining = limit_ - position_;
      int size = length * typeSize;

      // Every check runs before any copy, so a rejected transfer leaves both the buffer contents
      // and position_ unchanged.
      if (val == null)
      {
        throw new System.ArgumentNullException("val");
      }

      if (offset < 0)
      {
        throw new System.ArgumentOutOfRangeException("offset", offset, "offset < 0");
      }

      if (length < 0)
      {
        throw new System.ArgumentOutOfRangeException("length", length, "length <= 0");
      }

      if (length > val.Length)
      {
        throw new System.ArgumentOutOfRangeException("length", length, "length(" + length.ToString() + ") >= val.Length(" + val.Length.ToString() + ")");
      }

      if (offset + length > val.Length)
      {
        throw new System.ArgumentOutOfRangeException("offset + length", offset + length, "offset + length(" + offset.ToString() + length.ToString() + ") > val.Length(" + val.Length.ToString() + ")");
      }

      // InvalidOperationException rather than ArgumentOutOfRangeException marks arguments that are
      // valid for val but need more room than the buffer has left.
      if (size > remaining)
      {
        throw new System.InvalidOperationException();
      }
    }
    private static readonly TraceComponent tc =
      Tr.Register(typeof(ByteBufferImpl),
                      "XmsUtil",
                      "IBM.XMS.CWSIUMessages");

    /// <summary>Value of mark.</summary>
    private int mark_ = noMark_;

    //------------------------------------------------------------------------------
    // Constructor: ByteBufferImpl
    //------------------------------------------------------------------------------
    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="capacity">The total number of bytes in this buffer.</param>
    //------------------------------------------------------------------------------
    public ByteBufferImpl(int capacity)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ByteBufferImpl(int)");
      }

      // Zero capacity is rejected here. ByteBufferImpl(byte[]) still accepts an empty array, and
      // Empty() can bring the limit down to 0.
      if (capacity <= 0)
      {
        throw new System.ArgumentOutOfRangeException("capacity", capacity, "capacity <= 0");
      }

      // The new array is zero-filled. The position starts at 0 and the limit at the full capacity.
      array_ = new byte[capacity];
      position_ = 0;
      limit_ = capacity;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ByteBufferImpl(int)");
      }
      return;
    }

    //------------------------------------------------------------------------------
    // Constructor: ByteBufferImpl
    //------------------------------------------------------------------------------
    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="array">The array of bytes to wrap.</param>
    /// <param name="offset">The byte offset of the substring to wrap.</param>
    /// <param name="length">The number of bytes to use for this ByteBuffer.</param>
    //------------------------------------------------------------------------------
    public ByteBufferImpl(byte[] array, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ByteBufferImpl(byte[], int, int)");
      }

      if (array == null)
      {
        throw new System.ArgumentNullException("array");
      }

      if (offset < 0)
      {
        throw new System.ArgumentOutOfRangeException("offset", offset, "offset < 0");
      }

      // A zero length is rejected here, although ValidateTransferParams allows one.
      if (length <= 0)
      {
        throw new System.ArgumentOutOfRangeException("length", length, "length <= 0");
      }

      if (length > array.Length)
      {
        throw new System.ArgumentOutOfRangeException("length", length , "length(" + length.ToString() +") >= array.Length("+ array.Length.ToString() +")");
      }

      if (offset + length > array.Length)
      {
        throw new System.ArgumentOutOfRangeException("offset + length", offset + length, "offset + length(" + offset.ToString() + length.ToString() + ") > array.Length(" + array.Length.ToString() + ")");
      }

      // set the attributes: position and limit
      position_ = offset;
      // Indexes stay absolute within array, so the position starts at offset rather than 0 and the
      // limit is offset + length. For example, a 10-byte array with offset 2 and length 5 gives
      // position 2, limit 7 and Capacity 10. Rewind and Clear use absolute 0, which makes the
      // bytes before offset reachable.
      limit_ = (offset + length);

      // The array is wrapped, not copied, so later changes made through either the caller's
      // reference or this buffer are seen by both.
      array_ = array;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ByteBufferImpl(byte[], int, int)");
      }
      return;
    }

    //------------------------------------------------------------------------------
    // Constructor: ByteBufferImpl
    //------------------------------------------------------------------------------
    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    /// <param name="array">The array of bytes to use as the backing store.</param>
    //------------------------------------------------------------------------------
    public ByteBufferImpl(byte[] array)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ByteBufferImpl(byte[])");
      }

      if (array == null)
      {
        throw new System.ArgumentNullException("array");
      }

      // The array is shared, not copied. It may be empty, which gives a buffer whose limit is 0.
      array_ = array;
      limit_ = array.Length;
      position_ = 0;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ByteBufferImpl(byte[])");
      }
      return;
    }

    //------------------------------------------------------------------------------
    // Property: ByteArray
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets the byte array holding the contents of this buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public byte[] ByteArray
    {
      get
      {
        // Returns the backing store itself. Writes through it bypass position and limit. Its
        // indexes are the same absolute indexes that Position uses, which Read(IByteBuffer) relies
        // on.
        return array_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: Order
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets or sets the byte order of this buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public ByteOrder Order
    {
      get
      {
        return order_;
      }
      set
      {
        // Changing Order affects only later multi-byte reads and writes. Bytes already in the
        // buffer are not converted.
        order_ = value;
      }

    }

    //------------------------------------------------------------------------------
    // Property: ReadOnly
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets a value indicating whether or not the content of this buffer is read-only.
    /// </summary>
    //------------------------------------------------------------------------------
    public bool ReadOnly
    {
      get
      {
        return readOnly_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: Capacity
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets the capacity of this buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public int Capacity
    {
      get
      {
        // Capacity is the whole backing array, not the length given to the wrapping constructor.
        // For example, it is 10 for a 10-byte array wrapped at offset 2 with length 5.
        return array_.Length;
      }
    }

    //------------------------------------------------------------------------------
    // Property: Position
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets or sets the position in this buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public int Position
    {
      get
      {
        return position_;
      }
      set
      {
        if (tc.EntryEnabled)
        {
          Tr.Entry(tc, "Position_set");
        }

        // A position equal to the limit is allowed and leaves NumberRemaining at 0.
        if (value > limit_)
        {
          throw new System.ArgumentOutOfRangeException("value", value, "limit is " + limit_.ToString());
        }

        position_ = value;
        // A mark is never kept beyond the position. Moving back past it discards the mark, and a
        // later Reset then throws InvalidMarkException.
        if (mark_ > position_)
        {
          mark_ = noMark_;
        }

        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "Position_set");
        }
      }
    }

    //------------------------------------------------------------------------------
    // Property: Limit
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets or sets the limit of this buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public int Limit
    {
      get
      {
        return limit_;
      }
      set
      {
        if (tc.EntryEnabled)
        {
          Tr.Entry(tc, "Limit_set");
        }

        // The limit may be anything from 0 to the capacity. It is not tied to the offset a
        // wrapping constructor was given.
        if (value < 0 || value > array_.Length)
        {
          throw new System.ArgumentOutOfRangeException("value");
        }

        // Lowering the limit below the position pulls the position back to it, and a mark past the
        // new limit is dropped, so position <= limit still holds. For example, position 8 with the
        // limit set to 5 gives position 5.
        if (position_ > value)
        {
          position_ = value;
        }

        if (mark_ > value)
        {
          mark_ = noMark_;
        }

        limit_ = value;

        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "Limit_set");
        }
      }
    }

    //------------------------------------------------------------------------------
    // Property: Mark
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets the mark of this buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public int Mark
    {
      get
      {
        // Reading Mark with no mark set throws instead of returning noMark_, so callers never see
        // -1.
        if (mark_ == noMark_)
        {
          throw new InvalidMarkException();
        }
        return mark_;
      }
    }

    //------------------------------------------------------------------------------
    // Property: NumberRemaining
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets the number of bytes remaining in this buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public int NumberRemaining
    {
      get
      {
        // Counted in bytes, not elements. For example, 6 remaining allows one int read but not a
        // long.
        return (limit_ - position_);
      }
    }

    //------------------------------------------------------------------------------
    // Property: Remaining
    //------------------------------------------------------------------------------
    /// <summary>
    /// Gets a value indicating whether or not there are any bytes remaining in this
    /// buffer.
    /// </summary>
    //------------------------------------------------------------------------------
    public bool Remaining
    {
      get
      {
        return (limit_ - position_) > 0;
      }
    }

    //------------------------------------------------------------------------------
    // Method: Release
    //------------------------------------------------------------------------------
    /// <summary>
    /// Releases any resources being used by this instance.
    /// </summary>
    //------------------------------------------------------------------------------
    public void Release()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Release");
      }


      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Release");
      }
      return;
    }

    //------------------------------------------------------------------------------
    // Method: SetMark
    //------------------------------------------------------------------------------
    /// <summary>
    /// Sets the mark of this buffer.
    /// </summary>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer SetMark()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "SetMark");
      }

      // The mark survives Reset, so Reset can be called again and again to return to this point.
      // It lasts until Rewind, Clear, Empty, Flip, or a lower Position or Limit discards it.
      mark_ = position_;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "SetMark");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Rewind
    //------------------------------------------------------------------------------
    /// <summary>
    /// Rewinds this buffer.
    /// </summary>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Rewind()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Rewind");
      }

      // Rewind keeps the limit, so everything up to it can be read again from index 0, even in a
      // buffer wrapped at a non-zero offset.
      position_ = 0;
      mark_ = noMark_;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Rewind");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Reset
    //------------------------------------------------------------------------------
    /// <summary>
    /// Resets the position of this buffer to the position of the mark.
    /// </summary>
    /// <exception cref="InvalidMarkException"> mark is not defined.</exception>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Reset()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Reset");
      }

      if (mark_ == noMark_)
      {
        // The exit trace is written before throwing, so the traced entry still has a matching
        // exit.
        if (tc.EntryEnabled)
        {
          Tr.Exit(tc, "Reset");
        }
        throw new InvalidMarkException();
      }
      else
      {
        position_ = mark_;
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Reset");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Clear
    //------------------------------------------------------------------------------
    /// <summary>
    /// Clears this buffer: the limit is set to the capacity and the position to zero.
    /// </summary>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Clear()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Clear");
      }

      // Clear resets only the indexes. The bytes in the array are not zeroed.
      mark_ = noMark_;
      limit_ = array_.Length;
      position_ = 0;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Clear");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Empty
    //------------------------------------------------------------------------------
    /// <summary>
    /// Makes this buffer empty.
    /// </summary>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Empty()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Empty");
      }

      mark_ = noMark_;
      // With limit 0, every relative and indexed read or write fails until Limit is raised or
      // Clear is called.
      limit_ = 0;
      position_ = 0;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Empty");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Clone
    //------------------------------------------------------------------------------
    /// <summary>
    /// Make a copy of this object sharing the same backing array.
    /// </summary>
    /// <returns>the copy.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Clone()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Clone");
      }

      // The copy is made through ByteBufferImpl(byte[]) and then given this buffer's position,
      // limit, mark and order. The two buffers move independently, but they share array_, so
      // changes to bytes show in both.
      ByteBufferImpl copy = new ByteBufferImpl(this.array_);
      copy.position_ = this.position_;
      copy.limit_ = this.limit_;
      copy.mark_ = this.mark_;
      copy.order_ = this.order_;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Clone");
      }
      return copy;
    }

    //------------------------------------------------------------------------------
    // Method: Flip
    //------------------------------------------------------------------------------
    /// <summary>
    /// Flips this buffer.
    /// </summary>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Flip()
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Flip");
      }

      // Turns a filled buffer into one ready to read. For example, after 6 bytes are written into
      // a 16-byte buffer, Flip gives position 0 and limit 6. For a buffer wrapped at a non-zero
      // offset, the position goes to 0, not to that offset.
      limit_ = position_;
      position_ = 0;
      mark_ = noMark_;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Flip");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Property: Indexer (byte)
    //------------------------------------------------------------------------------
    /// <summary>
    /// Indexer for a single byte at index.
    /// </summary>
    /// <param name="index">The index within this buffer to access the value.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">index &gt;= Limit</exception>
    //------------------------------------------------------------------------------
    public byte this[int index]
    {
      get
      {
        // The index is absolute in the backing array and independent of the position, which stays
        // unchanged. Reads are valid from 0 to limit - 1.
        if ((index >= 0) && (index < limit_))
        {
          return array_[index];
        }
        else
        {
          throw new System.ArgumentOutOfRangeException("index");
        }
      }
      set
      {
        // An index at or past the limit throws ArgumentOutOfRangeException before the array is
        // touched.
        if (index < limit_)
        {
          array_[index] = value;
        }
        else
        {
          throw new System.ArgumentOutOfRangeException("index");
        }
      }
    }

    //------------------------------------------------------------------------------
    // Method: Read
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads the byte at the current position, and increment the position.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">There are no bytes remaining in this buffer.</exception>
    /// <returns>The byte at this buffer's current position.</returns>
    //------------------------------------------------------------------------------
    public byte Read()
    {
      // At the limit this throws InvalidOperationException without moving the position.
      if (position_ < limit_)
      {
        return array_[position_++];
      }
      else
      {
        throw new System.InvalidOperationException();
      }
    }

    //------------------------------------------------------------------------------
    // Method: Read
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads up to the number of bytes remaining in dest from this buffer
    /// into dest's buffer.
    /// </summary>
    /// <param name="dest">The destination buffer to read into.</param>
    /// <exception cref="System.ArgumentNullException">dest == null</exception>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Read(IByteBuffer dest)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Read(IByteBuffer)");
      }

      if (dest == null)
      {
        throw new System.ArgumentNullException("dest");
      }

      // dest's position is used directly as an index into dest.ByteArray, which works because
      // positions are absolute array indexes. Only as many bytes are copied as both sides have
      // room for. For example, 10 remaining here and 4 in dest copies 4, and an empty side copies
      // 0 without throwing. dest's Order plays no part.
      int off = dest.Position;
      int len = System.Math.Min(dest.NumberRemaining, NumberRemaining);
      Read(dest.ByteArray, off, len);
      // dest's position is advanced only after the copy, and its setter checks the new value
      // against dest's limit.
      dest.Position = off + len;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Read(IByteBuffer)");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Read
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads bytes from this buffer into the given byte array.
    /// </summary>
    /// <param name="val">The destination array.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.InvalidOperationException">the length of val exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Read(byte[] val)
    {
      if (val != null)
      {
        // The whole array must fit. If fewer bytes remain than val.Length, nothing is copied and
        // InvalidOperationException is thrown.
        return Read(val, 0, val.Length);
      }
      else
      {
        throw new System.ArgumentNullException("val");
      }
    }

    //------------------------------------------------------------------------------
    // Method: Read
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads bytes from this buffer into the given byte array.
    /// </summary>
    /// <param name="val">The destination array.</param>
    /// <param name="offset">The offset within the array of the first byte to be written; 
    /// must be non-negative and no larger than val.Length.</param>
    /// <param name="length">The number of bytes to be written to the given 
    /// array; must be non-negative and no larger than val.Length - offset</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>This buffer.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Read(byte[] val, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Read(byte[], int, int)");
      }

      // Validate transfer parameters
      ValidateTransferParams(val, offset, length, 1);

      // Read data from the buffer into the array.
      System.Array.Copy(array_, position_, val, offset, length);
      // The position advances only after a successful copy, so a validation failure leaves
      // position_ where it was.
      position_ = position_ + length;

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Read(byte[], int, int)");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Write
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes val at the current position.
    /// </summary>
    /// <param name="val">The byte to write</param>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a byte.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Write(byte val)
    {
      // At the limit this throws InvalidOperationException. Nothing is written and the position is
      // not moved.
      if (position_ < limit_)
      {
        array_[position_++] = val;
        return this;
      }
      else
      {
        throw new System.InvalidOperationException();
      }
    }

    //------------------------------------------------------------------------------
    // Method: Write
    //------------------------------------------------------------------------------
    /// <summary>
    /// Write the remaining bytes in src to this buffer starting at this
    /// buffer's current position, and increments this buffer's position by the
    /// number of bytes transferred.
    /// </summary>
    /// <param name="src">The byte buffer to write from.</param>
    /// <exception cref="System.ArgumentNullException">src == null</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Write(IByteBuffer src)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Write(IByteBuffer)");
      }

      // The work is delegated to src.Read(this). As many bytes are copied as both buffers have
      // room for, both positions advance by that count, and a shortfall is not an error.
      if (src == null)
      {
        throw new System.ArgumentNullException("src");
      }

      // This code just uses the read method of the given Byte buffer
      // because the data transferred is in bytes.
      src.Read(this);

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Write(IByteBuffer)");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: Write
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes bytes from the val at the current position.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.InvalidOperationException">the length of val exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Write(byte[] val)
    {
      // The whole array must fit in the remaining space, or nothing is written.
      if (val != null)
      {
        return Write(val, 0, val.Length);
      }
      else
      {
        throw new System.ArgumentNullException("val");
      }
    }

    //------------------------------------------------------------------------------
    // Method: Write
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes a sequence of bytes from the val at the current position.
    /// beginning at the offset and writing length bytes.
    /// </summary>
    /// <param name="val">The Source array.</param>
    /// <param name="offset">The start of the write</param>
    /// <param name="length">The number of bytes to write.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer Write(byte[] val, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "Write(byte[], int, int)");
      }

      // Validate transfer parameters
      ValidateTransferParams(val, offset, length, 1);

      // Write data from the array into the buffer.
      System.Array.Copy(val, offset, array_, position_, length);

      position_ = position_ + length;
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "Write(byte[], int, int)");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: ReadChar
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a char at the current position.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read a char.</exception>
    /// <returns>a char.</returns>
    //------------------------------------------------------------------------------
    public char ReadChar()
    {
      // The relative read calls the indexed read at position_ and advances only if that call
      // returns. A failed read therefore leaves the position unchanged. Every relative typed read
      // and write below follows the same pattern.
      char value = ReadChar(position_);
      position_ += ByteBufferImpl.sizeOfChar;
      return value;
    }

    //------------------------------------------------------------------------------
    // Method: ReadChar
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a char at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be read.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining for the index to read a char.</exception>
    /// <returns>a char.</returns>
    //------------------------------------------------------------------------------
    public char ReadChar(int index)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ReadChar");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      // The bound is the limit, not the position, so an indexed read may start anywhere from 0 to
      // limit - 2. For example, with limit 16, index 14 is the last valid start for a char.
      if (index + ByteBufferImpl.sizeOfChar > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      char ret;
      // BIG_ENDIAN goes through ArrayUtil. Any other order goes through BitConverter, which
      // follows the host's byte order.
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ret = ArrayUtil.ReadChar(array_, index);
      }
      else
      {
        ret = System.BitConverter.ToChar(array_, index);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ReadChar");
      }

      return ret;
    }

    //------------------------------------------------------------------------------
    // Method: WriteChar
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes val at the current position.
    /// </summary>
    /// <param name="val">The value to be written.</param>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a char.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteChar(char val)
    {
      WriteChar(position_, val);
      position_ += ByteBufferImpl.sizeOfChar;
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteChar
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes val at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be written.</param>
    /// <param name="val">The value to be written.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a char.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteChar(int index, char val)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteChar");
      }


      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      if (index + ByteBufferImpl.sizeOfChar > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ArrayUtil.WriteChar(array_, index, val);
      }
      else
      {
        // BitConverter.GetBytes(char) yields 2 bytes, which are copied to index.
        System.Array.Copy((System.Array)System.BitConverter.GetBytes(val), 0, (System.Array)array_, index, 2);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteChar");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteChar
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes chars from the val at the current position in this buffer.
    /// </summary>
    /// <param name="val">Source array.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.InvalidOperationException">the length of val exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteChar(char[] val)
    {
      if (val != null)
      {
        // A zero-length array passes validation and writes nothing.
        return WriteChar(val, 0, (val != null) ? val.Length : 0);
      }
      else
      {
        throw new System.ArgumentNullException("val");
      }
    }

    //------------------------------------------------------------------------------
    // Method: WriteChar
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes chars from the val at the current position in this buffer 
    /// beginning at the offset and writing length chars.
    /// </summary>
    /// <param name="val">the array to write from.</param>
    /// <param name="offset">the start of the write.</param>
    /// <param name="length">The number of chars to write.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteChar(char[] val, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteChar");
      }

      // Validate transfer parameters
      ValidateTransferParams(val, offset, length, 2);

      // Write data from the array into the buffer.
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        // Validation has already counted length * 2 bytes against the remaining space, so the loop
        // cannot stop partway. For example, 3 chars written at position 10 leave the position at
        // 16.
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          ArrayUtil.WriteChar(array_, position_, val[i]);
          position_ += 2;
        }
      }
      else
      {
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          System.Array.Copy((System.Array)System.BitConverter.GetBytes(val[i]), 0, (System.Array)array_, position_, 2);
          position_ += 2;
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteChar");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: ReadInt
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a int at the current position.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read a int.</exception>
    /// <returns>a int.</returns>
    //------------------------------------------------------------------------------
    public int ReadInt()
    {
      int value = ReadInt(position_);
      position_ += ByteBufferImpl.sizeOfInt;
      return value;
    }

    //------------------------------------------------------------------------------
    // Method: ReadInt
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a int at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be read.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read a int.</exception>
    /// <returns>a int.</returns>
    //------------------------------------------------------------------------------
    public int ReadInt(int index)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ReadInt");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      // An int needs 4 bytes below the limit. With limit 16, index 12 is the last valid start and
      // 13 throws.
      if (index + ByteBufferImpl.sizeOfInt > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      int ret;
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ret = ArrayUtil.ReadInt(array_, index);
      }
      else
      {
        ret = System.BitConverter.ToInt32(array_, index);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ReadInt");
      }
      return ret;
    }

    //------------------------------------------------------------------------------
    // Method: WriteInt
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes val at the current position.
    /// </summary>
    /// <param name="val">The Int to write.</param>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a int.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteInt(int val)
    {
      WriteInt(position_, val);
      position_ += ByteBufferImpl.sizeOfInt;
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteInt
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes val at the give index.
    /// </summary>
    /// <param name="index">The index at which the value is to be written.</param>
    /// <param name="val">The int to write.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a int.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteInt(int index, int val)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteInt");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      if (index + ByteBufferImpl.sizeOfInt > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ArrayUtil.WriteInt(array_, index, val);
      }
      else
      {
        System.Array.Copy((System.Array)System.BitConverter.GetBytes(val), 0, (System.Array)array_, index, 4);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteInt");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteInt
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes int from val array at the current position in this buffer.
    /// </summary>
    /// <param name="val">Source array.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.InvalidOperationException">the length of val exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteInt(int[] val)
    {
      if (val != null)
      {
        // The int[], long[], short[] and ushort[] overloads are not part of IByteBuffer, so they
        // are reachable only through a ByteBufferImpl reference.
        return WriteInt(val, 0, (val != null) ? val.Length : 0);
      }
      else
      {
        throw new System.ArgumentNullException("val");
      }
    }

    //------------------------------------------------------------------------------
    // Method: WriteInt
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes int from val array at the current position in this buffer 
    /// beginning at the offset and writing length int.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <param name="offset">The start of the write.</param>
    /// <param name="length">The number of ints to write.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteInt(int[] val, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteInt");
      }

      // Validate transfer parameters
      ValidateTransferParams(val, offset, length, 4);

      // Write data from the array into the buffer.
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        // length counts ints, so validation checked length * 4 bytes and every write in the loop
        // fits.
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          ArrayUtil.WriteInt(array_, position_, val[i]);
          position_ += 4;
        }
      }
      else
      {
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          System.Array.Copy((System.Array)System.BitConverter.GetBytes(val[i]), 0, (System.Array)array_, position_, 4);
          position_ += 4;
        }
      }
      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteInt");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: ReadLong
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a long at the current position.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read a long.</exception>
    /// <returns>a long.</returns>
    //------------------------------------------------------------------------------
    public long ReadLong()
    {
      long value = ReadLong(position_);
      position_ += ByteBufferImpl.sizeOfLong;
      return value;
    }

    //------------------------------------------------------------------------------
    // Method: ReadLong
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a long at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be read.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read a long.</exception>
    /// <returns>a long.</returns>
    //------------------------------------------------------------------------------
    public long ReadLong(int index)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ReadLong");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      // A long needs 8 bytes, and index + 8 must not exceed the limit.
      if (index + ByteBufferImpl.sizeOfLong > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      long ret;
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ret = ArrayUtil.ReadLong(array_, index);
      }
      else
      {
        ret = System.BitConverter.ToInt64(array_, index);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ReadLong");
      }
      return ret;
    }

    //------------------------------------------------------------------------------
    // Method: WriteLong
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes val at the current position.
    /// </summary>
    /// <param name="val">The long value to write.</param>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a long in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteLong(long val)
    {
      WriteLong(position_, val);
      position_ += ByteBufferImpl.sizeOfLong;
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteLong
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes val at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be written.</param>
    /// <param name="val">The value to be written.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a long.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteLong(int index, long val)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteLong");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      if (index + ByteBufferImpl.sizeOfLong > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ArrayUtil.WriteLong(array_, index, val);
      }
      else
      {
        // BitConverter.GetBytes(long) yields 8 bytes, matching sizeOfLong.
        System.Array.Copy((System.Array)System.BitConverter.GetBytes(val), 0, (System.Array)array_, index, 8);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteLong");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteLong
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes long from val array at the current position in this buffer.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.InvalidOperationException">the length of val exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteLong(long[] val)
    {
      if (val != null)
      {
        return WriteLong(val, 0, (val != null) ? val.Length : 0);
      }
      else
      {
        throw new System.ArgumentNullException("val");
      }
    }

    //------------------------------------------------------------------------------
    // Method: WriteLong
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes long from val array at the current position in this buffer 
    /// beginning at the offset and writing length long.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <param name="offset">Start of the write.</param>
    /// <param name="length">The number of longs to write.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteLong(long[] val, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteLong");
      }

      // Validate transfer parameters
      ValidateTransferParams(val, offset, length, 8);

      // Write data from the array into the buffer.
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        // length counts longs, so validation checked length * 8 bytes before any write.
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          ArrayUtil.WriteLong(array_, position_, val[i]);
          position_ += 8;
        }
      }
      else
      {
        int i = offset;
        int endOfData = offset + length;
        for (; i < endOfData; i++)
        {
          System.Array.Copy((System.Array)System.BitConverter.GetBytes(val[i]), 0, (System.Array)array_, position_, 8);
          position_ += 8;
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteLong");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: ReadShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a short value at the current position.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read a short in this buffer.</exception>
    /// <returns>A short.</returns>
    //------------------------------------------------------------------------------
    public short ReadShort()
    {
      short value = ReadShort(position_);
      position_ += ByteBufferImpl.sizeOfShort;
      return value;
    }

    //------------------------------------------------------------------------------
    // Method: ReadShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads a short value at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be read from this buffer.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read a short in this buffer.</exception>
    /// <returns>A short.</returns>
    //------------------------------------------------------------------------------
    public short ReadShort(int index)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ReadShort");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      if (index + ByteBufferImpl.sizeOfShort > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      short ret;
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ret = ArrayUtil.ReadShort(array_, index);
      }
      else
      {
        ret = System.BitConverter.ToInt16(array_, index);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ReadShort");
      }

      return ret;
    }

    //------------------------------------------------------------------------------
    // Method: WriteShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes a short value to the current position.
    /// </summary>
    /// <param name="val">The short value to write.</param>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a short in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteShort(short val)
    {
      WriteShort(position_, val);
      position_ += ByteBufferImpl.sizeOfShort;
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes a short value at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be written in this buffer.</param>
    /// <param name="val">The short value to write.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write a short in this buffer.</exception>
    /// <returns>This buffer if successful.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteShort(int index, short val)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteShort");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      if (index + ByteBufferImpl.sizeOfShort > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ArrayUtil.WriteShort(array_, index, val);
      }
      else
      {
        System.Array.Copy((System.Array)System.BitConverter.GetBytes(val), 0, (System.Array)array_, index, 2);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteShort");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes short from val array at the current position in this buffer.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.InvalidOperationException">the length of val exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteShort(short[] val)
    {
      if (val != null)
      {
        return WriteShort(val, 0, (val != null) ? val.Length : 0);
      }
      else
      {
        throw new System.ArgumentNullException("val");
      }
    }

    //------------------------------------------------------------------------------
    // Method: WriteShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes short from val array at the current position in this buffer 
    /// beginning at the offset and writing length short.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <param name="offset">The start of the write.</param>
    /// <param name="length">The number of shorts to write.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteShort(short[] val, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteShort");
      }

      // Validate transfer parameters
      ValidateTransferParams(val, offset, length, 2);

      // Write data from the array into the buffer.
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          ArrayUtil.WriteShort(array_, position_, val[i]);
          position_ += 2;
        }
      }
      else
      {
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          System.Array.Copy((System.Array)System.BitConverter.GetBytes(val[i]), 0, (System.Array)array_, position_, 2);
          position_ += 2;
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteShort");
      }
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: ReadUShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads an unsigned short at the current position.
    /// </summary>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read an unsigned short.</exception>
    /// <returns>An unsigned short.</returns>
    //------------------------------------------------------------------------------
    public ushort ReadUShort()
    {
      // A ushort advances by sizeOfShort, since signed and unsigned 16-bit values take the same 2
      // bytes.
      ushort value = ReadUShort(position_);
      position_ += ByteBufferImpl.sizeOfShort;
      return value;
    }

    //------------------------------------------------------------------------------
    // Method: ReadUShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Reads an unsigned short at the given index.
    /// </summary>
    /// <param name="index">The index at which the value is to be read from this buffer.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to read an unsigned short.</exception>
    /// <returns>An unsigned short.</returns>
    //------------------------------------------------------------------------------
    public ushort ReadUShort(int index)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "ReadUShort");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      if (index + ByteBufferImpl.sizeOfShort > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      ushort ret;
      // Only the interpretation differs from ReadShort. Bytes FF FF come back as 65535 here and as
      // -1 from ReadShort.
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ret = ArrayUtil.ReadUShort(array_, index);
      }
      else
      {
        ret = System.BitConverter.ToUInt16(array_, index);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "ReadUShort");
      }

      return ret;
    }

    //------------------------------------------------------------------------------
    // Method: WriteUShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes an unsigned short value at the current position in this buffer 
    /// </summary>
    /// <param name="val">The unsigned short value to write.</param>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write an unsigned short in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteUShort(ushort val)
    {
      WriteUShort(position_, val);
      position_ += ByteBufferImpl.sizeOfShort;
      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteUShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes an unsigned short value at the given index.
    /// </summary>
    /// <param name="index">The Index at which the value is to be written in this buffer.</param>
    /// <param name="val">The unsigned short value to write.</param>
    /// <exception cref="System.ArgumentOutOfRangeException">index &lt; 0</exception>
    /// <exception cref="System.InvalidOperationException">There is not enough space remaining to write an unsigned short.</exception>
    /// <returns>This buffer if successful.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteUShort(int index, ushort val)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteUShort");
      }

      if (index < 0)
      {
        throw new System.ArgumentOutOfRangeException("index");
      }
      if (index + ByteBufferImpl.sizeOfShort > limit_)
      {
        throw new System.InvalidOperationException("Buffer too small.");
      }

      if (Order == ByteOrder.BIG_ENDIAN)
      {
        ArrayUtil.WriteUShort(array_, index, val);
      }
      else
      {
        System.Array.Copy((System.Array)System.BitConverter.GetBytes(val), 0, (System.Array)array_, index, 2);
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteUShort");
      }

      return this;
    }

    //------------------------------------------------------------------------------
    // Method: WriteUShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes unsigned short from val array at the current position in this buffer.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.InvalidOperationException">the length of val exceeds the number of bytes remaining in this buffer.</exception>
    /// <returns>this, for chaining.</returns>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteUShort(ushort[] val)
    {
      if (val != null)
      {
        return WriteUShort(val, 0, (val != null) ? val.Length : 0);
      }
      else
      {
        throw new System.ArgumentNullException("val");
      }
    }

    //------------------------------------------------------------------------------
    // Method: WriteUShort
    //------------------------------------------------------------------------------
    /// <summary>
    /// Writes unsigned short from val array at the current position in this buffer 
    /// beginning at the offset and writing length unsigned short.
    /// </summary>
    /// <param name="val">The source array.</param>
    /// <param name="offset">The start of the write.</param>
    /// <param name="length">The number of unsigned shorts to write.</param>
    /// <exception cref="System.ArgumentNullException">val == null</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length  &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset &lt; 0</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">offset + length &gt; val.Length</exception>
    /// <exception cref="System.ArgumentOutOfRangeException">length &gt; val.Length</exception>
    /// <exception cref="System.InvalidOperationException">length exceeds the number of bytes remaining in this buffer.</exception>
    //------------------------------------------------------------------------------
    public IByteBuffer WriteUShort(ushort[] val, int offset, int length)
    {
      if (tc.EntryEnabled)
      {
        Tr.Entry(tc, "WriteUShort");
      }

      // Validate transfer parameters
      ValidateTransferParams(val, offset, length, 2);

      // Write data from the array into the buffer.
      if (Order == ByteOrder.BIG_ENDIAN)
      {
        // length counts ushorts, so 2 bytes each were checked against the remaining space before
        // the loop.
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          ArrayUtil.WriteUShort(array_, position_, val[i]);
          position_ += 2;
        }
      }
      else
      {
        int endOfData = offset + length;
        for (int i = offset; i < endOfData; i++)
        {
          System.Array.Copy((System.Array)System.BitConverter.GetBytes(val[i]), 0, (System.Array)array_, position_, 2);
          position_ += 2;
        }
      }

      if (tc.EntryEnabled)
      {
        Tr.Exit(tc, "WriteUShort");
      }
      return this;
    }
  }
}
