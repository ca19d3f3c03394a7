using System;

namespace IBM.XMS.WMQI
{
  /// <summary>
  ///  A single entry of a PriorityQueue, holding its priority, its position
  ///  in the heap and the stored value
  /// </summary>
  internal class PriorityQueueNode
  {
    public long priority;
    /// <summary>
    /// Not set by the constructor. It stays 0 until the owning queue places the node in the heap.
    /// </summary>
    public int pos;
    public Object val;

    /// <summary>
    /// The priority is stored as given and the value may be null.
    /// </summary>
    public PriorityQueueNode(long p, Object obj)
    {
      priority = p;
      val = obj;
    }
  }
}
