namespace IBM.XMS.Comms.SSL
{
  /// <summary>
  /// Status codes are uint because failure codes have the top bit set and exceed int.MaxValue.
  /// Comparing them with an int-typed status needs an unchecked cast. They follow the HRESULT
  /// layout: 0x80090325 is severity 1 (failure), facility 0x009, code 0x325. SEC_I_* values keep
  /// the top bit clear and mean success with more work to do.
  /// </summary>
  class WinError // winerror.h
  {
    /*
     * MessageId: SEC_E_OK
     *
     * MessageText:
     *
     * Operation completed successfully.
     */
    internal const uint SEC_E_OK = 0x00000000;

    /*
     * MessageId: SEC_E_INSUFFICIENT_MEMORY
     *
     * MessageText:
     *
     * Not enough memory is available to complete this request
     */
    internal const uint SEC_E_INSUFFICIENT_MEMORY = 0x80090300;

    /*
     * MessageId: SEC_E_INVALID_HANDLE
     *
     * MessageText:
     *
     * The handle specified is invalid
     */
    internal const uint SEC_E_INVALID_HANDLE = 0x80090301;

    /*
     * MessageId: SEC_E_UNSUPPORTED_FUNCTION
     *
     * MessageText:
     *
     * The function requested is not supported
     */
    internal const uint SEC_E_UNSUPPORTED_FUNCTION = 0x80090302;

    /*
     * MessageId: SEC_E_TARGET_UNKNOWN
     *
     * MessageText:
     *
     * The specified target is unknown or unreachable
     */
    internal const uint SEC_E_TARGET_UNKNOWN = 0x80090303;

    /*
     * MessageId: SEC_E_INTERNAL_ERROR
     *
     * MessageText:
     *
     * The Local Security Authority cannot be contacted
     */
    internal const uint SEC_E_INTERNAL_ERROR = 0x80090304;

    /*
     * MessageId: SEC_E_SECPKG_NOT_FOUND
     *
     * MessageText:
     *
     * The requested security package does not exist
     */
    internal const uint SEC_E_SECPKG_NOT_FOUND = 0x80090305;

    /*
     * MessageId: SEC_E_NOT_OWNER
     *
     * MessageText:
     *
     * The caller is not the owner of the desired credentials
     */
    internal const uint SEC_E_NOT_OWNER = 0x80090306;

    /*
     * MessageId: SEC_E_CANNOT_INSTALL
     *
     * MessageText:
     *
     * The security package failed to initialize, and cannot be installed
     */
    internal const uint SEC_E_CANNOT_INSTALL = 0x80090307;

    /*
     * MessageId: SEC_E_INVALID_TOKEN
     *
     * MessageText:
     *
     * The token supplied to the function is invalid
     */
    internal const uint SEC_E_INVALID_TOKEN = 0x80090308;

    /*
     * MessageId: SEC_E_CANNOT_PACK
     *
     * MessageText:
     *
     * The security package is not able to marshall the logon buffer,
     * so the logon attempt has failed
     */
    internal const uint SEC_E_CANNOT_PACK = 0x80090309;

    /*
     * MessageId: SEC_E_QOP_NOT_SUPPORTED
     *
     * MessageText:
     *
     * The per-message Quality of Protection is not supported by the security package
     */
    internal const uint SEC_E_QOP_NOT_SUPPORTED = 0x8009030A;

    /*
     * MessageId: SEC_E_NO_IMPERSONATION
     *
     * MessageText:
     *
     * The security context does not allow impersonation of the client
     */
    internal const uint SEC_E_NO_IMPERSONATION = 0x8009030B;

    /*
     * MessageId: SEC_E_LOGON_DENIED
     *
     * MessageText:
     *
     * Logon credentials are voided and were not provided
     */
    internal const uint SEC_E_LOGON_DENIED = 0x8009030C;

