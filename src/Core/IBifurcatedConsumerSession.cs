using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A session that works on the messages locked by another consumer session.
  /// </summary>
  public interface IBifurcatedConsumerSession : IDestinationSession
  {
    /// <summary>
    /// ReadAndDeleteSet and DeleteSet take a transaction; ReadSet and UnlockSet take only the
    /// handles.
    /// </summary>
    ISIBusMessage[] ReadSet(SIMessageHandle[] msgHandles);

    ISIBusMessage[] ReadAndDeleteSet(SIMessageHandle[] msgHandles, ISITransaction tran);

    void DeleteSet(SIMessageHandle[] msgHandles, ISITransaction tran);

    void UnlockSet(SIMessageHandle[] msgHandles);
  }
} // Namespace IBM.XMS.Core
