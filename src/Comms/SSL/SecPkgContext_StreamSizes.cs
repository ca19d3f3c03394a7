using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// Sizes of the parts of a stream message (SecPkgContext_StreamSizes).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct SecPkgContext_StreamSizes
	{
		public uint cbHeader;
		public uint cbTrailer;
		/// <summary>
		/// EncryptMessage sends at most cbMaximumMessage payload bytes per packet.
		/// </summary>
		public uint cbMaximumMessage;
		public uint cBuffers;
		public uint cbBlockSize;
	}
}
