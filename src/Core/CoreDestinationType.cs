namespace IBM.XMS.Core
{
  /// <summary>
  /// The type of a destination.
  /// </summary>
  public enum CoreDestinationType : short
  {
    /// <summary>
    /// Queue is 0, so an unset CoreDestinationType field reads as Queue.
    /// </summary>
    Queue = 0,
    Port = 1,
    Service = 2,
    TopicSpace = 3
  }
} // Namespace IBM.XMS.Core
