/*
 * A singleton reached through Instance. It is built once, when the class is first used, by loading
 * a type by name and calling its parameterless constructor.
 */
using System;

namespace IBM.XMS.Core
{
  /// <summary>
  /// Creates destination addresses.
  /// </summary>
  public abstract class SIDestinationAddressFactory
  {
    private const string FACTORY_IMPL = "IBM.XMS.Formats.MFP.JsDestinationAddressFactory";

    /// <summary>
    /// Type.GetType without an assembly name searches only the calling assembly and mscorlib. If
    /// the type is not found or the cast fails, the type initializer throws, and every later use of
    /// the class throws TypeInitializationException.
    /// </summary>
    private static readonly SIDestinationAddressFactory instance_ =
      (SIDestinationAddressFactory)Activator.CreateInstance(Type.GetType(FACTORY_IMPL));

    public static SIDestinationAddressFactory Instance
    {
      get
      {
        return instance_;
      }
    }

    public abstract ISIDestinationAddress CreateSIDestinationAddress(string destinationName, bool localOnly);
  }
} // Namespace IBM.XMS.Core
