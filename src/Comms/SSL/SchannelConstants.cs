/*
 * Schannel and CryptoAPI numeric values used by the SSL code: SCHANNEL_CRED flags and version,
 * attribute IDs for QueryContextAttributes, client and server protocol bits, algorithm IDs built
 * from class, type and sub-ID fields, and the package name passed to AcquireCredentialsHandleW.
 */
namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// This class contains all constants used by Schannel.
  /// </summary>
  internal class SchannelConstants
  {
    // SCHANNEL_CRED dword flags
    internal const int SCH_CRED_NO_SYSTEM_MAPPER = 0x00000002;
    /// <summary>
    /// Each flag is a single bit meant to be ORed into SCHANNEL_CRED.dwFlags. Crypt combines
    /// NO_DEFAULT_CREDS and MANUAL_CRED_VALIDATION into 0x18.
    /// </summary>
    internal const int SCH_CRED_MANUAL_CRED_VALIDATION = 0x00000008;
    internal const int SCH_CRED_NO_SERVERNAME_CHECK = 0x00000004;
    internal const int SCH_CRED_NO_DEFAULT_CREDS = 0x00000010;
    internal const int SCH_CRED_AUTO_CRED_VALIDATION = 0x00000020;
    internal const int SCH_CRED_USE_DEFAULT_CREDS = 0x00000040;
    internal const int SCH_CRED_DISABLE_RECONNECTS = 0x00000080;
    internal const int SCH_CRED_REVOCATION_CHECK_END_CERT = 0x00000100;
    internal const int SCH_CRED_REVOCATION_CHECK_CHAIN = 0x00000200;
    internal const int SCH_CRED_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000400;
    internal const int SCH_CRED_IGNORE_NO_REVOCATION_CHECK = 0x00000800;
    internal const int SCH_CRED_IGNORE_REVOCATION_OFFLINE = 0x00001000;

	// SCHANNEL_CRED 
	internal const int SCHANNEL_CRED_VERSION = 0x00000004;

    // SecPkgContext
    internal const int SECPKG_ATTR_ISSUER_LIST = 0x50; // returns SecPkgContext_IssuerListInfo
    internal const int SECPKG_ATTR_REMOTE_CRED = 0x51; // returns SecPkgContext_RemoteCredentialInfo
    internal const int SECPKG_ATTR_LOCAL_CRED = 0x52; // returns SecPkgContext_LocalCredentialInfo
    /// <summary>
    /// Crypt passes this ID to get the peer certificate context pointer in
    /// ValidateServerCertificate.
    /// </summary>
    internal const int SECPKG_ATTR_REMOTE_CERT_CONTEXT = 0x53; // returns PCCERT_CONTEXT
    internal const int SECPKG_ATTR_LOCAL_CERT_CONTEXT = 0x54; // returns PCCERT_CONTEXT
    internal const int SECPKG_ATTR_ROOT_STORE = 0x55; // returns HCERTCONTEXT to the root store
    internal const int SECPKG_ATTR_SUPPORTED_ALGS = 0x56; // returns SecPkgContext_SupportedAlgs
    internal const int SECPKG_ATTR_CIPHER_STRENGTHS = 0x57; // returns SecPkgContext_CipherStrengths
    internal const int SECPKG_ATTR_SUPPORTED_PROTOCOLS = 0x58; // returns SecPkgContext_SupportedProtocols
    /// <summary>
    /// Crypt passes this ID in GetNewClientCredentials to get the list of CAs the server accepts.
    /// </summary>
    internal const int SECPKG_ATTR_ISSUER_LIST_EX = 0x59; // returns SecPkgContext_IssuerListInfoEx
    internal const int SECPKG_ATTR_CONNECTION_INFO = 0x5A; // returns SecPkgContext_ConnectionInfo
    internal const int SECPKG_ATTR_EAP_KEY_BLOCK = 0x5B; // returns SecPkgContext_EapKeyBlock
    internal const int SECPKG_ATTR_MAPPED_CRED_ATTR = 0x5C; // returns SecPkgContext_MappedCredAttr
    internal const int SECPKG_ATTR_SESSION_INFO = 0x5D; // returns SecPkgContext_SessionInfo
    internal const int SECPKG_ATTR_APP_DATA = 0x5E;  // sets/returns SecPkgContext_SessionAppData

    /// <summary>
    /// Server and client roles have separate bits, and a client credential uses only the client
    /// ones, e.g. SP_PROT_SSL3 = 0x10 | 0x20 = 0x30.
    /// </summary>
    internal const int SP_PROT_SSL3_SERVER = 0x00000010;
    internal const int SP_PROT_SSL3_CLIENT = 0x00000020;
    internal const int SP_PROT_SSL3 = SP_PROT_SSL3_SERVER | SP_PROT_SSL3_CLIENT;

    internal const int SP_PROT_TLS1_SERVER = 0x00000040;
    internal const int SP_PROT_TLS1_CLIENT = 0x00000080;
    internal const int SP_PROT_TLS1 = SP_PROT_TLS1_SERVER | SP_PROT_TLS1_CLIENT;

    // SCHANNEL_CRED paCred cipher choices.
    internal const int ALG_CLASS_DATA_ENCRYPT = (3 << 13);
    /// <summary>
    /// The class sits at bit 13 and up, the type at bit 9 and up, and the sub-ID in the low bits.
    /// An algorithm ID is the OR of these three fields.
    /// </summary>
    internal const int ALG_CLASS_HASH = (4 << 13);
    internal const int ALG_CLASS_KEY_EXCHANGE = (5 << 13);

    internal const int ALG_TYPE_ANY = 0;
    internal const int ALG_TYPE_RSA = (2 << 9);
    internal const int ALG_TYPE_BLOCK = (3 << 9);
    internal const int ALG_TYPE_STREAM = (4 << 9);


    // Hash algorithm Algorithm IDs
    internal const int ALG_SID_MD5 = 3;
    internal const int ALG_SID_SHA1 = 4;

    /// <summary>
    /// Sub-IDs are unique only within a class and type. RC4 and DES both use 1, and MD5 and 3DES
    /// both use 3, and the class and type bits keep the full IDs apart.
    /// </summary>
    internal const int ALG_SID_RSA_ANY = 0;
    internal const int ALG_SID_ANY = 0;
    internal const int ALG_SID_DES = 1;
    internal const int ALG_SID_3DES = 3;
    internal const int ALG_SID_AES_128 = 14;
    internal const int ALG_SID_AES_256 = 16;
    internal const int ALG_SID_RC2 = 2;
    internal const int ALG_SID_RC4 = 1;

    // Cipher Algorithms
    internal const int CALG_RSA_KEYX = (ALG_CLASS_KEY_EXCHANGE | ALG_TYPE_RSA | ALG_SID_RSA_ANY);  //0xa400
    /// <summary>
    /// NULL encryption is the data-encrypt class with type and sub-ID both zero.
    /// </summary>
    internal const int CALG_NULL = (ALG_CLASS_DATA_ENCRYPT);  //0x6000
    internal const int CALG_RC2 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_RC2); //0x6602
    internal const int CALG_RC4 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_STREAM | ALG_SID_RC4); //0x6801
    internal const int CALG_DES = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_DES);  //0x6601
    internal const int CALG_3DES = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_3DES);  //0x6603
    /// <summary>
    /// Example: 0x6000 | 0x600 | 14 gives the AES-128 value.
    /// </summary>
    internal const int CALG_AES_128 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_AES_128); //0x660e
    internal const int CALG_AES_256 = (ALG_CLASS_DATA_ENCRYPT | ALG_TYPE_BLOCK | ALG_SID_AES_256); //0x6610

    /// <summary>
    /// Hash IDs use ALG_TYPE_ANY, so only the class and sub-ID bits are set: 0x8000 | 3.
    /// </summary>
    internal const int CALG_MD5 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_MD5); //0x8003
    internal const int CALG_SHA1 = (ALG_CLASS_HASH | ALG_TYPE_ANY | ALG_SID_SHA1); //0x8004

    // Unified Schannel name
    internal const string UNISP_NAME = "Microsoft Unified Security Protocol Provider";
}
}
/*                                                                            */
/* End of SchannelConstants.cs                                                */
/*                                                                            */