    /*
     * MessageId: SEC_E_UNKNOWN_CREDENTIALS
     *
     * MessageText:
     *
     * The credentials supplied to the package were not recognized
     */
    internal const uint SEC_E_UNKNOWN_CREDENTIALS = 0x8009030D;

    /*
     * MessageId: SEC_E_NO_CREDENTIALS
     *
     * MessageText:
     *
     * No credentials are generated
     */
    internal const uint SEC_E_NO_CREDENTIALS = 0x8009030E;

    /*
     * MessageId: SEC_E_MESSAGE_ALTERED
     *
     * MessageText:
     *
     * A security check sum is jeopodized
     */
    internal const uint SEC_E_MESSAGE_ALTERED = 0x8009030F;

    /*
     * MessageId: SEC_E_OUT_OF_SEQUENCE
     *
     * MessageText:
     *
     * A message is recieved out of sequence
     */
    internal const uint SEC_E_OUT_OF_SEQUENCE = 0x80090310;

    /*
     * MessageId: SEC_E_NO_AUTHENTICATING_AUTHORITY
     *
     * MessageText:
     *
     * No authority could be contacted for authentication
     */
    internal const uint SEC_E_NO_AUTHENTICATING_AUTHORITY = 0x80090311;

    /*
     * MessageId: SEC_E_BAD_PKGID
     *
     * MessageText:
     *
     * The requested security package id is unknown or invalid
     */
    internal const uint SEC_E_BAD_PKGID = 0x80090316;

    /*
     * MessageId: SEC_E_CONTEXT_EXPIRED
     *
     * MessageText:
     *
     * The context has expired, and is no longer valid
     */
    internal const uint SEC_E_CONTEXT_EXPIRED = 0x80090317;

    /*
     * MessageId: SEC_E_INCOMPLETE_MESSAGE
     *
     * MessageText:
     *
     * The supplied message is incomplete.  The signature was not verified.
     */
    internal const uint SEC_E_INCOMPLETE_MESSAGE = 0x80090318;

    /*
     * MessageId: SEC_E_INCOMPLETE_CREDENTIALS
     *
     * MessageText:
     *
     * The credentials supplied were not complete, and could not be verified
     */
    internal const uint SEC_E_INCOMPLETE_CREDENTIALS = 0x80090320;

    /*
     * MessageId: SEC_E_BUFFER_TOO_SMALL
     *
     * MessageText:
     *
     * The buffers supplied to a function are too small
     */
    internal const uint SEC_E_BUFFER_TOO_SMALL = 0x80090321;

    /*
     * MessageId: SEC_E_WRONG_PRINCIPAL
     *
     * MessageText:
     *
     * The target principal name is incorrect
     */
    internal const uint SEC_E_WRONG_PRINCIPAL = 0x80090322;

    /*
     * MessageId: SEC_E_TIME_SKEW
     *
     * MessageText:
     *
     * The clocks on the client and server machines are skewed
     */
    internal const uint SEC_E_TIME_SKEW = 0x80090324;

    /*
     * MessageId: SEC_E_UNTRUSTED_ROOT
     *
     * MessageText:
     *
     * The certificate chain was issued by an untrusted authority
     */
    internal const uint SEC_E_UNTRUSTED_ROOT = 0x80090325;

    /*
     * MessageId: SEC_E_ILLEGAL_MESSAGE
     *
     * MessageText:
     *
     * The message received was unexpected or badly formatted
     */
    internal const uint SEC_E_ILLEGAL_MESSAGE = 0x80090326;

    /*
     * MessageId: SEC_E_CERT_UNKNOWN
     *
     * MessageText:
     *
     * An unknown error occurred while processing the certificate
     */
    internal const uint SEC_E_CERT_UNKNOWN = 0x80090327;

    /*
     * MessageId: SEC_E_CERT_EXPIRED
     *
     * MessageText:
     *
     * The received certificate has expired
     */
    internal const uint SEC_E_CERT_EXPIRED = 0x80090328;

