using System;
using System.Runtime.InteropServices;

namespace IBM.XMS.Comms.SSL
{
	/// <summary>
	/// Methods for safe calling of SSPI.
	/// </summary>
	internal sealed class SSPI
	{
	#region mapping of OS calls

		/// <summary>
		/// The explicit W entry point and LPWStr marshalling send strings as UTF-16. The SSPI
		/// status comes back as the uint return value; SetLastError only affects what
		/// Marshal.GetLastWin32Error reports.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="AcquireCredentialsHandleW", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint AcquireCredentialsHandleW
		(
			[MarshalAs(UnmanagedType.LPWStr)] string pszPrincipal, //name of principal
			[MarshalAs(UnmanagedType.LPWStr)] string pszPackage, //name of package
			uint fCredentialUse, //flags indicating use
			IntPtr pvLogonId, //pointer to logon ID
			IntPtr pAuthData, //package-specific data
			IntPtr pGetKeyFn, //pointer to GetKey() func
			IntPtr pvGetKeyArgument, //value to pass to GetKey()
			ref SecHandle phCredential, //credential handle
			ref int ptsExpiry //ptr to expiration
		);


		/// <summary>
		/// Overload for the first handshake call. phContext and pInput are IntPtr so IntPtr.Zero
		/// can be passed while there is no context or peer token yet. The created context is
		/// written to phNewContext.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="InitializeSecurityContextW", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint InitializeSecurityContextW
		(
			// pass-by ref to get changes effected
			ref SecHandle phCredential, //cred to base context
			IntPtr phContext, //existing context (or null)
			[MarshalAs(UnmanagedType.LPWStr)] string pszTargetName, //target of context
			uint fContextReq,	//context requirements
			uint Reserved1, //reserved
			uint TargetDataRep, //data rep of target (network)
			IntPtr pInput, //input descriptor
			uint Reserved2,	//reserved
			ref SecHandle phNewContext,	//new context created
			ref SecBufferDesc pOutput,	//put output token here
			ref uint pfContextAttr, //context attributes
			ref int ptsExpiry //ptr to expiration
		);

		/// <summary>
		/// Overload for later handshake rounds. It uses the same entry point as the first overload
		/// and is chosen by argument types. The existing context goes by reference and the peer's
		/// token goes in pInput. phNewContext is IntPtr so IntPtr.Zero can be passed.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="InitializeSecurityContextW", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint InitializeSecurityContextW
		(
			ref SecHandle phCredential, //cred to base context
			ref SecHandle phContext, //existing context (or null)
			[MarshalAs(UnmanagedType.LPWStr)] string pszTargetName, //target of context
			uint fContextReq, //context requirements
			uint Reserved1, //reserved
			uint TargetDataRep, //data rep of target (network)
			ref SecBufferDesc pInput, //input descriptor
			uint Reserved2, //reserved
			IntPtr phNewContext, //new context created
			ref SecBufferDesc pOutput,	//put output token here
			ref uint pfContextAttr, //context attributes
			ref int ptsExpiry //ptr to expiration
		);

		/// <summary>
		/// Every pointer is IntPtr, so the caller owns the memory and marshalling behind each
		/// argument.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint="AcceptSecurityContext", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint AcceptSecurityContext
		(
			IntPtr phCredential, //cred to base context
			IntPtr phContext, //existing context (or null)
			IntPtr pInput, //input descriptor
			uint pfContextReq, //context attributes
			uint TargetDataRep, //data rep of target (network)
			ref SecHandle phNewContext, //new context created
			IntPtr pOutput, // filled in by AcceptSecurityContext
			IntPtr pfContextAttr, // context attributes
			IntPtr ptsExpiry // Put expiration time here.
		);

		/// <summary>
		/// Each context created by InitializeSecurityContextW must be released once through this.
		/// </summary>
		[DllImport("secur32.dll", EntryPoint="DeleteSecurityContext",SetLastError=true)]
		internal static extern uint DeleteSecurityContext(ref SecHandle phContext);

