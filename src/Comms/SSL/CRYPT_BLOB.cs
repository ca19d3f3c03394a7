using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// An array of bytes (CRYPT_INTEGER_BLOB, CERT_NAME_BLOB and the other CRYPT_*_BLOB types).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct CRYPT_BLOB
  {
    /// <summary>
    /// cbData is the byte count at pbData. Keep the field order, because the layout mirrors the
    /// native struct.
    /// </summary>
    public int cbData;
    public IntPtr pbData;
  }
}
