namespace IBM.XMS.Core
{
  /// <summary>
  /// The quality of service of a message.
  /// </summary>
  public enum Reliability : byte
  {
    None = 0,
    /// <summary>
    /// NONE is an alias of None; both have the value 0.
    /// </summary>
    NONE = None,
    BestEffortNonPersistent = 1,
    ExpressNonPersistent = 2,
    ReliableNonPersistent = 3,
    ReliablePersistent = 4,
    AssuredPersistent = 5,
    NotSpecified = 0xFF
  }
} // Namespace IBM.XMS.Core
