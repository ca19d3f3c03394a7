using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// SSPI handle to a credential or a security context (SecHandle).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SecHandle
	{
		/// <summary>
		/// Copies share one native handle; deleting through one invalidates every copy.
		/// </summary>
		public IntPtr dwLower;
		public IntPtr dwUpper;
	}
}
