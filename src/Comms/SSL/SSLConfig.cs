using IBM.XMS.Util;

namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// Helper class to read the SSL configuration data.
	/// </summary>
	internal sealed class SSLConfig
	{
	#region keys

		/// <summary>
		/// Every key below is looked up in this one section.
		/// </summary>
		const string SSL_SECTION_NAME			    = "IBM.XMS/SSL";
		const string SSL_ENABLED				    = "SecureSocketsEnabled";
		const string KEYSTORE_FILENAME			    = "KeyStoreFileName";
		const string TRUSTSTORE_FILENAME   		    = "TrustStoreFileName";
		const string CLIENT_AUTHENTICATION		    = "ClientAuthentication";
		const string KEYSTORE_CLIENT_ISSUER		    = "KeyStoreClientIssuer";
		const string KEYSTORE_CLIENT_SUBJECT	    = "KeyStoreClientSubject";
						  
		const string BUFFER_SIZE		            = "BufferSize";
		/// <summary>
		/// 8 * 1024 = 8192 bytes, passed as the fallback value when BufferSize is read.
		/// </summary>
		const int    DEFAULT_BUFFER_SIZE   		    = 8 * 1024;
	#endregion

// Properties
		/// <summary>
		/// Returns true if SSL is enabled, false if disabled.
		/// </summary>
        internal static bool SecureSocketsEnabled
		{
			get
			{
				// Nothing is cached here, so each access goes back to ConfigMgr and sees the
				// current setting.
				return ConfigMgr.ReadBoolean(SSL_SECTION_NAME, SSL_ENABLED);
			}
		}


		/// <summary>
		/// Returns the name of the keystore file to be used by SSL,
		/// or null if the default file is to be used.
		/// </summary>
        internal static string KeyStoreFileName
		{
			get
			{
				return null;
			}
		}


		/// <summary>
		/// Returns the name of the trust store file to be used by SSLl,
		/// or null if the default file is to be used.
		/// </summary>
        internal static string TrustStoreFileName
		{
			get
			{
				return null;
			}
    	}


		/// <summary>
		/// Returns the KeyStoreClientIssuer.
		/// </summary>
        internal static string KeyStoreClientIssuer
		{
			get
			{
				return null;
			}
		}


		/// <summary>
		/// Returns the KeyStoreClientSubject.
		/// </summary>
        internal static string KeyStoreClientSubject
		{
			get
			{
				return null;
			}
		}



		/// <summary>
		/// Returns whether client authentication is used.
		/// </summary>
        internal static bool ClientAuthentication
		{
			get
			{
				return false;
			}
		}


		/// <summary>
		/// Returns the target TCP/IP buffer size to use when sending and
		/// receiving data.
		/// </summary>
        internal static int BufferSize
		{
			get
			{
				// The 0 is the bound argument and the constant is the default. Like the other
				// getters, this reads the value again on every access.
				return ConfigMgr.ReadInt32GreaterThan(SSL_SECTION_NAME, BUFFER_SIZE, 0, DEFAULT_BUFFER_SIZE);
			}
		}
	}
}
