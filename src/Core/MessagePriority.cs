namespace IBM.XMS.Core
{
  /// <summary>
  /// The priority at which data is sent.
  /// </summary>
  public enum MessagePriority
  {
    /// <summary>
    /// Values run from 0 to 15 with gaps; Medium is 7.
    /// </summary>
    Lowest = 0,
    Low = 2,
    Medium = 7,
    High = 12,
    Highest = 15
  }
} // Namespace IBM.XMS.Core
