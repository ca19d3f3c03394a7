namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// A SecBuffer whose data has been copied into managed memory.
	/// </summary>
	internal struct ManagedSecBuffer
	{
		/// <summary>
		/// cbBuffer mirrors the length of pvBuffer; an empty buffer has 0 and null.
		/// </summary>
		public uint cbBuffer;
		public int bufferType;
		public byte[] pvBuffer;
	}
}
