using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// An XA resource.
  /// </summary>
  public interface ISIXAResource
  {
  }
} // Namespace IBM.XMS.Core
