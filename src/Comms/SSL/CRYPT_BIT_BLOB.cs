using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// An array of bits (CRYPT_BIT_BLOB).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct CRYPT_BIT_BLOB
  {
    /// <summary>
    /// cbData counts bytes at pbData, and cUnusedBits counts unused bits in the last byte.
    /// </summary>
    public int cbData;
    public IntPtr pbData;
    public int cUnusedBits;
  }
}
