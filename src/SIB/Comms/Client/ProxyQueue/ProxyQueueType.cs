namespace IBM.XMS.SIB.Comms.Client.ProxyQueue
{
  /// <summary>
  /// The kinds of proxy queue.
  /// </summary>
  internal enum ProxyQueueType
  {
    /// <summary>
    /// Underlying values are 0, 1 and 2 in declaration order; reordering changes them.
    /// </summary>
    Asynch,
    ReadAhead,
    Ordered
  }
}
