using System;
using System.Text;
using System.Runtime.InteropServices;

using IBM.XMS.Util;


namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// Static P/Invoke declarations and constants for crypt32.dll. SetLastError is set on every
  /// import, so Marshal.GetLastWin32Error must be read straight after a failing call, before any
  /// other interop call can overwrite it.
  /// </summary>
  sealed class WinCrypt
  {
    /// <summary>
    /// Enhanced key usage OID for TLS client authentication, as a dotted string.
    /// </summary>
    internal const string szOID_PKIX_KP_CLIENT_AUTH = "1.3.6.1.5.5.7.3.2";

    // CertChainFindIssuerPara -> dwFindType
    internal const int CERT_CHAIN_FIND_BY_ISSUER = 1;

    /// <summary>
    /// The low 16 bits of an encoding type select the certificate encoding and the high 16 bits the
    /// message encoding. For example, X509_ASN_ENCODING | PKCS_7_ASN_ENCODING = 0x00010001.
    /// </summary>
    internal const uint CERT_ENCODING_TYPE_MASK = 0x0000FFFF;
    /// <summary>
    /// Declared uint because 0xFFFF0000 is larger than int.MaxValue.
    /// </summary>
    internal const uint CMSG_ENCODING_TYPE_MASK = 0xFFFF0000;
    internal const int CRYPT_ASN_ENCODING = 0x00000001;
    internal const int CRYPT_NDR_ENCODING = 0x00000002;
    internal const int X509_ASN_ENCODING = 0x00000001;
    internal const int X509_NDR_ENCODING = 0x00000002;
    internal const int PKCS_7_ASN_ENCODING = 0x00010000;
    internal const int PKCS_7_NDR_ENCODING = 0x00020000;

    /// <summary>
    /// Certificate field indices. They form the low half of a find type built from CERT_COMPARE_*
    /// (see CERT_COMPARE_SHIFT).
    /// </summary>
    internal const int CERT_INFO_VERSION_FLAG = 1;
    internal const int CERT_INFO_SERIAL_NUMBER_FLAG = 2;
    internal const int CERT_INFO_SIGNATURE_ALGORITHM_FLAG = 3;
    internal const int CERT_INFO_ISSUER_FLAG = 4;
    internal const int CERT_INFO_NOT_BEFORE_FLAG = 5;
    internal const int CERT_INFO_NOT_AFTER_FLAG = 6;
    internal const int CERT_INFO_SUBJECT_FLAG = 7;
    internal const int CERT_INFO_SUBJECT_PUBLIC_KEY_INFO_FLAG = 8;
    internal const int CERT_INFO_ISSUER_UNIQUE_ID_FLAG = 9;
    internal const int CERT_INFO_SUBJECT_UNIQUE_ID_FLAG = 10;
    internal const int CERT_INFO_EXTENSION_FLAG = 11;

    internal const int CERT_COMPARE_MASK = 0xFFFF;
    /// <summary>
    /// A find type is (compare &lt;&lt; 16) | info flag. For example, CERT_COMPARE_NAME_STR_W (8)
    /// &lt;&lt; 16 | CERT_INFO_SUBJECT_FLAG (7) = 0x80007, which is CERT_FIND_SUBJECT_STR_W below.
    /// </summary>
    internal const int CERT_COMPARE_SHIFT = 16;
    internal const int CERT_COMPARE_ANY = 0;
    internal const int CERT_COMPARE_SHA1_HASH = 1;
    internal const int CERT_COMPARE_NAME = 2;
    internal const int CERT_COMPARE_ATTR = 3;
    internal const int CERT_COMPARE_MD5_HASH = 4;
    internal const int CERT_COMPARE_PROPERTY = 5;
    internal const int CERT_COMPARE_PUBLIC_KEY = 6;
    /// <summary>
    /// Alias with the same value as CERT_COMPARE_SHA1_HASH, so it cannot share a switch with it.
    /// </summary>
    internal const int CERT_COMPARE_HASH = CERT_COMPARE_SHA1_HASH;
    internal const int CERT_COMPARE_NAME_STR_A = 7;
    internal const int CERT_COMPARE_NAME_STR_W = 8;
    internal const int CERT_COMPARE_KEY_SPEC = 9;
    internal const int CERT_COMPARE_ENHKEY_USAGE = 10;
    /// <summary>
    /// Alias with the same value as CERT_COMPARE_ENHKEY_USAGE.
    /// </summary>
    internal const int CERT_COMPARE_CTL_USAGE = CERT_COMPARE_ENHKEY_USAGE;
    internal const int CERT_COMPARE_SUBJECT_CERT = 11;
    internal const int CERT_COMPARE_ISSUER_OF = 12;
    internal const int CERT_COMPARE_EXISTING = 13;
    internal const int CERT_COMPARE_SIGNATURE_HASH = 14;
    internal const int CERT_COMPARE_KEY_IDENTIFIER = 15;
    internal const int CERT_COMPARE_CERT_ID = 16;
    internal const int CERT_COMPARE_CROSS_CERT_DIST_POINTS = 17;

    /// <summary>
    /// Exactly one of the three formats (1 to 3) goes in the low bits, and any CERT_NAME_STR_*_FLAG
    /// bits are OR'd on top. For example, CERT_X500_NAME_STR | CERT_NAME_STR_REVERSE_FLAG =
    /// 0x02000003.
    /// </summary>
    internal const int CERT_SIMPLE_NAME_STR = 1;
    internal const int CERT_OID_NAME_STR = 2;
    internal const int CERT_X500_NAME_STR = 3;
    internal const int CERT_NAME_STR_SEMICOLON_FLAG = 0x40000000;
    internal const int CERT_NAME_STR_NO_PLUS_FLAG = 0x20000000;
    internal const int CERT_NAME_STR_NO_QUOTING_FLAG = 0x10000000;
    internal const int CERT_NAME_STR_CRLF_FLAG = 0x08000000;
    internal const int CERT_NAME_STR_COMMA_FLAG = 0x04000000;
    internal const int CERT_NAME_STR_REVERSE_FLAG = 0x02000000;
    internal const int CERT_NAME_STR_DISABLE_IE4_UTF8_FLAG = 0x00010000;
    internal const int CERT_NAME_STR_ENABLE_T61_UNICODE_FLAG = 0x00020000;
    internal const int CERT_NAME_STR_ENABLE_UTF8_UNICODE_FLAG = 0x00040000;

    /// <summary>
    /// In an issuer search these bits ask for checks on input. On return, a set bit marks a check
    /// that failed.
    /// </summary>
    internal const int CERT_STORE_SIGNATURE_FLAG = 0x0001;
    internal const int CERT_STORE_TIME_VALIDITY_FLAG = 0x0002;
    internal const int CERT_STORE_REVOCATION_FLAG = 0x0004;

    /// <summary>
    /// Output-only bits from an issuer search. They report that no CRL or no issuer was found for a
    /// check that was asked for.
    /// </summary>
    internal const int CERT_STORE_NO_CRL_FLAG = 0x00010000;
    internal const int CERT_STORE_NO_ISSUER_FLAG = 0x00020000;
    internal const int CERT_STORE_BASE_CRL_FLAG = 0x00000100;
    internal const int CERT_STORE_DELTA_CRL_FLAG = 0x00000200;

    /// <summary>
    /// Provider name for a store backed by a file. Pass it to CertOpenStore, which marshals it as a
    /// narrow string, with the file path in pvPara.
    /// </summary>
    internal const string sz_CERT_STORE_PROV_FILENAME_W = "File";

    // dwFlags
    internal const int CERT_STORE_CREATE_NEW_FLAG = 0x00002000;

    // CertGetCertificateChain -> dwFlags
    internal const uint CERT_CHAIN_REVOCATION_CHECK_END_CERT = 0x10000000;
    /// <summary>
    /// These chain flags are uint because CACHE_ONLY (0x80000000) does not fit in int. They are
    /// OR'd with each other into CertGetCertificateChain's dwFlags.
    /// </summary>
    internal const uint CERT_CHAIN_REVOCATION_CHECK_CHAIN = 0x20000000;
    internal const uint CERT_CHAIN_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x40000000;
    internal const uint CERT_CHAIN_REVOCATION_CHECK_CACHE_ONLY = 0x80000000;

    /// <summary>
    /// Predefined policy identifiers. They are passed as small integers in place of an OID string
    /// to CertVerifyCertificateChainPolicy.
    /// </summary>
    internal const int CERT_CHAIN_POLICY_BASE = 1;
    internal const int CERT_CHAIN_POLICY_AUTHENTICODE = 2;
    internal const int CERT_CHAIN_POLICY_AUTHENTICODE_TS = 3;
    internal const int CERT_CHAIN_POLICY_SSL = 4;
    internal const int CERT_CHAIN_POLICY_BASIC_CONSTRAINTS = 5;
    internal const int CERT_CHAIN_POLICY_NT_AUTH = 6;
    internal const int CERT_CHAIN_POLICY_MICROSOFT_ROOT = 7;

    /// <summary>
    /// Selects whether the SSL chain policy checks the chain as a client certificate or as a server
    /// certificate.
    /// </summary>
    internal const int AUTHTYPE_CLIENT = 1;
    internal const int AUTHTYPE_SERVER = 2;

    /// <summary>
    /// Bit flags combined with OR. Each set bit tells the SSL chain policy to skip that check, so a
    /// zero value keeps every check.
    /// </summary>
    internal const int SECURITY_FLAG_IGNORE_REVOCATION = 0x00000080;
    internal const int SECURITY_FLAG_IGNORE_UNKNOWN_CA = 0x00000100;
    internal const int SECURITY_FLAG_IGNORE_WRONG_USAGE = 0x00000200;
    internal const int SECURITY_FLAG_IGNORE_CERT_CN_INVALID = 0x00001000; // Expected CN is invalid
    internal const int SECURITY_FLAG_IGNORE_CERT_DATE_INVALID = 0x00002000; // Expired X509 Cert.

    /// <summary>
    /// Property id for CertGetCertificateContextProperty. The data returned is a wide string.
    /// </summary>
    internal const int CERT_FRIENDLY_NAME_PROP_ID = 11;

    #region SChannel API.

    /// <summary> 
    /// The CertOpenSystemStore function opens a certificate store based on the name of which system store to open. 
    /// </summary> 
    /// <param name="hProv">(which is usually NULL). Otherwise, the certificate store uses this crypto provider for opening 
    /// and operating on the store.</param> 
    /// <param name="szSubsystemProtocol">The name of which system store to open. Can be one or more of the following values defined 
    /// in the WinCrypt.h header file:</param> 
    /// Name of the store to be opened.If NULL, then the function uses the MY store name. 
    /// For a list of system stores, see System Store Information: 'My', 'MySPcCertificate', 'Root', 'TrustedPublisher', 'CA', or 'AddreesBook'. 
    /// This function opens the physical system store and registers it with a collection store that is represented by the returned handle. 
    /// If hProv is NULL, the function uses the MY store name. If the store is a service defined store, such as LOCAL_MACHINE, you must 
    /// specify the system and store name, such as LOCAL_MACHINE/Root. 
    /// </param> 
    /// <returns>Returns a handle of an opened certificate store. Each successful call to CertOpenSystemStore must have a corresponding 
    /// call to the CertCloseStore function to close the store handle.</returns> 
    /// <pre> 
    /// [DLLImport("crypt32.dll")] 
    /// public static extern IntPtr CertOpenSystemStoreW(int hProv, string szSubsystemProtocol); 
    /// </pre> 
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern IntPtr CertOpenSystemStoreW(IntPtr hProv, [MarshalAs(UnmanagedType.LPWStr)] string szSubsystemProtocol);


    /// <summary>
    /// The CertOpenStore function opens a certificate store using a specified store provider type. 
    /// </summary> 
    /// <param name="lpszStoreProvider">Name of the store provider</param> 
    /// <param name="dwEncodingType">Encoding type used by the store. Currently, both the X.509 certificate and the PKCS #7 encoding types are supported.</param> 
    /// <param name="hCryptProv">The default gets used if hCryptProv is NULL</param> 
    /// <param name="dwFlags">D Flags to use in the open flags, include only one Value.</param> 
    /// <param name="pvPara">LPCWSTR that points to a file path name</param> 
    /// <returns>If the function succeeds, the function returns a valid certificate store handle. If the function fails, NULL is returned</returns> 
    /// <pre> 
    ///   These are the valid values for dwFlags:   
    ///   Value                           | Meaning 
    ///   -------------------------------------------------------------------------- 
    ///   CERT_STORE_SIGNATURE_FLAG       | For SERIALIZED and FILE stores, the 
    ///                                   | Store signature is checked. For bundle  
    ///                                   | stores, the physical stores contained in the bundle are 
    ///                                   returned opened based on their store flags.  
    ///   CERT_STORE_TIME_VALIDITY_FLAG   | For SERIALIZED and FILE stores, 
    ///                                   | The CRLs are checked for time validity.  
    ///   CERT_STORE_REVOCATION_FLAG      | For SERIALIZED and FILE stores, 
    ///                                   | Retrieves base and delta CRLs 
    /// </pre>   
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern IntPtr CertOpenStore(
      [MarshalAs(UnmanagedType.LPStr)] string lpszStoreProvider,
      int dwEncodingType,
      IntPtr hCryptProv,
      int dwFlags,
      [MarshalAs(UnmanagedType.LPWStr)] string pvPara);


    /// <summary> 
    /// The CertCloseStore function closes a certificate store handle that was opened by any one of several certificate store open functions. 
    /// </summary> 
    ///
    /// <param name="hCertStore">Is the Certificate Store Handle that was returned by a call to the CertOpenStore or CertDuplicateStore function.</param> 
    /// <param name="dwFlags">Should be set to zero.</param> 
    /// <returns>Is TRUE if the store was closed; otherwise FALSE on failure with an appropriate error code being set.</returns> 
    /// <pre> 
    /// Each successful call to a CertOpenStore or CertDuplicateStore function must have a corresponding call to the CertCloseStore function. 
    /// The reference count of the collection store referenced by the store handle is decremented by this function. When a collection 
    /// store's reference count is zero, the collection store is closed and its memory freed. A collection store may be created from 
    /// the CertDuplicateStore function, the CertOpenStore function on a provider that returned a collection store, or one of the 
    /// CertCreate and CertOpen collection store type functions. 
    /// Note: It is an error to close a store handle with outstanding CertFreeCertificateContext handles for certificate, CRL, or CTL 
    /// contexts that were in the store. Call CertFreeCertificateContext for all outstanding added context handles before calling 
    /// CertCloseStore. Similarly, if CertGetSubjectCertificateFromStore or a Get*Context iteration function, such as 
    /// CertEnumCertificatesInStore, are being called in a loop, then the context is freed using CertFreeCertificateContext, before 
    /// returning from the loop. For example, breaking out of the loop early. 
    /// </pre> 
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool CertCloseStore(
      IntPtr hCertStore,
      int dwFlags);

    /// <summary>
    /// Pass IntPtr.Zero as pPrevChainContext to start, then the previous result to continue. A
    /// chain passed back in is freed by the call, so it must not be freed again.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern IntPtr CertFindChainInStore(
        IntPtr hCertStore,
        int dwCertEncodingType,
        int dwFindFlags,

        int dwFindType,
        //CERT_CHAIN_FIND_ISSUER
        ref CERT_CHAIN_FIND_ISSUER_PARA pvFindPara,

        IntPtr pPrevChainContext);
    /// <summary>
    /// Computed from the pointer size, so it differs between 32-bit (6*4+16 = 40) and 64-bit
    /// (6*8+16 = 64) processes. It must be set as the size field of the struct before the call.
    /// </summary>
    internal static int CERT_CHAIN_FIND_ISSUER_PARA_SIZE = IntPtr.Size * 6 + 16;


    /// <summary>
    /// pcbData counts bytes, not characters. Use it in and out: on entry it holds the buffer size,
    /// on return the size needed or written.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool CertGetCertificateContextProperty(
      IntPtr hCertStore,
      int dwPropId,
      StringBuilder pvData,
      ref uint pcbData);


    /// <summary>
    /// Declared uint while CertFindCertificateInStore takes an int find type, so callers cast. All
    /// three values fit in int, so the cast keeps them unchanged.
    /// </summary>
    internal static readonly uint CERT_FIND_ANY = 0;
    internal static readonly uint CERT_FIND_SUBJECT_STR_W = 0x80007;
    internal static readonly uint CERT_FIND_ISSUER_STR_W = 0x80004;

    /// <summary>
    /// pvFindPara is marshalled as a wide string, which matches the *_STR_W find types. Pass the
    /// previous result as pPrevCertContext to continue; that context is released by the call.
    /// IntPtr.Zero is returned when nothing more matches.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern IntPtr CertFindCertificateInStore(
      IntPtr hCertStore,
      int dwCertEncodingType,
      int dwFindFlags,
      int dwFindType,
      [MarshalAs(UnmanagedType.LPWStr)] string pvFindPara,
      IntPtr pPrevCertContext);


    /// <summary>
    /// The return value counts characters including the terminating null. A csz of 0 asks only for
    /// that size.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern int CertNameToStrW(
      int dwCertEncodingType,
      ref CRYPT_BLOB pName,
      int dwStrType,
      [MarshalAs(UnmanagedType.LPWStr)] string psz,
      int csz);


    /// <summary>
    /// Every context returned by a find, get or enum call that is not handed back to a later enum
    /// or find call must be released here, before its store is closed.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool CertFreeCertificateContext(
      IntPtr pCertContext);


    /// <summary>
    ///   Retrieves the next certificate in a store and obtains a pointer to its CERT_CONTEXT.
    /// </summary>
    /// <param name="hCertStore">[in] Handle to the store to be enumerated.</param>
    /// <param name="pSubjectContext">
    ///   [in] Pointer to a CERT_CONTEXT structure for a subject certificate.
    ///   All previous certificates returned by this function must be freed using CertFreeCertificate
    ///   <para>
    ///     If this parameter is not NULL, the function obtains the issuer of the specified subject context.
    ///   </para>          
    /// </param>
    /// <param name="pPrevIssuerContext">
    ///   [in, optional]
    ///   A pointer to the previous CERT_CONTEXT structure returned by this function.
    ///   <para>
    ///     On subsequent calls to the function, this parameter should be set to the previous CERT_CONTEXT structure returned by the function.
    ///   </para>
    ///   <para>          
    ///     If no issuer certificate has been found, this parameter must be NULL.
    ///   </para>
    /// </param>
    /// <param name="pdwFlags">
    ///   [in, out] Pointer to a DWORD that indicates the current status of the issuer search.
    ///   <para>
    ///     On the first call to the function, this variable must be set to zero. 
    ///     On subsequent calls, this variable is set to the conditions not met when the previous CERT_CONTEXT was found. 
    ///     Conditions represented by this parameter are typically named CERT_STORE_*_FLAG and CERT_STORE_NO_*_FLAG.
    ///   </para>   
    ///   <para> 
    ///     If  the  function  successfully  returns,  the  bit  that  corresponds  to  the issuer 
    ///     certificate matched is set and all other bits are cleared.
    ///   </para>
    ///   <para>
    ///     If  the  function  cannot  find an  issuer,  the  function  returns  NULL and this 
    ///     variable represents conditions not met for all candidate issuer certificates. 
    ///   </para>
    /// </param>
    /// <returns>
    /// <para>
    ///   If the function succeeds, a pointer to a read-only CERT_CONTEXT structure is returned. 
    ///   This  return  value  points  to a copy of the certificate context in the store, and 
    ///   must  be  passed to the CertFreeCertificateContext function to release the context.
    /// </para> 
    /// </returns>
    /// <remarks> 
    /// <para>   
    ///   Note: 
    ///   In most cases, the function returns a single copy of the subject or issuer certificate. 
    ///   However, if a context is retrieved and the certificate is persisted in the store also,
    ///   then two copies of the same certificate are returned. The function also returns two 
    ///   certificates if a context already created for the certificate was not freed. 
    /// </para>
    /// <para>
    ///   An  issuer  certificate  must  have  the  CERT_DATA_ENCIPHERMENT_KEY_USAGE, CERT_KEY_ENCIPHERMENT_KEY_USAGE, or CERT_KEY_AGREEMENT_KEY_USAGE 
    ///   bit in the Key Usage Extension.
    /// </para>
    /// <para>
    ///   If  both  pSubjectContext  and  *pPrevIssuerContext  are  not NULL, the function 
    ///   obtains  the  issuer  of  *pPrevIssuerContext. If pPrevIssuerContext is NULL, the 
    ///   function obtains the first issuer of pSubjectContext.
    /// </para>
    /// <para>
    ///   This  function  verifies  that  a  candidate  issuer  certificate  has its public 
    ///   key  with  the  correct  algorithm  parameters  and  extension  critical fields. 
    ///   It also verifies that a CRL is present and that it has a valid signature.  If no 
    ///   issuer  is  found,  CertGetIssuerCertificateFromStore  compares the public key and 
    ///   Authority  Key  Identifier  Extension in all candidate issuer certificates with 
    ///   the  subject  certificate  to  determine possible reasons why an issuer was not 
    ///   found.
    /// </para>
    /// </remarks>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern IntPtr CertGetIssuerCertificateFromStore(
        IntPtr hCertStore,
        IntPtr pSubjectContext,
        IntPtr pPrevIssuerContext,
        ref uint pdwFlags);

    /// <summary>
    /// pCertId points to unmanaged certificate info used to find a matching certificate. The result
    /// is IntPtr.Zero if none is found, and a found context must be released with
    /// CertFreeCertificateContext.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern IntPtr CertGetSubjectCertificateFromStore(
        IntPtr hCertStore,
        int dwCertEncodingType,
        IntPtr pCertId);

    /// <summary>
    ///   Retrieves the first or next certificate in a certificate store.
    /// </summary>
    /// <param name="hCertStore">[in] Handle to the store to be enumerated.</param>
    /// <param name="pPrevCertContext">[in]   Pointer to a CERT_CONTEXT. 
    ///   The context is freed when passed to this function. 
    ///   Set to NULL to retrieve the first certificate in the store.
    /// </param>
    /// <returns>If the function succeeds, the function returns a pointer to a read-only CERT_CONTEXT structure.</returns>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern IntPtr CertEnumCertificatesInStore(
        IntPtr hCertStore,
        IntPtr pPrevCertContext);


    /// <summary>
    ///   Builds a certificate chain context from a certificate context.
    /// </summary>
    /// <param name="hChainEngine">[in, optional] Handle of the chain engine to be used to build the certificate chain. 
    /// If this member is NULL, the default chain engine, HCCE_CURRENT_USER, is used and the chain is built out of the user's 
    /// trust data.</param>
    /// <param name="pCertContext">[in]  Pointer to a CERT_CONTEXT structure for the certificate being checked.</param>
    /// <param name="pTime">[in] Pointer to a FILETIME structure that specifies the time for which the chain is to be validated. 
    /// If this parameter is NULL, the current time is used.</param>
    /// <param name="hAdditionalStore">[in] Handle of an additional store that may contain supporting certificates, certificate trust 
    /// lists (CTLs), or certificate revocation lists (CRLs).</param>
    /// <param name="pChainPara">[in] Pointer to a CERT_CHAIN_PARA structure that specifies search criteria to be used to build the certificate chain.</param>
    /// <param name="dwFlags">[in]   Flags that modify chain building. 
    /// <para>
    ///   The following illustrates the flags that can be passed in:
    /// </para>
    /// <para>CERT_CHAIN_CACHE_END_CERT</para>
    /// <para>Not currently implemented. Provided for forward compatibility.</para>
    /// <para>CERT_CHAIN_CACHE_ONLY_URL_RETRIEVAL</para>
    /// <para>Only cached URL entries are to be used; wire retrieval must not be used.</para>
    ///  <para>CERT_CHAIN_DISABLE_AUTH_ROOT_AUTO_UPDATE</para>
    ///  <para>If set, prevents the automatic update of the disallowed certificate list.</para>
    ///  <para>CERT_CHAIN_DISABLE_PASS1_QUALITY_FILTERING</para>
    ///  <para>If set, allows revoked certificates to be valid.</para>
    ///  <para>CERT_CHAIN_DISABLE_SERIAL_CHAIN_TRUST_CHECK</para>
    ///  <para>If set, prevents the chain builder from obtaining certificates as described in the Serial Certificate Chain Build section.</para>
    ///  <para>CERT_CHAIN_ENABLE_PEER_TRUST</para>
    ///  <para>Peer trust can be enabled only at the local machine or lower level. Set peer trust by calling the CertSetCertificateContextProperty function with CERT_TRUST_PROP_ID to set the CERT_TRUST_IS_PEER_TRUSTED flag. Under peer trust, a certificate chain is built for only the end certificate. The revocation status of the end certificate is checked by following the revocation flags set. The certificate time need not be valid under peer trust. Each element in each chain must have a clean verification status. After the chain is built successfully, the trust status of the end certificate entity is set to CERT_TRUST_IS_PEER_TRUSTED, regardless of the verification status of the end certificate.</para>
    ///  <para>CERT_CHAIN_EXCLUDE_ROOT</para>
    ///  <para>Not currently implemented.</para>
    ///  <para>CERT_CHAIN_REVOCATION_CHECK_CHAIN</para>
    ///  <para>Use the full certificate chain for revocation checking.</para>
    ///  <para>CERT_CHAIN_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT</para>
    ///  <para>Use the full certificate chain for revocation checking except for the root certificate</para>
    ///  <para>CERT_CHAIN_REVOCATION_CHECK_END_CERT</para>
    ///  <para>Check end certificate revocation.</para>
    ///  <para>CERT_CHAIN_REVOCATION_ACCUMULATIVE_TIMEOUT</para>
    ///  <para>Set a cumulative timeout for downloading base CRLs, ARLs, and delta CRLs for all certificates in the certificate chain. Overrides the timeout value in the dwUrlRetrievalTimeout member.</para>
    ///  <para>CERT_CHAIN_TIMESTAMP_TIME</para>
    ///  <para>The chain is built using the certificate store's thread current time, if the store supports overriding the thread current time. If the store doesn't support overriding the thread current time, the current system time is used.</para>
    /// </param>
    /// <param name="pvReserved">[in] Reserved. Must be set to NULL.</param>
    /// <param name="ppChainContext">[out] The address of a pointer which, on function return, points to a valid certificate chain context. 
    /// When you have finished using this certificate chain, free it by calling the CertFreeCertificateChain function. </param>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool CertGetCertificateChain(
      IntPtr hChainEngine,
      IntPtr pCertContext,
      IntPtr pTime,
      IntPtr hAdditionalStore,
      ref CERT_CHAIN_PARA pChainPara,
      uint dwFlags,
      IntPtr pvReserved,
      ref IntPtr ppChainContext);


    /// <summary>
    /// pszPolicyOID takes a CERT_CHAIN_POLICY_* value. A true return only means the check ran; the
    /// verdict is in pPolicyStatus.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    internal static extern bool CertVerifyCertificateChainPolicy(
      int pszPolicyOID,
      IntPtr pChainContext,
      ref CERT_CHAIN_POLICY_PARA pPolicyPara,
      ref CERT_CHAIN_POLICY_STATUS pPolicyStatus
     );

    #endregion
  }


}
