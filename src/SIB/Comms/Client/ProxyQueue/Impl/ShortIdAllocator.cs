using System;

using IBM.XMS;
using IBM.XMS.Util;

namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
  /// <summary> Class used to allocate shot ids.
  /// <p> The allocator allocates up to a maximum id, which defaults to 
  /// 32767. No ids higher then this are allocated (this is required because
  /// the NCA option encodes ids in a short).
  /// </summary>
  internal class ShortIdAllocator
  {
    // Get the class TraceComponent for tracing
    private static readonly TraceComponent tc = Tr.Register(
                         typeof(ShortIdAllocator),
                         "XmsSibComms",
                         "IBM.XMS.CWSICMessages");
    // Special code for id not set.
    private const short NULL_ID = -1;
    // Maximum short id, if not overridden.
    private const short MAX_SHORT_ID = 32767;
    // Allow 0 to be allocated as an id.
    private bool allowZero;
    // Keep track of maximum id to allocate
    private short maxId = MAX_SHORT_ID;
    // Next id to allocate.
    private short nextId = NULL_ID;
    // Last id which was freed, NULL_ID means no free ids.
    private short lastFreeId = NULL_ID;
    // Map of ids in use.
    private byte[] allocMap;

    static ShortIdAllocator()
    {
      if (tc.DebugEnabled)
      {
        Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Sib/Comms/Impl/Client/ProxyQueue.Impl/ShortIdAllocator.cs, netClient, nn00 1.11");
      }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="allowZero">
    /// Boolean flag influences whether allocation of an id
    /// of 0 is allowed or not.
    /// </param>
    public ShortIdAllocator(bool allowZero)
      : this(allowZero, MAX_SHORT_ID)
    {
    }

    /// <summary> Constructor
    /// 
    /// </summary>
    /// <param name="allowZero">
    /// Boolean flag which controls whether allocation of an id
    /// of 0 is allowed or not.
    /// </param>
    /// <param name="maxValueToAllocate">
    /// Is the maximum id value which can be allocated.  This should normally be
    /// left at the default (which is lowest maximum given by the transport chains).
    /// This constructor is provided principally for test and debugging purposes
    /// </param>
    public ShortIdAllocator(
      bool allowZero,
      short maxValueToAllocate)
    {
      // Entrypoint information.
      if (tc.EntryEnabled) Tr.Entry(tc, "<init>", new object[] { allowZero.ToString(), maxValueToAllocate.ToString() });

      // Check that the max value allowed is valid.
      if (maxValueToAllocate < 0)
      {
        // Rejecting a negative maximum keeps NULL_ID (-1) outside every id that can be handed out.
        throw new System.ArgumentException();
      }

      // Initialize state variables.
      this.allowZero = allowZero;
      // One bit per id. Id n lives in byte n/8 at bit n%8, least significant bit first. The
      // default 32767 gives (32767+1)/8 = 4096 bytes, covering ids 0 to 32767.
      this.maxId = maxValueToAllocate;

      // Create a bit map for the ids.
      allocMap = new byte[(this.maxId+1)/8];
      
      // With zero disallowed, the range starts at 1, so range allocation never sets id 0's bit.
      if (allowZero)
      {
        this.nextId = 0;
      }
      else
      {
        this.nextId = 1;
      }

      // Exit.
      if (tc.EntryEnabled) Tr.Exit(tc, "<init>");
    }

    /// <summary> Allocate an id for message which requires one.
    /// <p> This inquiry will always return an id if one is available. If no
    /// id is available an exception will be thrown.
    /// 
    /// </summary>
    /// <returns> An id that can be used for a message.
    /// </returns>
    /// <exception cref="IdAllocatorException">
    ///
    /// Thrown if there are no more ids available. 
    /// </exception>
    public virtual short AllocateId()
    {
      // Locking on this serializes AllocateId and ReleaseId on one allocator. The private Allocate
      // and Deallocate are only called under this lock.
      lock (this)
      {
        // Entrypoint message
        if (tc.EntryEnabled) Tr.Entry(tc, "allocateId");

        //Local variable to hold return value id
        short id = NULL_ID;

        // First choice is to check if there are any free ids before the current next id.
        if (lastFreeId != NULL_ID)
        {
          // First choice is the single cached freed id, cleared so it is handed out once.
          // ReleaseId overwrites this cache, and the overwritten id stays free in the map; it
          // comes back only through the full search.
          id = lastFreeId;
          lastFreeId = NULL_ID;
        }
          // If not then it may be possible to extend the range.
        else if (nextId != NULL_ID)
        {
          // Second choice extends the contiguous range. Reaching maxId sets nextId to NULL_ID,
          // after which only the cache and the full search supply ids. With the default maximum,
          // 32767 is the last id handed out this way.
          id = nextId;

          // Increment next id taking care if wrap.
          if (nextId == maxId)
          {
            nextId = NULL_ID;
          }
          else
          {
            nextId++;
          }
        }
        else
        {
          // Last resort is to search the whole store.
          for (short i = 0; i < allocMap.Length; ++i)
          {
            // Retrieve 8 ids from one byte and search them.
            byte freeIds = allocMap[i];

            // Any free ids?
            if (freeIds != (byte)0xff)
            {
              // Search for empty bit. It is easier to search from the least significant
              // bit.
              if ((freeIds & (byte)0x80) == 0)
              {
                // The full search runs only when the range is exhausted and the cache is empty.
                // Within a non-full byte i, the highest free id is tried first: mask 0x80 is id
                // i*8+7, down to 0x01 for id i*8. Example: byte 2 holding 0x7F gives id 23.
                id = (short)((i+1) * 8 - 1);
              }
              else if ((freeIds & (byte)0x40) == 0)
              {
                id = (short)((i+1) * 8 - 2);
              }
              else if ((freeIds & (byte)0x20) == 0)
              {
                id = (short)((i+1) * 8 - 3);
              }
              else if ((freeIds & (byte)0x10) == 0)
              {
                id = (short)((i+1) * 8 - 4);
              }
              else if ((freeIds & (byte)0x08) == 0)
              {
                id = (short)((i+1) * 8 - 5);
              }
              else if ((freeIds & (byte)0x04) == 0)
              {
                id = (short)((i+1) * 8 - 6);
              }
              else if ((freeIds & (byte)0x02) == 0)
              {
                id = (short)((i+1) * 8 - 7);
              }
              else if ((freeIds & (byte)0x01) == 0)
              {
                id = (short)((i+1) * 8 - 8);

                // If 0 is not allowed and that was what was allocated then need
                // to look through map some more.
                if (id == 0 && !allowZero)
                {
                  // With zero disallowed, id 0's bit is never set, so byte 0 never reads as full.
                  // That bit must be passed over and the search continues.
                  id = NULL_ID;
                }
              }
            }
            else if (id != NULL_ID)
            {
              // No more free ids, stop the search.
              break;
            }
          }
        }

        // No Id available, throw exception
        if (id == NULL_ID)
        {
          // Reached when the cache, the range and the search all give nothing, for example when
          // every bit in the map is set.
          throw new IdAllocatorException();
        }

        // Sets the id's bit, and throws IdAllocatorException if it is already set, so an id
        // already marked in the map is never returned.
        Allocate(id);

        if (tc.EntryEnabled) Tr.Exit(tc, "allocateId", new object[] { nextId.ToString() });
        return id;
      }
    }
  
    /// <summary> Release an id, inform the listener that the id is now free.
    /// <p> If the id to be released is not the last one allocated then it is
    /// added to the lastFreeId cache, and is not available for allocation
    /// again until the range is extended.
    /// <p> If the id is the last to be allocated, then it is released back
    /// to the range.
    /// <p> Finally once the range is exhausted the allocator then looks at the
    /// lastFreeId cache to allocate an id again.
    /// 	
    /// </summary>
    /// <param name="id">
    /// The id that has been released.
    /// </param>
    public virtual void ReleaseId(short id)
    {
      // Deallocate runs first and throws for an id that is not allocated, leaving nextId and
      // lastFreeId unchanged. Releasing nextId-1 shrinks the range by one. After exhaustion nextId
      // is NULL_ID and nextId-1 is -2, which never matches, so every release goes to the single
      // cache.
      lock (this)
      {
        // Entrypoint information.
        if (tc.EntryEnabled) Tr.Entry(tc, "releaseId", new object[] { id.ToString() });

        // Release the ids bit in the bit map.
        Deallocate(id);

        // Did we release the last id allocated?
        if (id == nextId-1)
        {
          // Move next id back to this id, then look to see if there are any
          // free ids we can extend the range with.
          nextId = id;

          // Note that this could be the case if the last id makes the range contiguous.
          if (nextId == lastFreeId)
          {
            lastFreeId = NULL_ID;
          }
        }
        else
        {
          // If the id is not the last then replace the last free id with this id.
          lastFreeId = id;
        }

        // Exit
        if (tc.EntryEnabled) Tr.Exit(tc, "releaseId");
      }
    }

    /// <summary> Method to allocate an id in the bit map.
    /// 
    /// </summary>
    /// <param name="id">
    /// The id to be allocated.
    /// </param>
    private void Allocate(short id)
    {
      // Entrypoint information.
      if (tc.EntryEnabled) Tr.Entry(tc, "allocate", new object[] { id.ToString() } );

      // First convert the id into an index into the allocation map.
      int bitNo = id % 8 + 1;
      // For ids 0 to maxId this equals id / 8, and bitNo runs 1 to 8, mapping to masks 0x01 to
      // 0x80. Example: id 13 gives byte 1, bitNo 6, mask 0x20. A negative id gives a negative
      // index and throws IndexOutOfRangeException.
      int byteIndex = (int)Math.Floor((double)(id / 8.0f));

      // Retrieve the byte to change.
      byte idByte = allocMap[byteIndex];
      
      // Now set the required bit.
      if (bitNo == 1)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x01) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x01;
      }
      else if (bitNo == 2)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x02) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x02;
      }
      else 	if (bitNo == 3)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x04) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x04;
      }
      else 	if (bitNo == 4)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x08) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x08;
      }
      else 	if (bitNo == 5)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x10) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x10;
      }
      else 	if (bitNo == 6)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x20) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x20;
      }
      else 	if (bitNo == 7)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x40) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x40;
      }
      else 	if (bitNo == 8)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x80) != 0)
        {
          throw new IdAllocatorException();
        }
        idByte |= 0x80;
      }
      // Written back only if no branch threw, so a duplicate allocation leaves the map unchanged.
      allocMap[byteIndex] = idByte;
      // Exit
      if (tc.EntryEnabled) Tr.Exit(tc, "allocate");
    }

    /// <summary> Method to deallocate an id in the bit map.
    /// 
    /// </summary>
    /// <param name="id">
    /// The id to be deallocated.
    /// </param>
    private void Deallocate(short id)
    {
      // Entrypoint information.
      if (tc.EntryEnabled) Tr.Entry(tc, "deallocate", new object[] { id.ToString() });

      // First convert the id into an index into the allocation map.
      int bitNo = id % 8 + 1;
      int byteIndex = (int)Math.Floor((double)(id / 8.0f));
      
      // Retrieve the byte to change.
      byte idByte = allocMap[byteIndex];
      // From here on the byte is inverted, so a set bit means the id is free. Each branch below
      // therefore throws IdAllocatorException when the id was not allocated, then sets the
      // inverted bit, which clears the allocation.
      idByte ^= 0xFF;
      
      // Now set the required bit.
      if (bitNo == 1)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x01) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x01;
      }
      else if (bitNo == 2)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x02) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x02;
      }
      else 	if (bitNo == 3)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x04) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x04;
      }
      else 	if (bitNo == 4)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x08) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x08;
      }
      else 	if (bitNo == 5)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x10) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x10;
      }
      else 	if (bitNo == 6)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x20) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x20;
      }
      else 	if (bitNo == 7)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x40) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x40;
      }
      else 	if (bitNo == 8)
      {
        // If this id is already allocated then an exception is thrown.
        if ((idByte & 0x80) != 0)
        {
          throw new IdAllocatorException();
        }

        idByte |= 0x80;
      }
      // Inverting again restores the other seven bits and leaves the released bit clear. Example:
      // 0x2F releasing an id at mask 0x20 becomes 0xD0, then 0xF0, and is stored as 0x0F.
      allocMap[byteIndex] = (byte)(idByte ^ 0xFF);

      // Exit
      if (tc.EntryEnabled) Tr.Exit(tc, "deallocate");
    }
  }
}
