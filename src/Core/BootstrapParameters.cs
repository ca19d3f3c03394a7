using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Where and how to bootstrap a connection to a bus.
  /// </summary>
  public class BootstrapParameters
  {
    /// <summary>
    /// All fields are plain strings and stay null until the caller sets them.
    /// </summary>
    public string ProviderEndpoints;

    public string TargetTransportChain;

    public string TargetSignificance;

    public string TargetGroupType;

    public string TargetGroupName;

    public string ConnectionProximity;

    public string ConnectionMode;
  }
} // Namespace IBM.XMS.Core
