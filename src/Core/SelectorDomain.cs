namespace IBM.XMS.Core
{
  /// <summary>
  /// The language of a selector.
  /// </summary>
  public enum SelectorDomain : short
  {
    /// <summary>
    /// Negative sentinel value. The enum is backed by short, so every value must fit in 16 bits.
    /// </summary>
    Unspecified = -1,
    SIMessage = 0,
    JMS = 1
  }
} // Namespace IBM.XMS.Core
