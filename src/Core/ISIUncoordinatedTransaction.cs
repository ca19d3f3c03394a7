using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A local transaction.
  /// </summary>
  public interface ISIUncoordinatedTransaction : ISITransaction
  {
    /// <summary>
    /// Created by ISICoreConnection.CreateUncoordinatedTransaction and passed wherever an
    /// ISITransaction is taken.
    /// </summary>
    void Commit();

    void Rollback();
  }
} // Namespace IBM.XMS.Core
