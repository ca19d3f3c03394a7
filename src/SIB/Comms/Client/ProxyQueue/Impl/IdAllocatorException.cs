namespace IBM.XMS.SIB.Comms.Client.ProxyQueue.Impl
{
	using System;

	/// <summary>
	/// Carries no message or inner exception; only the parameterless constructor exists.
	/// </summary>
	internal sealed class IdAllocatorException : Exception
	{
		/// <summary>
		/// Public default constructor.
		/// </summary>
		public IdAllocatorException() : base() { }
	}
}
