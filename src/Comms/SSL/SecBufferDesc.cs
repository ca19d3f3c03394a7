using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// SSPI array of buffers (SecBufferDesc).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SecBufferDesc
	{
		public int ulVersion;
		/// <summary>
		/// cBuffers must equal the number of SecBuffer entries at pBuffers.
		/// </summary>
		public int cBuffers;
		public IntPtr pBuffers;
	}
}