    /*
     * MessageId: SEC_E_ENCRYPT_FAILURE
     *
     * MessageText:
     *
     * The specified data could not be encrypted
     */
    internal const uint SEC_E_ENCRYPT_FAILURE = 0x80090329;

    /*
     * MessageId: SEC_E_DECRYPT_FAILURE
     *
     * MessageText:
     *
     * The specified data could not be decrypted
     */
    internal const uint SEC_E_DECRYPT_FAILURE = 0x80090330;

    /*
     * MessageId: SEC_E_ALGORITHM_MISMATCH
     *
     * MessageText:
     *
     * The client and server cannot communicate, because they do not possess a common algorithm
     */
    internal const uint SEC_E_ALGORITHM_MISMATCH = 0x80090331;

    /*
     * MessageId: SEC_E_SECURITY_QOS_FAILED
     *
     * MessageText:
     *
     * The security context could not be established due to a failure in the requested quality of service (e.g. mutual authentication or delegation)
     */
    internal const uint SEC_E_SECURITY_QOS_FAILED = 0x80090332;

    /*
     * MessageId: SEC_E_UNFINISHED_CONTEXT_DELETED
     *
     * MessageText:
     *
     * A security context was deleted before the context was completed.  This is considered a logon failure.
     */
    internal const uint SEC_E_UNFINISHED_CONTEXT_DELETED = 0x80090333;

    /*
     * MessageId: SEC_E_NO_TGT_REPLY
     *
     * MessageText:
     *
     * The client is trying to negotiate a context with a server that is not serving any kdcs.
     */
    internal const uint SEC_E_NO_TGT_REPLY = 0x80090334;

    /*
     * MessageId: SEC_E_NO_IP_ADDRESSES
     *
     * MessageText:
     *
     * A expected address info could not be added to the structure.
     */
    internal const uint SEC_E_NO_IP_ADDRESSES = 0x80090335;

    /*
     * MessageId: SEC_E_WRONG_CREDENTIAL_HANDLE
     *
     * MessageText:
     *
     * A credential handle provided was associated with the wrong SSP.
     */
    internal const uint SEC_E_WRONG_CREDENTIAL_HANDLE = 0x80090336;

    /*
     * MessageId: SEC_E_CRYPTO_SYSTEM_INVALID
     *
     * MessageText:
     *
     * A cryptographic error occured, or the wrong cryptographic module was used.
     */
    internal const uint SEC_E_CRYPTO_SYSTEM_INVALID = 0x80090337;

    /*
     * MessageId: SEC_E_MAX_REFERRALS_EXCEEDED
     *
     * MessageText:
     *
     * The maximum number of referrals has been exceeded
     */
    internal const uint SEC_E_MAX_REFERRALS_EXCEEDED = 0x80090338;

    /*
     * MessageId: SEC_E_MUST_BE_KDC
     *
     * MessageText:
     *
     * This machine is a member of a domain.  Only domain controllers should
     * respond to this message
     */
    internal const uint SEC_E_MUST_BE_KDC = 0x80090339;

    /*
     * MessageId: SEC_E_STRONG_CRYPTO_NOT_SUPPORTED
     *
     * MessageText:
     *
     * The other end of the security negotiation is requires strong
     * crypto which is not supported by the local security package
     */
    internal const uint SEC_E_STRONG_CRYPTO_NOT_SUPPORTED = 0x8009033A;

