using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// A time in 100-nanosecond intervals since January 1, 1601 UTC (FILETIME).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct FILETIME
  {
    /// <summary>
    /// Low 32 bits come first, then high; sequential layout keeps the native order.
    /// </summary>
    public uint dwLowDateTime;
    public uint dwHighDateTime;
  }
}
