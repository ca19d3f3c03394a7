using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A transaction.
  /// </summary>
  public interface ISITransaction
  {
  }
} // Namespace IBM.XMS.Core
