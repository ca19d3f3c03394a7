namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// A structure that encompases all the client side properties required to start an SSL connection.
	/// </summary>
	public class SSLProperties
	{
		/// <summary>
		/// This is a plain holder. Setters store values as given, with no checks for null or empty
		/// strings, so callers validate before connecting.
		/// </summary>
		private string serverName;
		private SecureProtocolType secureProtocol;
		private string clientCertFriendlyName;
		private string cipherSpec;

	/// <summary>
	/// The Distinguished Name of the server to connect to.
	/// </summary>
		public string ServerName 
		{
			get {return serverName;}
			set {serverName = value;}
		}

	/// <summary>
	/// The SecureProtocol enables you to specify the type of SSL encryption the server and client will use.
	/// </summary>
		public SecureProtocolType SecureProtocol
	{
			get {return secureProtocol;}
			set {secureProtocol = value;}
		}

	/// <summary>
	/// The name of the client certificate as it appears in the certificate store.
	/// </summary>
		public string ClientCertFriendlyName
		{
			get {return clientCertFriendlyName;}
			set {clientCertFriendlyName = value;}
		}

	/// <summary>
	/// The SSL CipherSpec to be used.
	/// </summary>
		public string CipherSpec
		{
			get {return cipherSpec;}
			set {cipherSpec = value;}
		}
	}
}
