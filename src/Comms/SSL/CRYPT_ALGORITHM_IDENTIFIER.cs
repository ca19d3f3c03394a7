using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// An algorithm and its parameters (CRYPT_ALGORITHM_IDENTIFIER).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  internal struct CRYPT_ALGORITHM_IDENTIFIER
  {
    /// <summary>
    /// Sequential layout means field order must match the native struct. The string is marshalled
    /// as ANSI.
    /// </summary>
    [MarshalAs(UnmanagedType.LPStr)]
    public string pszObjId;
    public CRYPT_BLOB Parameters;
  }
}