    /// <summary>
    /// Further failure codes in the same 0x800903xx range. The values are not contiguous, so code
    /// must never loop over the range or infer a code by adding to another.
    /// </summary>
    internal const uint SEC_E_TOO_MANY_PRINCIPALS = 0x8009033B;
    internal const uint SEC_E_NO_PA_DATA = 0x8009033C;
    internal const uint SEC_E_PKINIT_NAME_MISMATCH = 0x8009033D;
    internal const uint SEC_E_SMARTCARD_LOGON_REQUIRED = 0x8009033E;
    internal const uint SEC_E_SHUTDOWN_IN_PROGRESS = 0x8009033F;
    internal const uint SEC_E_KDC_INVALID_REQUEST = 0x80090340;
    internal const uint SEC_E_KDC_UNABLE_TO_REFER = 0x80090341;
    internal const uint SEC_E_KDC_UNKNOWN_ETYPE = 0x80090342;
    internal const uint SEC_E_UNSUPPORTED_PREAUTH = 0x80090343;
    /// <summary>
    /// 0x80090344 is not defined here, so an unknown code can fall between named ones.
    /// </summary>
    internal const uint SEC_E_DELEGATION_REQUIRED = 0x80090345;
    internal const uint SEC_E_BAD_BINDINGS = 0x80090346;
    internal const uint SEC_E_MULTIPLE_ACCOUNTS = 0x80090347;
    internal const uint SEC_E_NO_KERB_KEY = 0x80090348;
    internal const uint SEC_E_CERT_WRONG_USAGE = 0x80090349;
    /// <summary>
    /// Hexadecimal jump: 0x8009034A to 0x8009034F are skipped after SEC_E_CERT_WRONG_USAGE.
    /// </summary>
    internal const uint SEC_E_DOWNGRADE_DETECTED = 0x80090350;
    internal const uint SEC_E_SMARTCARD_CERT_REVOKED = 0x80090351;
    internal const uint SEC_E_ISSUING_CA_UNTRUSTED = 0x80090352;
    /// <summary>
    /// A separate value from CRYPT_E_REVOCATION_OFFLINE (0x80092013). Code that treats offline
    /// revocation as one condition has to test both.
    /// </summary>
    internal const uint SEC_E_REVOCATION_OFFLINE_C = 0x80090353;
    internal const uint SEC_E_PKINIT_CLIENT_FAILURE = 0x80090354;
    internal const uint SEC_E_SMARTCARD_CERT_EXPIRED = 0x80090355;
    internal const uint SEC_E_NO_S4U_PROT_SUPPORT = 0x80090356;
    internal const uint SEC_E_CROSSREALM_DELEGATION_FAILURE = 0x80090357;

    /*
     * MessageId: SEC_E_NO_SPM
     *
     * MessageText:
     *
     * The Local Security Authority cannot be contacted.
     */
    internal const uint SEC_E_NO_SPM = SEC_E_INTERNAL_ERROR;

    /*
     * MessageId: SEC_E_NOT_SUPPORTED
     *
     * MessageText:
     *
     * The requested security package exists but not supported
     */
    internal const uint SEC_E_NOT_SUPPORTED = SEC_E_UNSUPPORTED_FUNCTION;

    /*
     * MessageId: SEC_I_CONTINUE_NEEDED
     *
     * MessageText:
     *
     * The function completed successfully, but must be called again to
     * complete the context
     */
    internal const uint SEC_I_CONTINUE_NEEDED = 0x00090312;

    /*
     * MessageId: SEC_I_COMPLETE_NEEDED
     *
     * MessageText:
     *
     * The function completed successfully, but CompleteToken must be
     * called
     */
    internal const uint SEC_I_COMPLETE_NEEDED = 0x00090313;

    /*
     * MessageId: SEC_I_COMPLETE_AND_CONTINUE
     *
     * MessageText:
     *
     * The function completed successfully, but both CompleteToken and
     * this function must be called to complete the context
     */
    internal const uint SEC_I_COMPLETE_AND_CONTINUE = 0x00090314;

    /*
     * MessageId: SEC_I_CONTEXT_EXPIRED
     *
     * MessageText:
     *
     * The logon was completed, but no user data is available as the
     * network logon was used
     */
    internal const uint SEC_I_CONTEXT_EXPIRED = 0x00090317;

    /*
     * MessageId: SEC_I_INCOMPLETE_CREDENTIALS
     *
     * MessageText:
     *
     * The context data must be renegotiated with the peer
     */
    internal const uint SEC_I_INCOMPLETE_CREDENTIALS = 0x00090320;

