using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Keeps the order of messages across sessions.
  /// </summary>
  public interface IOrderingContext
  {
  }
} // Namespace IBM.XMS.Core
