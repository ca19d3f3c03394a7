/*
 * Builds Windows Schannel client credentials and checks SSL/TLS certificates through CryptoAPI and
 * SSPI calls. GetClientCredentials uses the static cipherSpecsMap to turn the configured cipher
 * spec into an algorithm list and strength bounds. If a friendly name is set, it also finds and
 * checks a client certificate in the key store, then obtains an outbound credential handle.
 * GetNewClientCredentials later queries the issuers the server accepts on the SSL object's context
 * and swaps the handle for one built from a matching client certificate chain.
 * ValidateServerCertificate reads the peer certificate from that same context and either applies
 * the system SSL chain policy through IsTrustedCertificate or walks the certificate's issuers in a
 * configured trust store.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using IBM.XMS.Util;
using IBM.XMS.Comms;

namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// This class contains the crypt module of the Secure Socket Layer. It implements
  /// all the security related interfaces which come into play while setting
  /// up the SSL channel. The configured SSL properties which determine
  /// the security handshake are validated and used here to setup the SSL channel.<p>
  /// The Transport Layer Security (TLS) protocol is handled by the same class as it shares 
  /// a similar handshake for channel setup.
  /// </summary>
  internal class Crypt
  {
    //------------------------------------------------------------------------------
    // Constants
    //------------------------------------------------------------------------------
    class CipherSpecInfo
    {
      /// <summary>
      /// Compared exactly against the trimmed, upper-cased spec in FindCipherSpecIndex, so table
      /// names must be written in upper case to be found.
      /// </summary>
      public string name;
      /// <summary>
      /// These three algorithm IDs become Schannel's supported-algorithm list in
      /// GetClientCredentials, in the order digest, encryption, key exchange.
      /// </summary>
      public int keyExchangeAlg;
      public int encryptAlg;
      public int digestAlg;
      /// <summary>
      /// Used as both the minimum and the maximum cipher strength. The NULL-encryption entries
      /// carry -1.
      /// </summary>
      public int bits;

      public CipherSpecInfo(string name, int keyExchangeAlg, int encryptAlg,
          int digestAlg, int bits)
      {
        this.name = name;
        this.keyExchangeAlg = keyExchangeAlg;
        this.encryptAlg = encryptAlg;
        this.digestAlg = digestAlg;
        this.bits = bits;
      }
    }

    //------------------------------------------------------------------------------
    // Attributes
    //------------------------------------------------------------------------------
    private static TraceComponent tc = Tr.Register(typeof(Crypt), "XmsSSL", "IBM.XMS.XMSCSMessages");
	/// <summary>
	/// This variable stores the TrustStore file name, taken from SSLConfig.
	/// </summary>
    private string trustStoreFileName = SSLConfig.TrustStoreFileName;
	/// <summary>
	/// This variable stores the KeyStore file name, taken from SSLConfig.
	/// </summary>
    private string keyStoreFileName = SSLConfig.KeyStoreFileName;
	/// <summary>
	/// This variable stores the reference of SSL class.
	/// </summary>
    private SSL ssl;
    // X509_ASN_ENCODING | PKCS_7_ASN_ENCODING
    const int certEncoding = 0x00010001;
	/// <summary>
	/// This variable stores the reference of SSLProperties class.
	/// </summary>
    private SSLProperties sslProps;
    /// <summary>
    /// Shared by all instances. The position of a spec in this array is what FindCipherSpecIndex
    /// returns and what GetClientCredentials indexes.
    /// </summary>
    private static CipherSpecInfo[] cipherSpecsMap;

    /// <summary>
    /// Runs once before the type is first used, so the table is ready before any instance method
    /// reads it. It then writes an identifying trace line when debug tracing is on.
    /// </summary>
    static Crypt()
    {
        // For example, TLS_RSA_WITH_AES_128_CBC_SHA gives key exchange CALG_RSA_KEYX, cipher
        // CALG_AES_128, digest CALG_SHA1 and 128 bits.
        cipherSpecsMap = new CipherSpecInfo[]{
            new CipherSpecInfo("SSL_RSA_WITH_NULL_MD5",                 SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_NULL, SchannelConstants.CALG_MD5, -1),
            new CipherSpecInfo("SSL_RSA_EXPORT_WITH_RC2_CBC_40_MD5",    SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_RC2, SchannelConstants.CALG_MD5, 40),
            new CipherSpecInfo("SSL_RSA_EXPORT_WITH_RC4_40_MD5",        SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_RC4, SchannelConstants.CALG_MD5, 40),
            new CipherSpecInfo("SSL_RSA_WITH_RC4_128_MD5",              SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_RC4, SchannelConstants.CALG_MD5, 128),
            new CipherSpecInfo("SSL_RSA_WITH_NULL_SHA",                 SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_NULL, SchannelConstants.CALG_SHA1, -1),
            new CipherSpecInfo("SSL_RSA_EXPORT1024_WITH_RC4_56_SHA",    SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_RC4, SchannelConstants.CALG_SHA1, 56),
            new CipherSpecInfo("SSL_RSA_WITH_RC4_128_SHA",              SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_RC4, SchannelConstants.CALG_SHA1, 128),
            new CipherSpecInfo("SSL_RSA_WITH_DES_CBC_SHA",              SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_DES, SchannelConstants.CALG_SHA1, 56),
            new CipherSpecInfo("SSL_RSA_EXPORT1024_WITH_DES_CBC_SHA",   SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_DES, SchannelConstants.CALG_SHA1, 56),
            new CipherSpecInfo("SSL_RSA_FIPS_WITH_DES_CBC_SHA",         SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_DES, SchannelConstants.CALG_SHA1, 56),
            new CipherSpecInfo("SSL_RSA_WITH_3DES_EDE_CBC_SHA",         SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_3DES, SchannelConstants.CALG_SHA1, 168),
            new CipherSpecInfo("SSL_RSA_FIPS_WITH_3DES_EDE_CBC_SHA",    SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_3DES, SchannelConstants.CALG_SHA1, 168),
            new CipherSpecInfo("TLS_RSA_WITH_DES_CBC_SHA",              SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_DES, SchannelConstants.CALG_SHA1, 56),
            new CipherSpecInfo("TLS_RSA_WITH_3DES_EDE_CBC_SHA",         SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_3DES, SchannelConstants.CALG_SHA1, 168),
            new CipherSpecInfo("TLS_RSA_WITH_AES_128_CBC_SHA",          SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_AES_128, SchannelConstants.CALG_SHA1, 128),
            new CipherSpecInfo("TLS_RSA_WITH_AES_256_CBC_SHA",          SchannelConstants.CALG_RSA_KEYX, SchannelConstants.CALG_AES_256, SchannelConstants.CALG_SHA1, 256)
        };

        if (tc.DebugEnabled)
        {
            Tr.Debug(tc, "@(#)clients/dotnetclient/src/code/Ssl/Crypt.cs, netClient, nn00 1.12", new Object[] { });
        }
    }

    //------------------------------------------------------------------------------
    // Methods
    //------------------------------------------------------------------------------
	/// <summary>
	/// Constructor for Crypt class. It initializes all the class variables.
	/// </summary>
    internal Crypt(SSL ssl, SSLProperties sslProps)
    {
        //--------------------------------------------------------------------------
        // Set member variables
        //--------------------------------------------------------------------------
        this.ssl = ssl;
        // sslProps supplies the cipher spec and the client certificate friendly name that
        // GetClientCredentials reads.
        this.sslProps = sslProps;
    }
	/// <summary>
	/// This method opens the Certificate store which will contain all Certificates
	/// and private keys, and is based on the fileName.
	/// </summary>
    private IntPtr OpenCertStore(string fileName, bool isKeyStore)
    {
        if (tc.EntryEnabled)
        {
            Tr.Entry(tc, "OpenCertStore");
        }

        // Stays zero when fileName is null and isKeyStore is false, so the check below throws in
        // that case.
        IntPtr retPtr = IntPtr.Zero;

        // A file name takes precedence over the system store. The file is opened as a file-backed
        // store with the combined X.509 and PKCS#7 encoding.
        if (fileName != null)
        {
            retPtr = WinCrypt.CertOpenStore("File",
                                            certEncoding,
                                            IntPtr.Zero,
                                            0,
                                            fileName);
        }
        else if (isKeyStore)
        {
            // With no file, a key store falls back to the current user's personal system store
            // "MY".
            retPtr = WinCrypt.CertOpenSystemStoreW(IntPtr.Zero, "MY");
        }

        //throw exception if store could not be opened
        if (retPtr == IntPtr.Zero)
        {
            // The message names the file, or SYSTEM_STORE when no file was given, together with
            // the last Win32 error.
            throw ExceptionHelper.Create(typeof(XMSException),
                                         "CERT_STORE_OPEN_FAILED_XMSCS0001",
                                         new object[] { fileName == null ? "SYSTEM_STORE" : fileName, Marshal.GetLastWin32Error() },
                                         tc.NLSHelper,
                                         this);
        }
        else
        {
            if (tc.DebugEnabled)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Opened certificate store " + fileName);
                }
            }
        }

        if (tc.EntryEnabled)
        {
            Tr.Exit(tc, "OpenCertStore");
        }

        // The caller owns the returned handle and closes it with CertCloseStore.
        return retPtr;
    }

    /// <summary>
    /// This method gets the client credentials and populates the handle. It also
    /// specifies to SChannel protocol, the supported ciphers and certificate.
    /// </summary>
    internal void GetClientCredentials(ref SecHandle clientCred)
    {
        if (tc.EntryEnabled)
        {
            Tr.Entry(tc, "GetClientCredentials");
        }

        // A grbitEnabledProtocols value of 0 lets Schannel choose its default protocols.
        SCHANNEL_CRED schannelCred = new SCHANNEL_CRED();
        schannelCred.dwVersion = SchannelConstants.SCHANNEL_CRED_VERSION;
        schannelCred.grbitEnabledProtocols = 0;
        // NO_DEFAULT_CREDS stops Schannel from picking a client certificate by itself.
        // MANUAL_CRED_VALIDATION stops it from validating the server certificate, which leaves
        // that check to code such as ValidateServerCertificate.
        schannelCred.dwFlags |= SchannelConstants.SCH_CRED_NO_DEFAULT_CREDS;
        schannelCred.dwFlags |= SchannelConstants.SCH_CRED_MANUAL_CRED_VALIDATION;

        //obtain array of algorithms to accept for the given cipher spec.
        int specIndex = FindCipherSpecIndex(sslProps.CipherSpec);

        // FindCipherSpecIndex throws for a null or unknown spec, so specIndex is a valid index
        // here. These three IDs are the only algorithms offered to Schannel.
        int[] algArray = { 
                cipherSpecsMap[specIndex].digestAlg,
                cipherSpecsMap[specIndex].encryptAlg,
                cipherSpecsMap[specIndex].keyExchangeAlg 
            };

        //create pinned array
        IntPtr arrayPtr = IntPtr.Zero;
        // Pinned so the array keeps a fixed address while AcquireCredentialsHandleW reads it. The
        // pin is released after that call.
        GCHandle pinnedArray = ssl.PinnedArray(algArray, 0, ref arrayPtr);

        schannelCred.cSupportedAlgs = algArray.Length;
        schannelCred.palgSupportedAlgs = arrayPtr;

        // Minimum and maximum are set to the same value. For example, every 3DES spec pins
        // strength to 168 bits.
        schannelCred.dwMinimumCipherStrength = cipherSpecsMap[specIndex].bits;
        schannelCred.dwMaximumCipherStrength = cipherSpecsMap[specIndex].bits;

        //If sslProps.ClientCertFriendlyName is null then no client certificate is supplied here
        if (sslProps.ClientCertFriendlyName != null)
        {
            // Opened only when a friendly name is configured. The finally block below closes it
            // whether or not a certificate is found.
            IntPtr keyStorePtr = OpenCertStore(keyStoreFileName, true);
            object ClientIssuer = SSLConfig.KeyStoreClientIssuer;
            object ClientSubject = SSLConfig.KeyStoreClientSubject;

            string friendlyName = sslProps.ClientCertFriendlyName;
            IntPtr sContext = IntPtr.Zero;

            string traceStr = null;

            //Get a trusted certificate context
            try
            {
                uint nameLength;
                // One buffer is reused for every certificate's friendly name. nameLength is reset
                // to its capacity before each call because the API overwrites it with the written
                // size.
                StringBuilder friendlyBytes = new StringBuilder(250);

                traceStr = "friendly name:" + friendlyName;

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Searching for certificate with friendly name:", new Object[] { friendlyName });
                }

                // Passing the previous context back advances the enumeration. The loop ends with
                // sContext zero when the store runs out, or breaks while still holding the
                // matching context.
                while ((sContext = WinCrypt.CertEnumCertificatesInStore(keyStorePtr, sContext)) != IntPtr.Zero)
                {
                    friendlyBytes.Remove(0, friendlyBytes.Length);

                    nameLength = (uint)friendlyBytes.Capacity;

                    // A certificate whose friendly name cannot be read is traced and skipped, and
                    // the search continues.
                    if (!WinCrypt.CertGetCertificateContextProperty(sContext, WinCrypt.CERT_FRIENDLY_NAME_PROP_ID, friendlyBytes, ref nameLength))
                    {
                        if (tc.DebugEnabled)
                        {
                            Tr.Debug(tc, "Error retreiving certificate friendly name:", new Object[] { Marshal.GetLastWin32Error() });
                        }
                    }
                    else
                    {
                        string str = friendlyBytes.ToString();

                        // The comparison ignores case, so "ClientCert" matches a configured
                        // "CLIENTCERT".
                        if (string.Compare(str, friendlyName, true) == 0)
                        {
                            if (tc.DebugEnabled)
                            {
                                Tr.Debug(tc, "Found certificate matching friendly name in store");
                            }
                            break;
                        }
                        else
                        {
                            if (tc.DebugEnabled)
                            {
                                Tr.Debug(tc, "Certificate friendly name did not match: ", new Object[] { str });
                            }
                        }
                    }
                }

                // Zero here means the enumeration reached the end of the store without a match.
                if (sContext == IntPtr.Zero)
                {
                    throw ExceptionHelper.Create(typeof(XMSException),
                                                 "CLIENT_CERT_NOT_FOUND_XMSCS0002",
                                                 new object[] { traceStr, Marshal.GetLastWin32Error() },
                                                 tc.NLSHelper,
                                                 this);
                }

                // A name match is not enough. The certificate must also pass the SSL chain policy
                // check, which includes revocation checking over the chain.
                if (!IsTrustedCertificate(sContext))
                {
                    throw ExceptionHelper.Create(typeof(XMSException),
                                                 "CLIENT_CERT_NOT_TRUSTED_XMSCS0010",
                                                 new object[] { traceStr },
                                                 tc.NLSHelper,
                                                 this);
                }
            }
            finally
            {
                // Runs on both success and the two throws above, so the key store handle is
                // released on every path out of the try block.
                WinCrypt.CertCloseStore(keyStorePtr, 0);
            }

            if (tc.DebugEnabled)
            {
                Tr.Debug(tc, "Found certificate in store ", new Object[] { sContext });
            }

            // paCred expects a pointer to an array of certificate context pointers, so the context
            // pointer is placed behind one more pointer, giving a one-entry array that matches
            // cCreds = 1.
            IntPtr serverCertContext = ssl.StructureToPtr(sContext);

            schannelCred.cCreds = 1;
            schannelCred.paCred = serverCertContext;
        }

        int timeStamp = 0;
        // AcquireCredentialsHandleW takes the credential structure by pointer, so it is marshalled
        // to native memory first and freed with FreeHGlobal after the call.
        IntPtr schannelCredPtr = ssl.StructureToPtr(schannelCred);

        //Acquire a handle containing the credentials we will use.
        uint status = SSPI.AcquireCredentialsHandleW(null,
                                                     SchannelConstants.UNISP_NAME,
                                                     SSPIConstants.SECPKG_CRED_OUTBOUND,
                                                     IntPtr.Zero,
                                                     schannelCredPtr,
                                                     IntPtr.Zero,
                                                     IntPtr.Zero,
                                                     ref clientCred,
                                                     ref timeStamp);

        if (tc.DebugEnabled)
        {
            Tr.Debug(tc, "AcquireCredentialsHandleW returned " + status.ToString());
        }

        // Both native buffers are released before the status check, so a failed acquisition does
        // not leave them allocated.
        Marshal.FreeHGlobal(schannelCredPtr);
        pinnedArray.Free();

        // Any nonzero SSPI status counts as failure and is passed into the exception.
        if (status != 0)
        {
            throw ExceptionHelper.Create(typeof(XMSException),
                                         "CLIENT_CRED_CREATE_FAILED_XMSCS0003",
                                         new object[] { status },
                                         tc.NLSHelper,
                                         this);
        }

        if (tc.EntryEnabled)
        {
            Tr.Exit(tc, "GetClientCredentials");
        }
    }
	/// <summary>
	/// Acquires new client credentials, using a certificate whose chain matches
	/// one of the issuers accepted by the server, and replaces the given handle.
	/// </summary>
    internal void GetNewClientCredentials(ref SecHandle clientCred)
    {
        if (tc.EntryEnabled)
        {
            Tr.Entry(tc, "GetNewClientCredentials");
        }

        // Marshalled so that QueryContextAttributes can fill the structure in native memory. It is
        // read back afterwards.
        SecPkgContext_IssuerListInfoEx issuerListInfoEx = new SecPkgContext_IssuerListInfoEx();
        IntPtr serverContextPtr = ssl.StructureToPtr(issuerListInfoEx);

        // The query uses the security context held by the SSL object, not the credential handle
        // passed in.
        SecHandle cltCredHandle = ssl.Context;
        SecHandle newCredHandle = new SecHandle();

        // Query the list of issuers accepted by the server
        uint status = SSPI.QueryContextAttributes(
                            ref cltCredHandle,
                            SchannelConstants.SECPKG_ATTR_ISSUER_LIST_EX,
                            serverContextPtr);

        // The structure is read back before the status check, so issuerListInfoEx holds whatever
        // the API wrote.
        issuerListInfoEx = (SecPkgContext_IssuerListInfoEx)ssl.PtrToStructure(serverContextPtr, issuerListInfoEx);

        if (status != 0)
        {
            throw ExceptionHelper.Create(typeof(XMSException),
                                         "ERROR_RETRIEVING_SERVER_CA_XMSCS0004",
                                         new object[] { status },
                                         tc.NLSHelper,
                                         this);
        }

        // Build the search parameters for a client certificate chain issued by one of those issuers
        CERT_CHAIN_FIND_ISSUER_PARA findPara = new CERT_CHAIN_FIND_ISSUER_PARA();
        // The search is limited to chains valid for client authentication whose issuer is one of
        // the CAs the server listed.
        findPara.cbSize = WinCrypt.CERT_CHAIN_FIND_ISSUER_PARA_SIZE;
        findPara.pszUsageIdentifier = WinCrypt.szOID_PKIX_KP_CLIENT_AUTH;
        findPara.dwKeySpec = 0;
        findPara.cIssuer = issuerListInfoEx.cIssuers;
        findPara.rgIssuer = issuerListInfoEx.aIssuers;

        // Starts at zero so the first CertFindChainInStore call returns the first match. Each
        // later call passes the previous chain to get the next one.
        IntPtr certChainContext = IntPtr.Zero;
        SCHANNEL_CRED schannelCredential = new SCHANNEL_CRED();

        //Open the Certificate Store which contains the certificate and the Private key
        IntPtr keyStorePtr = OpenCertStore(keyStoreFileName, true);

        try
        {
            // Tries matching chains one by one until a credential handle is acquired. Running out
            // of chains throws NO_CERT_AVAILABLE.
            while (true)
            {
                // Find the next cert chain that matches what the server is asking for
                certChainContext = WinCrypt.CertFindChainInStore(
                                    keyStorePtr,
                                    certEncoding,
                                    0,
                                    WinCrypt.CERT_CHAIN_FIND_BY_ISSUER,
                                    ref findPara,
                                    certChainContext);

                if (certChainContext == IntPtr.Zero)
                {
                    throw ExceptionHelper.Create(typeof(XMSException),
                                                 "NO_CERT_AVAILABLE_XMSCS0005",
                                                 new object[] { Marshal.GetLastWin32Error() },
                                                 tc.NLSHelper,
                                                 this);
                }

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Found certificate chain");
                }

                // Certificate context of the first element of the first simple chain
                IntPtr cert = Marshal.ReadIntPtr(
                                    Marshal.ReadIntPtr(
                                        Marshal.ReadIntPtr(
                                            Marshal.ReadIntPtr(
                                                Marshal.ReadIntPtr(certChainContext,
                                                    (int)Marshal.OffsetOf(typeof(CERT_CHAIN_CONTEXT), "rgpChain"))),
                                            (int)Marshal.OffsetOf(typeof(CERT_SIMPLE_CHAIN), "rgpElement"))),
                                    (int)Marshal.OffsetOf(typeof(CERT_CHAIN_ELEMENT), "pCertContext"));

                // Puts the leaf certificate context pointer behind another pointer so that paCred
                // refers to a one-entry array.
                IntPtr certPtr= ssl.StructureToPtr(cert);

                // No algorithm list or strength limits are set on this credential, unlike in
                // GetClientCredentials.
                schannelCredential.dwVersion = SchannelConstants.SCHANNEL_CRED_VERSION;
                schannelCredential.cCreds = 1;
                schannelCredential.paCred = certPtr;

                int timeStamp = 0;
                IntPtr schannelCredentialPtr = ssl.StructureToPtr(schannelCredential);

                status = SSPI.AcquireCredentialsHandleW(null,
                                                       SchannelConstants.UNISP_NAME,
                                                       SSPIConstants.SECPKG_CRED_OUTBOUND,
                                                       IntPtr.Zero,
                                                       schannelCredentialPtr,
                                                       IntPtr.Zero,
                                                       IntPtr.Zero,
                                                       ref newCredHandle,
                                                       ref timeStamp);

                // Freed after every attempt, so a failed chain leaves no native buffers behind
                // before the next try.
                Marshal.FreeHGlobal(certPtr);
                Marshal.FreeHGlobal(schannelCredentialPtr);

                if (status == 0)
                {
                    break;
                }
                else
                {
                    // A failed attempt is only logged, and the loop moves on to the next chain.
                    // SocketException is used just to turn the numeric status into message text.
                    SocketException socEx = new SocketException((int)status);
                    Tr.ErrorMessage(tc, socEx.Message);
                }
            }

            // The old handle is freed only after a new one has been acquired. If no chain works,
            // the exception leaves the caller's original clientCred untouched.
            SSPI.FreeCredentialsHandle(ref clientCred);
            clientCred = newCredHandle;
        }
        finally
        {
            WinCrypt.CertCloseStore(keyStorePtr, 0);
        }

        if (tc.EntryEnabled)
        {
            Tr.Exit(tc, "GetNewClientCredentials");
        }
    }

	/// <summary>
	/// This method builds the certificate chain for the given certificate context
	/// and verifies it against the SSL chain policy. Returns true if the
	/// certificate is trusted, otherwise false.
	/// </summary>
    internal bool IsTrustedCertificate(IntPtr serverContextPtr)
    {
        if (tc.EntryEnabled)
        {
            Tr.Entry(tc, "IsTrustedCertificate");
        }

        IntPtr certChainContext = IntPtr.Zero;

        // Build a chain certificate context
        CERT_CONTEXT serverContext = (CERT_CONTEXT)Marshal.PtrToStructure(serverContextPtr, typeof(CERT_CONTEXT));

        // A zeroed parameter block asks for no particular certificate usage when building the
        // chain.
        CERT_CHAIN_PARA chainPara = new CERT_CHAIN_PARA();

        // The certificate's own store is passed as an extra store for finding intermediates, and
        // the whole chain is checked for revocation. If the chain cannot be built, the method
        // returns false without running the policy check.
        if (!WinCrypt.CertGetCertificateChain(
            IntPtr.Zero,
            serverContextPtr,
            IntPtr.Zero,
            serverContext.hCertStore,
            ref chainPara,
            WinCrypt.CERT_CHAIN_REVOCATION_CHECK_CHAIN,
            IntPtr.Zero,
            ref certChainContext))
        {
            if (tc.EntryEnabled)
            {
                Tr.Exit(tc, "IsTrustedCertificate");
            }

            return false;
        }

        // Build the chain policy structure
        CERT_CHAIN_POLICY_PARA chainPolicyPara = new CERT_CHAIN_POLICY_PARA();
        CERT_CHAIN_POLICY_STATUS policyStatus = new CERT_CHAIN_POLICY_STATUS();
        // Both policy structures must carry their own size, or the API cannot tell which layout it
        // was given.
        policyStatus.cbSize = Marshal.SizeOf(policyStatus);

        chainPolicyPara.cbSize = Marshal.SizeOf(chainPolicyPara);
        chainPolicyPara.dwFlags = 0;

        SSL_EXTRA_CERT_CHAIN_POLICY_PARA sslPolicyParameters = new SSL_EXTRA_CERT_CHAIN_POLICY_PARA();
        sslPolicyParameters.cbSize = Marshal.SizeOf(sslPolicyParameters);
        // No server name is supplied, so the SSL policy check does no host-name comparison.
        sslPolicyParameters.dwAuthType = WinCrypt.AUTHTYPE_CLIENT;
        sslPolicyParameters.pwszServerName = IntPtr.Zero;

        IntPtr sslPolicyPtr = ssl.StructureToPtr(sslPolicyParameters);
        chainPolicyPara.pvExtraPolicyPara = sslPolicyPtr;

        // The return value only says whether the check could run. The verdict is in
        // policyStatus.dwError, so a nonzero error overrides a true result.
        bool certStatus = WinCrypt.CertVerifyCertificateChainPolicy(
           WinCrypt.CERT_CHAIN_POLICY_SSL,
           certChainContext,
           ref chainPolicyPara,
           ref policyStatus);

        if (policyStatus.dwError != 0)
        {
            certStatus = false;
        }

        // The native copy of the extra policy parameters is needed only for the verify call.
        Marshal.FreeHGlobal(sslPolicyPtr);

        if (tc.EntryEnabled)
        {
            Tr.Exit(tc, "IsTrustedCertificate");
        }

        return certStatus;
    }
	/// <summary>
	/// This method validates the Server Certificates with the certificate in 
	/// trustStore file.
	/// </summary>
    internal void ValidateServerCertificate(String serverName)
    {
        if (tc.EntryEnabled)
        {
            Tr.Entry(tc, "ValidateServerCertificate");
        }

        bool trusted = false;
        //Get Server's certificate
        
        SecHandle cltCredhandle= ssl.Context;
        // A pointer-sized native buffer receives the remote certificate context pointer, which is
        // then read back. Zero means no certificate came back, and the status is reported in the
        // exception.
        IntPtr serverContextPtr = new IntPtr(0);
        IntPtr ptr = ssl.StructureToPtr(serverContextPtr);
        uint status = SSPI.QueryContextAttributes(ref cltCredhandle, SchannelConstants.SECPKG_ATTR_REMOTE_CERT_CONTEXT, ptr);
        serverContextPtr =(IntPtr) ssl.PtrToStructure(ptr, serverContextPtr);
        
        if (serverContextPtr == IntPtr.Zero)
        {
            throw ExceptionHelper.Create(typeof(XMSException),
                                         "ERROR_RETRIEVING_SERVER_CERT_XMSCS0007",
                                         new object[] { status }, 
                                         tc.NLSHelper,
                                         this);
        }
        
        // Get Context information
        CERT_CONTEXT serverContext = (CERT_CONTEXT)Marshal.PtrToStructure(serverContextPtr, typeof(CERT_CONTEXT));
        // serverCertContext moves up the chain, while serverContext holds the structure of the
        // certificate currently being examined.
        IntPtr serverCertContext = serverContextPtr;
        IntPtr trustStorePtr = IntPtr.Zero;

        // Check if a trustStore is specified
        if (trustStoreFileName == null)
        {
            //  default case no truststore specified 
            bool trust = IsTrustedCertificate(serverContextPtr);
            // The peer context is freed before the verdict because nothing else in this branch
            // uses it.
            WinCrypt.CertFreeCertificateContext(serverContextPtr);

            if (trust == false)
            {
                throw ExceptionHelper.Create(typeof(XMSException),
                        "SERVER_CERT_NOT_TRUSTED_XMSCS0006",
                        new object[] { 0 },     
                        tc.NLSHelper,
                        this);
            }
            else
            {
                if (tc.EntryEnabled)
                {
                    Tr.Exit(tc, "ValidateServerCertificate");
                }

                return;
            }
        } // end of no truststore specified

        // With a trust store configured, issuers are looked up only in that store, not in system
        // stores.
        trustStorePtr = OpenCertStore(trustStoreFileName, false);
        bool foundAll = false;
        int errorValue = 0;

        // The outer loop ends when no current certificate is left or when trusted has been set
        // inside.
        while (serverCertContext != IntPtr.Zero && !trusted)
        {
            CERT_INFO serverCertInfo = (CERT_INFO)Marshal.PtrToStructure(serverContext.pCertInfo, typeof(CERT_INFO));
            IntPtr pCertContext = IntPtr.Zero;
            foundAll = false;

            do
            {
                // Asks for the subject's signature to be checked against each candidate issuer,
                // and for the subject's time validity. After the call, flags still set mark checks
                // that failed, and NO_ISSUER is set when no issuer was found.
                uint findFlags = WinCrypt.CERT_STORE_SIGNATURE_FLAG | WinCrypt.CERT_STORE_TIME_VALIDITY_FLAG |
                                     WinCrypt.CERT_STORE_NO_ISSUER_FLAG;

                pCertContext = WinCrypt.CertGetIssuerCertificateFromStore(trustStorePtr,
                                                                                serverCertContext,
                                                                                pCertContext,
                                                                                ref findFlags);
                // Read at once, before any other call can overwrite the thread's last error.
                errorValue = Marshal.GetLastWin32Error();

                // A self-signed peer has no separate issuer. It is trusted only if the same
                // certificate, found by issuer and serial number from its CERT_INFO, is present in
                // the trust store.
                if (errorValue == unchecked((int)WinError.CRYPT_E_SELF_SIGNED))
                {
                    // if a self signed peer certificate is returned, then we need to see if we 
                    // trust it explicity. The only way to do that is with the
                    // CertGetSubjectCertificateFromStore api call
                    IntPtr subjCertContext = WinCrypt.CertGetSubjectCertificateFromStore(
                             trustStorePtr,
                             certEncoding,
                             serverContext.pCertInfo);

                    if (subjCertContext != IntPtr.Zero)
                    {
                        WinCrypt.CertFreeCertificateContext(subjCertContext);
                        errorValue = 0;
                        trusted = true;                       
                    }
                    else
                    {
                        errorValue = Marshal.GetLastWin32Error();
                        SocketException socEx = new SocketException(errorValue);
                        Tr.ErrorMessage(tc, socEx.Message);
                    }
                }

                // If the initial error value is successful this means that the peer
                // certificate chained correctly. Now get the next certificate in the chain so that
                // we can continue to see if the cert were a part of an authority we could trust
                if (errorValue == 0 && findFlags == 0)
                {
                    foundAll = true;
                }

                // Finding any issuer clears an earlier error. Finding none sets trusted, which
                // ends the outer loop with errorValue still holding the last error.
                if (pCertContext != IntPtr.Zero)
                {
                    errorValue = 0;
                }
                else
                {
                    trusted = true;
                }

                // Steps up to the issuer found and refreshes serverContext, so the next CERT_INFO
                // read refers to it.
                if ((serverCertContext = pCertContext) != IntPtr.Zero)
                {
                    serverContext = (CERT_CONTEXT)Marshal.PtrToStructure(serverCertContext, typeof(CERT_CONTEXT));
                }
            } while (pCertContext != IntPtr.Zero && !foundAll); // find the issuing certificates until there are no other certs to use
        }

        if (trustStorePtr != IntPtr.Zero)
        {
            WinCrypt.CertCloseStore(trustStorePtr, 0);
        }

        // The outcome depends only on errorValue. The trusted flag just stops the loops, and any
        // nonzero code left here is reported as untrusted.
        if (errorValue != 0)
        {
            throw ExceptionHelper.Create(typeof(XMSException),
                "SERVER_CERT_NOT_TRUSTED_XMSCS0006",
                new object[] { errorValue },
                tc.NLSHelper,
                this);
        }

        if (tc.EntryEnabled)
        {
            Tr.Exit(tc, "ValidateServerCertificate");
        }
    }

	/// <summary>
	/// This method prints the Server Certificate chain
	/// </summary>
    private void PrintServerCertificateChain(CERT_CONTEXT serverContext)
    {   
        int  ret;
        // A 1000-character string serves as the output buffer. After a successful call it is
        // trimmed to the returned length.
        string buf = new string(new char[1000]);

        // Print the Subject of all the ascending certificates including the server certificate
        CERT_CONTEXT currCertContext = serverContext;
        IntPtr currCertContextPtr = ssl.StructureToPtr(currCertContext);

        do
        {
            CERT_INFO currCertInfo = (CERT_INFO)Marshal.PtrToStructure(currCertContext.pCertInfo, typeof(CERT_INFO));

            // The name is written in X.500 string form without splitting multi-valued RDNs at plus
            // signs.
            ret = WinCrypt.CertNameToStrW(
                currCertContext.dwCertEncodingType,
                ref currCertInfo.Subject,
                (WinCrypt.CERT_X500_NAME_STR | WinCrypt.CERT_NAME_STR_NO_PLUS_FLAG),
                buf,
                (int)(buf.Length));

            if (ret < 0)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Could not obtain subject from certificate");
                }
            }
            else
            {
                buf = buf.Substring(0, ret);
               
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Subject is : " + buf);
                }

            }
                       

            ret = WinCrypt.CertNameToStrW(
                currCertContext.dwCertEncodingType,
                ref currCertInfo.Issuer,
                (WinCrypt.CERT_X500_NAME_STR | WinCrypt.CERT_NAME_STR_NO_PLUS_FLAG),
                buf,
                (int)(buf.Length));

            if (ret < 0)
            {
                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Could not obtain subject from certificate");
                }
            }
            else
            {
                buf = buf.Substring(0, ret);

                if (tc.DebugEnabled)
                {
                    Tr.Debug(tc, "Issuer is : " + buf);
                }
            }

            uint findFlags = 0;

            // The issuer is looked up in the certificate's own store with no checks requested. The
            // loop ends when no issuer is found.
            currCertContextPtr = WinCrypt.CertGetIssuerCertificateFromStore
                  (serverContext.hCertStore, currCertContextPtr, IntPtr.Zero, ref findFlags);

            if (currCertContextPtr != IntPtr.Zero)
            {
                currCertContext = (CERT_CONTEXT)Marshal.PtrToStructure(currCertContextPtr, typeof(CERT_CONTEXT));
            }

        } while (currCertContextPtr != IntPtr.Zero);
    }

    /// <summary>
    /// get integer value of supported protocols used to set connection flags
    /// </summary>
    /// <param name="prot"></param>
    private int GetSupportedProtocols(SecureProtocolType prot)
    {
        // Stays 0 unless a recognised bit is present in prot, and a result of 0 makes the method
        // throw.
        int supProt = 0;

        if (tc.EntryEnabled)
        {
            Tr.Entry(tc, "GetSupportedProtocols");
        }

        // With no SSL properties the result stays 0, so the method throws UNSUPPORTED_PROTOCOL.
        if (sslProps != null)
        {
            // Each SecureProtocolType bit present in prot adds one Schannel client flag. With both
            // bits set, the result is 0x20 | 0x80 = 0xA0.
            supProt |= ((int)prot & (int)SecureProtocolType.SSL2) > 0 ? SchannelConstants.SP_PROT_SSL3_CLIENT : 0;
            supProt |= ((int)prot & (int)SecureProtocolType.TLS1) > 0 ? SchannelConstants.SP_PROT_TLS1_CLIENT : 0;
        }

        if (tc.DebugEnabled)
        {
            Tr.Debug(tc, "Supported protocols = " + supProt.ToString());
        }

        if (supProt == 0)
        {
            throw ExceptionHelper.Create(typeof(XMSException),
                                         "UNSUPPORTED_PROTOCOL_XMSCS0008",
                                         new object[] { prot },
                                         tc.NLSHelper,
                                         this);
        }

        if (tc.EntryEnabled)
        {
            Tr.Exit(tc, "GetSupportedProtocols");
        }

        return supProt;
    }
    /// <summary>
    /// Search for index of cipher spec in the cipherspec map
    /// </summary>
    /// <param name="cipherSpec"></param>
    private int FindCipherSpecIndex(string cipherSpec)
    {
        // Starts at -1 but is only returned after a successful search.
        int i = -1;

        if (tc.EntryEnabled)
        {
            Tr.Entry(tc, "GetCipherSpecElement");
        }

        // Checked before Trim so that a null spec gives a specific error instead of a
        // NullReferenceException.
        if (cipherSpec == null)
        {
            throw ExceptionHelper.Create(typeof(XMSException),
                                         "INVALID_CIPHER_SPEC_XMSCS0009",
                                         new object[] {"null"},
                                         tc.NLSHelper,
                                         this);
        }

        // Normalises the input. For example, " tls_rsa_with_aes_256_cbc_sha " becomes
        // TLS_RSA_WITH_AES_256_CBC_SHA, which matches index 15.
        cipherSpec = cipherSpec.Trim().ToUpper();

        //find the matching cipher spec
        bool specFound = false;
        // Linear search that stops at the first exact, case-sensitive match, leaving i at that
        // entry's index.
        for (i = 0; i < cipherSpecsMap.Length; i++)
        {
            if (cipherSpecsMap[i].name.CompareTo(cipherSpec) == 0)
            {
                specFound = true;
                break;
            }
        }

        //if no matching spec was found throw exception
        if (!specFound)
        {
            // The message carries the normalised spec, not the caller's original string.
            throw ExceptionHelper.Create(typeof(XMSException),
                                         "INVALID_CIPHER_SPEC_XMSCS0009",
                                         new object[] { cipherSpec },
                                         tc.NLSHelper,
                                         this);
        }

        if (tc.EntryEnabled)
        {
            Tr.Exit(tc, "GetCipherSpecAlgorithms");
        }

        return i;
    }
  }
}

/*                                                                            */
/* End of Crypt.cs                                                            */
/*                                                                            */