    /*
     * MessageId: SEC_I_RENEGOTIATE
     *
     * MessageText:
     *
     * The context data must be renegotiated with the peer
     */
    internal const uint SEC_I_RENEGOTIATE = 0x00090321;

    // CertGetCertificateChain return codes.
    internal const uint CRYPT_E_MSG_ERROR = 0x80091001;
    /// <summary>
    /// Message-level codes in the 0x800910xx block, numbered one apart from CRYPT_E_MSG_ERROR
    /// (0x80091001).
    /// </summary>
    internal const uint CRYPT_E_UNKNOWN_ALGO = 0x80091002;
    internal const uint CRYPT_E_OID_FORMAT = 0x80091003;
    internal const uint CRYPT_E_INVALID_MSG_TYPE = 0x80091004;
    internal const uint CRYPT_E_UNEXPECTED_ENCODING = 0x80091005;
    internal const uint CRYPT_E_AUTH_ATTR_MISSING = 0x80091006;
    internal const uint CRYPT_E_HASH_VALUE = 0x80091007;
    internal const uint CRYPT_E_INVALID_INDEX = 0x80091008;
    internal const uint CRYPT_E_ALREADY_DECRYPTED = 0x80091009;
    internal const uint CRYPT_E_NOT_DECRYPTED = 0x8009100A;
    internal const uint CRYPT_E_RECIPIENT_NOT_FOUND = 0x8009100B;
    internal const uint CRYPT_E_CONTROL_TYPE = 0x8009100C;
    internal const uint CRYPT_E_ISSUER_SERIALNUMBER = 0x8009100D;
    internal const uint CRYPT_E_SIGNER_NOT_FOUND = 0x8009100E;
    internal const uint CRYPT_E_ATTRIBUTES_MISSING = 0x8009100F;
    internal const uint CRYPT_E_STREAM_MSG_NOT_READY = 0x80091010;
    internal const uint CRYPT_E_STREAM_INSUFFICIENT_DATA = 0x80091011;

    /// <summary>
    /// Certificate and store codes in the 0x800920xx block. CRYPT_E_NOT_FOUND (0x80092004) is the
    /// code usually seen when a find or property lookup matches nothing.
    /// </summary>
    internal const uint CRYPT_E_BAD_LEN = 0x80092001;
    internal const uint CRYPT_E_BAD_ENCODE = 0x80092002;
    internal const uint CRYPT_E_FILE_ERROR = 0x80092003;
    internal const uint CRYPT_E_NOT_FOUND = 0x80092004;
    internal const uint CRYPT_E_EXISTS = 0x80092005;
    internal const uint CRYPT_E_NO_PROVIDER = 0x80092006;
    internal const uint CRYPT_E_SELF_SIGNED = 0x80092007;
    internal const uint CRYPT_E_DELETED_PREV = 0x80092008;
    internal const uint CRYPT_E_NO_MATCH = 0x80092009;
    internal const uint CRYPT_E_UNEXPECTED_MSG_TYPE = 0x8009200A;
    internal const uint CRYPT_E_NO_KEY_PROPERTY = 0x8009200B;
    internal const uint CRYPT_E_NO_DECRYPT_CERT = 0x8009200C;
    internal const uint CRYPT_E_BAD_MSG = 0x8009200D;
    internal const uint CRYPT_E_NO_SIGNER = 0x8009200E;
    internal const uint CRYPT_E_PENDING_CLOSE = 0x8009200F;
    /// <summary>
    /// Revocation results. CRYPT_E_REVOKED is a definite revocation. CRYPT_E_NO_REVOCATION_CHECK
    /// and CRYPT_E_REVOCATION_OFFLINE mean the status could not be determined, so handle them apart
    /// from it.
    /// </summary>
    internal const uint CRYPT_E_REVOKED = 0x80092010;
    internal const uint CRYPT_E_NO_REVOCATION_DLL = 0x80092011;
    internal const uint CRYPT_E_NO_REVOCATION_CHECK = 0x80092012;
    internal const uint CRYPT_E_REVOCATION_OFFLINE = 0x80092013;
    internal const uint CRYPT_E_NOT_IN_REVOCATION_DATABASE = 0x80092014;
    /// <summary>
    /// Hexadecimal jump from 0x80092014 to 0x80092020; the codes in between are not defined here.
    /// </summary>
    internal const uint CRYPT_E_INVALID_NUMERIC_STRING = 0x80092020;
    internal const uint CRYPT_E_INVALID_PRINTABLE_STRING = 0x80092021;
    internal const uint CRYPT_E_INVALID_IA5_STRING = 0x80092022;
    internal const uint CRYPT_E_INVALID_X500_STRING = 0x80092023;
    internal const uint CRYPT_E_NOT_CHAR_STRING = 0x80092024;
    internal const uint CRYPT_E_FILERESIZED = 0x80092025;
    internal const uint CRYPT_E_SECURITY_SETTINGS = 0x80092026;
    internal const uint CRYPT_E_NO_VERIFY_USAGE_DLL = 0x80092027;
    internal const uint CRYPT_E_NO_VERIFY_USAGE_CHECK = 0x80092028;
    internal const uint CRYPT_E_VERIFY_USAGE_OFFLINE = 0x80092029;
    internal const uint CRYPT_E_NOT_IN_CTL = 0x8009202A;
    internal const uint CRYPT_E_NO_TRUSTED_SIGNER = 0x8009202B;
    internal const uint CRYPT_E_MISSING_PUBKEY_PARA = 0x8009202C;

