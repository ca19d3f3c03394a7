namespace IBM.XMS.Core
{
  /// <summary>
  /// How a temporary destination distributes messages.
  /// </summary>
  public enum Distribution : short
  {
    /// <summary>
    /// One is 0, so an unset Distribution field reads as One.
    /// </summary>
    One = 0,
    All = 1
  }
} // Namespace IBM.XMS.Core