		/// <summary>
		/// Buffers in pMessage are encrypted in place. For a stream context the descriptor carries
		/// header, data and trailer buffers sized from SECPKG_ATTR_STREAM_SIZES.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="EncryptMessage", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint EncryptMessage
		(
			ref SecHandle phContext,
			uint fQOP,
			ref SecBufferDesc pMessage,
			uint MessageSeqNo
		);

		/// <summary>
		/// Decrypts in place. pfQOP is IntPtr so IntPtr.Zero can be passed when the protection
		/// level is not wanted.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="DecryptMessage", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint DecryptMessage
		(
			ref SecHandle phContext, 
			ref SecBufferDesc pMessage, 
			uint MessageSeqNo, 
			IntPtr pfQOP
		);

		[DllImport("secur32.dll",EntryPoint="CompleteAuthToken", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint CompleteAuthToken
		(
			ref SecHandle phContext,
			ref SecBufferDesc pToken
		);
	
		/// <summary>
		/// pBuffer must point to memory large enough for the structure chosen by ulAttribute.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="QueryContextAttributes", CharSet=CharSet.Auto, SetLastError=true)]
		internal static extern uint QueryContextAttributes(ref SecHandle phContext, uint ulAttribute, IntPtr pBuffer);

		/// <summary>
		/// Releases memory the package allocated, such as output tokens returned when
		/// ISC_REQ_ALLOCATE_MEMORY was requested.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="FreeContextBuffer", SetLastError=true)]
		internal static extern uint FreeContextBuffer(IntPtr pvContextBuffer);

		/// <summary>
		/// Releases a handle obtained from AcquireCredentialsHandleW.
		/// </summary>
		[DllImport("secur32.dll",EntryPoint="FreeCredentialsHandle", SetLastError=true)]
		internal static extern uint FreeCredentialsHandle(ref SecHandle phCredential);
	#endregion
	}

	/// <summary>
	/// These values are passed straight to native calls and must match the Windows SSPI headers.
	/// </summary>
	class SSPIConstants
	{
	#region contextconstants and return constants
		/// <summary>
		/// ISC_REQ_* are bit flags combined into fContextReq, for example ISC_REQ_CONFIDENTIALITY |
		/// ISC_REQ_STREAM = 0x10 | 0x8000 = 0x8010. They are int while the parameter is uint, so a
		/// cast is needed.
		/// </summary>
		internal const int ISC_REQ_DELEGATE 			= 0x00000001;
		internal const int ISC_REQ_MUTUAL_AUTH 			= 0x00000002;
		internal const int ISC_REQ_REPLAY_DETECT 		= 0x00000004;
		internal const int ISC_REQ_SEQUENCE_DETECT 		= 0x00000008;
		internal const int ISC_REQ_CONFIDENTIALITY 		= 0x00000010;
		internal const int ISC_REQ_USE_SESSION_KEY 		= 0x00000020;
		internal const int ISC_REQ_PROMPT_FOR_CREDS 	= 0x00000040;
		internal const int ISC_REQ_USE_SUPPLIED_CREDS 	= 0x00000080;
		internal const int ISC_REQ_ALLOCATE_MEMORY 		= 0x00000100;
		internal const int ISC_REQ_USE_DCE_STYLE 		= 0x00000200;
		internal const int ISC_REQ_DATAGRAM 			= 0x00000400;
		internal const int ISC_REQ_CONNECTION 			= 0x00000800;
		internal const int ISC_REQ_CALL_LEVEL 			= 0x00001000;
		internal const int ISC_REQ_FRAGMENT_SUPPLIED 	= 0x00002000;
		internal const int ISC_REQ_EXTENDED_ERROR 		= 0x00004000;
		internal const int ISC_REQ_STREAM 				= 0x00008000;
		internal const int ISC_REQ_INTEGRITY 			= 0x00010000;
		internal const int ISC_REQ_IDENTIFY 			= 0x00020000;
		internal const int ISC_REQ_NULL_SESSION 		= 0x00040000;
		internal const int ISC_REQ_MANUAL_CRED_VALIDATION = 0x00080000;
		internal const int ISC_REQ_RESERVED1 			= 0x00100000;
		internal const int ISC_REQ_FRAGMENT_TO_FIT 		= 0x00200000;
		/// <summary>
		/// ISC_RET_* are tested against pfContextAttr. From 0x1000 upward they no longer line up
		/// with the request flags: ISC_REQ_CALL_LEVEL is 0x1000 but ISC_RET_CALL_LEVEL is 0x2000.
		/// Test returned attributes only with RET constants.
		/// </summary>
		internal const int ISC_RET_DELEGATE 			= 0x00000001;
		internal const int ISC_RET_MUTUAL_AUTH 			= 0x00000002;
		internal const int ISC_RET_REPLAY_DETECT 		= 0x00000004;
		internal const int ISC_RET_SEQUENCE_DETECT 		= 0x00000008;
		internal const int ISC_RET_CONFIDENTIALITY 		= 0x00000010;
		internal const int ISC_RET_USE_SESSION_KEY 		= 0x00000020;
		internal const int ISC_RET_USED_COLLECTED_CREDS = 0x00000040;
		internal const int ISC_RET_USED_SUPPLIED_CREDS 	= 0x00000080;
		internal const int ISC_RET_ALLOCATED_MEMORY 	= 0x00000100;
		internal const int ISC_RET_USED_DCE_STYLE 		= 0x00000200;
		internal const int ISC_RET_DATAGRAM 			= 0x00000400;
		internal const int ISC_RET_CONNECTION 			= 0x00000800;
		internal const int ISC_RET_INTERMEDIATE_RETURN 	= 0x00001000;
		internal const int ISC_RET_CALL_LEVEL 			= 0x00002000;
		internal const int ISC_RET_EXTENDED_ERROR 		= 0x00004000;
		internal const int ISC_RET_STREAM 				= 0x00008000;
		internal const int ISC_RET_INTEGRITY 			= 0x00010000;
		internal const int ISC_RET_IDENTIFY 			= 0x00020000;
		internal const int ISC_RET_NULL_SESSION 		= 0x00040000;
		internal const int ISC_RET_MANUAL_CRED_VALIDATION = 0x00080000;
		internal const int ISC_RET_RESERVED1 			= 0x00100000;
		internal const int ISC_RET_FRAGMENT_ONLY 		= 0x00200000;
	#endregion

	#region Credential handling constants
		/// <summary>
		/// Values for fCredentialUse. SECPKG_CRED_BOTH is INBOUND | OUTBOUND = 1 | 2 = 3.
		/// </summary>
		internal const uint SECPKG_CRED_INBOUND			= 0x00000001;
		internal const uint SECPKG_CRED_OUTBOUND		= 0x00000002;
		internal const uint SECPKG_CRED_BOTH			= 0x00000003;
		internal const uint SECPKG_CRED_DEFAULT			= 0x00000004;
		internal const uint SECPKG_CRED_RESERVED		= 0xF0000000;
	#endregion

	#region Credential attribute constants
		/// <summary>
		/// ulAttribute values for QueryContextAttributes. Each selects a different structure
		/// written to pBuffer.
		/// </summary>
		internal const int SECPKG_ATTR_SIZES		=0;
		internal const int SECPKG_ATTR_NAMES		=1;
		internal const int SECPKG_ATTR_LIFESPAN		=2;
		internal const int SECPKG_ATTR_DCE_INFO		=3;
		internal const int SECPKG_ATTR_STREAM_SIZES	=4;
		internal const int SECPKG_ATTR_KEY_INFO		=5;
		internal const int SECPKG_ATTR_AUTHORITY	=6;
		internal const int SECPKG_ATTR_PROTO_INFO	=7;
		internal const int SECPKG_ATTR_PASSWORD_EXPIRY	=8;
		internal const int SECPKG_ATTR_SESSION_KEY	=9;
		internal const int SECPKG_ATTR_PACKAGE_INFO	=10;
		internal const int SECPKG_ATTR_USER_FLAGS	=11;
		internal const int SECPKG_ATTR_NEGOTIATION_INFO	=12;
		internal const int SECPKG_ATTR_NATIVE_NAMES	=13;
		internal const int SECPKG_ATTR_FLAGS		=14;
		internal const int SECPKG_ATTR_USE_VALIDATED=15;
		internal const int SECPKG_ATTR_CREDENTIAL_NAME  =16;
		internal const int SECPKG_ATTR_TARGET_INFORMATION  =17;
		internal const int SECPKG_ATTR_ACCESS_TOKEN        =18;
		internal const int SECPKG_ATTR_TARGET	           = 19;
		internal const int SECPKG_ATTR_AUTHENTICATION_ID	= 20;
	#endregion

	#region Byte order constants

		/// <summary>
		/// Values for the TargetDataRep argument.
		/// </summary>
		internal const int SECURITY_NATIVE_DREP = 0x00000010;
		internal const int SECURITY_NETWORK_DREP = 0x00000000;

	#endregion
	#region Security buffer structure constants
		/// <summary>
		/// VERSION and EMPTY are both 0 but belong to different fields. VERSION goes in the
		/// descriptor and EMPTY is a buffer type.
		/// </summary>
		internal const int SECBUFFER_VERSION                   = 0; // Version number
		internal const int SECBUFFER_EMPTY                     = 0; // Undefined, replaced by provider
		internal const int SECBUFFER_DATA                      = 1; // Data buffer, it may be used by EncryptMessage
		internal const int SECBUFFER_TOKEN                     = 2; // Security token
		internal const int SECBUFFER_PKG_PARAMS                = 3; // Package specific parameters
		internal const int SECBUFFER_MISSING                   = 4; // Missing Data indicator
		internal const int SECBUFFER_EXTRA                     = 5; // Extra data
		internal const int SECBUFFER_STREAM_TRAILER            = 6; // Security Trailer
		internal const int SECBUFFER_STREAM_HEADER             = 7; // Security Header
		internal const int SECBUFFER_NEGOTIATION_INFO          = 8; // SPNEGO-specific extra data. See SecPkgNegotiationInfo.
		internal const int SECBUFFER_PADDING                   = 9; // SSL3/TLS padding
		internal const int SECBUFFER_STREAM                    = 10; // In-place encrypted/decrypted data for constrained a transport environment.
		internal const int SECBUFFER_MECHLIST                  = 11; // SPNEGO-specific list of OIDs.
		internal const int SECBUFFER_MECHLIST_SIGNATURE        = 12; // SPNEGO-specific signature of the list of OIDs.
		internal const int SECBUFFER_TARGET                    = 13; // Opaque byte-string containing information about the target.
		internal const int SECBUFFER_CHANNEL_BINDINGS          = 14; // Channel bindings.

		/// <summary>
		/// Attribute bits share the buffer type field with the type numbers. Masking with
		/// ~SECBUFFER_ATTRMASK gives the plain type, for example 0x80000002 &amp; 0x0FFFFFFF = 2, a
		/// token.
		/// </summary>
		internal const uint SECBUFFER_ATTRMASK					= 0xF0000000;
		internal const uint SECBUFFER_READONLY                 = 0x80000000; // Buffer is read-only, no checksum
		internal const uint SECBUFFER_READONLY_WITH_CHECKSUM   = 0x10000000; // Buffer is read-only, and checksummed
		internal const uint SECBUFFER_RESERVED                 = 0x60000000; // Flags reserved to security system
	#endregion
	}

	/// <summary>
	/// cbSize must hold the structure size before native use. The USAGE_MATCH_* fields are static,
	/// so they take no space in the layout.
	/// </summary>
	struct CERT_CHAIN_PARA {
		public int cbSize;
		public CERT_USAGE_MATCH RequestedUsage;
		public static int USAGE_MATCH_TYPE_AND = 0;
		public static int USAGE_MATCH_TYPE_OR = 1;
	}

}
