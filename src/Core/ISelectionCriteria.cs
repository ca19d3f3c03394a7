using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// The discriminator and selector that choose messages.
  /// </summary>
  public interface ISelectionCriteria
  {
    /// <summary>
    /// All three are settable, so an instance may be changed after creation.
    /// </summary>
    string Discriminator { get; set; }

    string SelectorString { get; set; }

    SelectorDomain SelectorDomain { get; set; }
  }
} // Namespace IBM.XMS.Core
