using System;

namespace IBM.XMS.WMQI
{
  /// <summary>
  ///  A PriorityQueue is a heap-based priority queue.  The priorities associated with each
  ///  node are long numbers.  For example:
  /// 
  ///  PriorityQueue q = new PriorityQueue();
  ///  q.Put(8, "eight");
  ///  q.Put(17, "seventeen");
  ///  q.Put(5, "five");
  /// 
  ///  Console.WriteLine("min element has priority " + q.MinPriority);
  ///  String s = (String) q.MinElement();
  ///  Console.WriteLine("min element is " + s);
  /// 
  /// yields the output:
  /// 
  ///  min element has priority 5
  ///  min element is five
  /// 
  /// The following loop empties the queue in priority order:
  ///
  /// while (!q.IsEmpty)
  ///   q.Get();
  /// 
  /// The code
  ///
  /// PriorityQueueNode node = q.MinNode;
  /// Object obj = node.val;
  /// long priority = node.priority;
  /// 
  /// could be used to retrieve the information from the current node without removing
  /// it from the queue
  /// 
  /// WARNING - CHANGING PRIORITIES
  /// Changing the priority of objects already in a queue can be difficult.  It is better
  /// to remove the node, change its priority, and re-insert it.  If, however, the objects
  /// in the queue are guaranteed not to change priority, use the method
  /// ChangePriorityAll(change);
  ///
  /// see ChangePriority() and ChangePriorityAll() for more details.
  /// </summary>
  internal class PriorityQueue
  {
    private const int DEFAULT_START_SIZE = 16;
    private int queueLen; // number of elements

    //min-heap
    private PriorityQueueNode[] elements;

    public PriorityQueue()
      : this(DEFAULT_START_SIZE)
    {
    }

    public PriorityQueue(int startSize)
    {
      // A start size of 0 leaves no array; the first Put allocates DEFAULT_START_SIZE slots.
      if (startSize != 0)
        elements = new PriorityQueueNode[startSize];
      else
        elements = null;

      queueLen = 0;
    }

    /// <summary>
    /// Remove and return the node with the lowest priority.
    /// </summary>
    public PriorityQueueNode Min
    {
      // The last node fills the root's slot and sinks to its place. With one node, it is moved
      // onto itself and queueLen drops to 0.
      get
      {
        PriorityQueueNode retNode = null;

        if (queueLen != 0)
        {
          retNode = elements[0];

          SetElement(elements[--queueLen], 0);

          Heapify(0);
        }

        return retNode;
      }
    }

    /// <summary>
    ///  Copy the queue, keeping only the occupied part of the heap
    /// </summary>
    public virtual Object Clone()
    {
      // The copy's capacity is exactly queueLen and its nodes are new objects, so handles from
      // this queue do not work on the clone.
      PriorityQueue newQueue = new PriorityQueue(queueLen);

      newQueue.queueLen = queueLen;

      if (queueLen > 0)
        for (int i = 0; i < queueLen; i++)
          newQueue.SetElement(new PriorityQueueNode(elements[i].priority, elements[i].val), i);
      else
        newQueue.elements = null;

      return newQueue;
    }

    private int Parent(int i)
    {
      // Example: slots 1 and 2 have parent 0, and slots 5 and 6 have parent 2.
      return (i - 1) / 2;
    }

    private int Left(int i)
    {
      return 2 * i + 1;
    }

    private int Right(int i)
    {
      return 2 * i + 2;
    }

    /// <summary>
    /// True if the queue has no elements
    /// </summary>    
    public bool IsEmpty
    {
      get { return queueLen == 0; }
    }

    /// <summary>
    ///  number of elements in the queue
    /// </summary>    
    public int Count
    {
      get { return queueLen; }
    }

    public void Put(PriorityQueueNode node)
    {
      if (elements == null || queueLen == elements.Length)
      {
        // enlarge array by doubling its size
        PriorityQueueNode[] tempArray = new PriorityQueueNode[Math.Max(2 * queueLen, DEFAULT_START_SIZE)];

        if (queueLen > 0)
          Array.Copy(elements, 0, tempArray, 0, queueLen);

        elements = tempArray;
      }

      int pos = queueLen++;
      SetElement(node, pos);
      MoveUp(pos);
    }

    private void MoveUp(int pos)
    {
      PriorityQueueNode temp = elements[pos];
      long pTemp = temp.priority;

      // Parents are shifted down into the hole until one is no larger. A parent of equal priority
      // stops the climb, so equal priorities keep their relative order on insert.
      while (pos > 0 && elements[Parent(pos)].priority > pTemp)
      {
        SetElement(elements[Parent(pos)], pos);
        pos = Parent(pos);
      }

      SetElement(temp, pos);
    }