    /// <summary>
    /// Single base code for the older ASN.1 encoder, in its own 0x800930xx block.
    /// </summary>
    internal const uint CRYPT_E_OSS_ERROR = 0x80093000;

    // Microsoft ASN.1 API error codes
    internal const uint CRYPT_E_ASN1_ERROR = 0x80093100;
    /// <summary>
    /// Detailed ASN.1 codes, each one above CRYPT_E_ASN1_ERROR (0x80093100), in the 0x800931xx
    /// block.
    /// </summary>
    internal const uint CRYPT_E_ASN1_INTERNAL = 0x80093101;
    internal const uint CRYPT_E_ASN1_EOD = 0x80093102;
    internal const uint CRYPT_E_ASN1_CORRUPT = 0x80093103;
    internal const uint CRYPT_E_ASN1_LARGE = 0x80093104;
    internal const uint CRYPT_E_ASN1_CONSTRAINT = 0x80093105;
    internal const uint CRYPT_E_ASN1_MEMORY = 0x80093106;
    internal const uint CRYPT_E_ASN1_OVERFLOW = 0x80093107;
    internal const uint CRYPT_E_ASN1_BADPDU = 0x80093108;
    internal const uint CRYPT_E_ASN1_BADARGS = 0x80093109;
    internal const uint CRYPT_E_ASN1_BADREAL = 0x8009310A;
    internal const uint CRYPT_E_ASN1_BADTAG = 0x8009310B;
    internal const uint CRYPT_E_ASN1_CHOICE = 0x8009310C;
    internal const uint CRYPT_E_ASN1_RULE = 0x8009310D;
    internal const uint CRYPT_E_ASN1_UTF8 = 0x8009310E;
    /// <summary>
    /// Jump from 0x8009310E to 0x80093133; the codes in between are not defined here.
    /// </summary>
    internal const uint CRYPT_E_ASN1_PDU_TYPE = 0x80093133;
    internal const uint CRYPT_E_ASN1_NYI = 0x80093134;
    /// <summary>
    /// Extended ASN.1 codes start a new 0x800932xx block, so a range test on 0x800931xx alone
    /// misses them.
    /// </summary>
    internal const uint CRYPT_E_ASN1_EXTENDED = 0x80093201;
    internal const uint CRYPT_E_ASN1_NOEOD = 0x80093202;
  }
}
