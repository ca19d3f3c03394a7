using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// A session attached to a destination.
  /// </summary>
  public interface IDestinationSession
  {
    /// <summary>
    /// Consumer, producer, browser and bifurcated sessions all close through this method.
    /// </summary>
    void Close();

    ISICoreConnection Connection { get; }

    ISIDestinationAddress DestinationAddress { get; }
  }
} // Namespace IBM.XMS.Core
