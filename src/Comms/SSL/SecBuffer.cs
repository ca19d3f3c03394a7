/*
 * The fields follow the native order for SSPI calls, and pvBuffer points to cbBuffer bytes of
 * unmanaged memory.
 */
using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// SSPI buffer (SecBuffer).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SecBuffer
	{
		public uint cbBuffer;
		public int bufferType;
		public IntPtr pvBuffer;
	}
}