    private void SetElement(PriorityQueueNode node, int pos)
    {
      elements[pos] = node;
      node.pos = pos;
    }

    /// <summary>
    /// Sinks a node until neither child is smaller. When both children are smaller and equal, the
    /// left one is chosen.
    /// </summary>
    private void Heapify(int position)
    {
      int smallest = -1;
      int left, right;
      int current = position;

      while (current != smallest)
      {
        smallest = current;
        left = Left(smallest);
        right = Right(smallest);

        if (left < queueLen && elements[left].priority < elements[smallest].priority)
          current = left;
        else
          current = smallest;

        if (right < queueLen && elements[right].priority < elements[current].priority)
          current = right;
	
	      if (current != smallest)
	      {
	        PriorityQueueNode temp = elements[current];
	        SetElement(elements[smallest], current);
	        SetElement(temp, smallest);
	      }
	    }
    }

    /// <summary>
    /// Peek at a node
    /// </summary>    
    public virtual PriorityQueueNode MinNode
    {
      get
      {
        PriorityQueueNode retNode = null;
        if (queueLen > 0)
        {
          retNode = elements[0];
        }
        return retNode;
      }
    }

    /// <summary>
    /// Peeks at the priority of the next node which Get() or MinNode will return
    /// </summary>    
    public virtual long MinPriority
    {
      get
      {
        // An empty queue reports 0, the same as a node whose priority is 0.
        long retPriority = 0;
        if (queueLen > 0)
        {
          retPriority = elements[0].priority;
        }

        return retPriority;
      }
    }

    /// <summary>
    /// Add an element into the priority queue with the given priority
    /// </summary>
    public virtual Object Put(long priority, Object val)
    {
      PriorityQueueNode tempNode = new PriorityQueueNode(priority, val);
      Put(tempNode);

      return tempNode;
    }

    /// <summary>
    /// Remove and return the next element to exit this queue.  The element is removed.
    /// </summary>    
    public virtual Object Get()
    {
      if (queueLen == 0)
        return null;
      else
        return Min.val;
    }

    /// <summary>
    /// Peek at the next element.
    /// </summary>    
    public virtual Object MinElement()
    {
      if (queueLen == 0)
        return null;
      else
        return MinNode.val;
    }

    /// <summary>
    /// This function should be used with extreme caution.  It changes all the priorities of elements in
    /// the queue.  It is dangerous when the new priorities are not consistent with the old priorities.
    /// For example the change should only be used when the priorities of the entire queue are time
    /// dependent.  If the change is applied to objects belonging to two queues, it must affect both
    /// equally - that is, the same change must be applied to both queues
    /// </summary>
    public virtual void ChangePriorityAll(long change)
    {
      // Nothing is reordered; the heap stays valid only because every node shifts by the same
      // amount.
      for (int loop = 0; loop < queueLen; loop++)
      {
        elements[loop].priority += change;
      }
    }

    /// <summary>
    /// Adjust the priority of a node currently sitting in the queue.  value should be a handle
    /// sent back to the user during the initial Put() on the node.
    /// </summary>
    public virtual void ChangePriority(long change, Object handle)
    {
      // The handle must be a node now in this queue. A change of 0 takes the MoveUp branch and
      // leaves the node in place.
      PriorityQueueNode node = (PriorityQueueNode)handle;
      int position = node.pos;
      node.priority += change;

      if (change > 0)
      {
        // element is at least as deep as original, may need to move deeper into queue
        Heapify(position);
      }
      else
      {
        // change is negative, so the element may have moved toward front of queue
        MoveUp(position);
      }
    }

    /// <summary>
    /// Remove a node from the middle of the queue.  value should be a handle
    /// sent back to the user during the initial Put() on the node.
    /// </summary>
    public virtual void Remove(PriorityQueueNode node)
    {
      // The last node fills the removed node's slot, then sinks or rises depending on how its
      // priority compares with the removed one's.
      int pos = node.pos;
      SetElement(elements[--queueLen], pos);
      if (elements[pos].priority > node.priority)
      {
        Heapify(pos);
      }
      else
      {
        MoveUp(pos);
      }
    }

    /// <summary>
    /// Dirty print queue
    /// </summary>
    public override String ToString()
    {
      if (queueLen == 0) return "null";

      String ret = elements[0].ToString();

      for (int i = 1; i < queueLen; i++)
        ret += ", " + elements[i];

      return ret;
    }
  }
}
