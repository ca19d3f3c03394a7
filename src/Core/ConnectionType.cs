namespace IBM.XMS.Core
{
  /// <summary>
  /// The kind of messaging provider.
  /// </summary>
  public enum ConnectionType
  {
    /// <summary>
    /// Values start at 1, so a default of 0 matches no member.
    /// </summary>
    WMQ = 1,
    WMQI = 2,
    WPM = 3
  }
} // Namespace IBM.XMS.Core
