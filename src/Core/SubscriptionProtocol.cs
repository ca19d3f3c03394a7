namespace IBM.XMS.Core
{
  /// <summary>
  /// How subscribers receive messages.
  /// </summary>
  public enum SubscriptionProtocol
  {
    /// <summary>
    /// No explicit values, so the members are 0, 1 and 2 in declaration order. Reordering them
    /// changes those values.
    /// </summary>
    Unicast,
    Multicast,
    UnicastAndMulticast
  }
} // Namespace IBM.XMS.Core
