using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The handle of a message.
  /// </summary>
  public interface SIMessageHandle
  {
  }
} // Namespace IBM.XMS.Core
