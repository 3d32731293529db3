/*
 * Loads a smart card minidriver DLL, acquires a card context through its CardAcquireContext
 * export, and exposes the driver's file, PIN, property, container and key operations as managed
 * methods. Every one of these methods throws on a non-success status. The constructor fills
 * CARD_DATA with managed allocator callbacks and, when a reader name is given, with the PC/SC
 * context, the card handle and the pinned ATR. The driver then fills the function fields that
 * every later method calls through. Each method pins its byte arrays for the length of its native
 * call, copies driver-allocated output into managed arrays and frees it with Marshal.FreeHGlobal.
 * Static helpers find registered minidrivers in the registry, resolve library paths and list
 * readers, and Dispose deletes the card context before unloading the library.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PCSC;
using System.Runtime.InteropServices;
using System.Linq;
using System.Text;
using NativeLibraryLoader;
using Logger;
using Helpers;
using Microsoft.Win32;

namespace MiniDriver
{
	/// <summary>
	/// An instance owns the loaded library, the PC/SC context, the reader connection and the pinned
	/// ATR. All of them must be released through Dispose, since the finalizer releases nothing.
	/// </summary>
	public class MiniDriverWrapper
		: IDisposable
	{
		#region Public contants

		/// <summary>
		/// File name strings for use with the file methods, which marshal directory and file names
		/// as ANSI strings.
		/// </summary>
		public static string CACHE_FILE = "cardcf";
		public static string CARD_IDENTIFIER_FILE = "cardid";
		public static string CONTAINER_MAP_FILE = "cmapfile";
		public static string ROOT_STORE_FILE = "msroots";
		/// <summary>
		/// Role numbers 0 to 2, in the same order as the CARD_USER_* user id strings below.
		/// </summary>
		public static uint ROLE_EVERYONE = 0;
		public static uint ROLE_USER = 1;
		public static uint ROLE_ADMIN = 2;
		/// <summary>
		/// Values for the flag argument of CardCreateContainer, which passes them to the driver
		/// unchanged.
		/// </summary>
		public static uint CARD_CREATE_CONTAINER_KEY_GEN = 0x00000001;
		public static uint CARD_CREATE_CONTAINER_KEY_IMPORT = 0x00000002;
		/// <summary>
		/// A null directory name reaches the driver's LPStr directory parameter as a null pointer.
		/// </summary>
		public const string CARD_ROOT_DIR = null;
		public const string CARD_BASE_CSP_DIR = "mscp";
		/// <summary>
		/// User id strings for the userId parameters of the authentication methods; those delegates
		/// marshal them as UTF-16.
		/// </summary>
		public const string CARD_USER_EVERYONE = "anonymous";
		public const string CARD_USER_USER = "user";
		public const string CARD_USER_ADMIN = "admin";
		/// <summary>
		/// Values for the flags arguments of CardUnblockPin and CardChangeAuthenticator, where the
		/// flags decide whether the authentication data is read as a PIN or as a challenge
		/// response.
		/// </summary>
		public const int CARD_AUTHENTICATE_PIN_CHALLENGE_RESPONSE = 0x00000001;
		public const int CARD_AUTHENTICATE_PIN_PIN = 0x00000002;
		/// <summary>
		/// Property name for CardGetKeyProperty, which reads at most 64 bytes of any property
		/// value.
		/// </summary>
		public const string CARD_KEY_PROP_THUMBPRINT = "KeyExchangeThumbPrint";
		/// <summary>
		/// Key spec values for the keySpec argument of CardCreateContainer.
		/// </summary>
		public static uint AT_KEYEXCHANGE = 1;
		public static uint AT_SIGNATURE = 2;

		/// <summary>
		/// Strings of the kind the secureFunction parameters take; the delegates behind
		/// MDEncryptData and CardProcessEncryptedData marshal them as UTF-16.
		/// </summary>
		public const string CSF_IMPORT_KEYPAIR = "Import Key Pair";
		public const string CSF_CHANGE_AUTHENTICATOR = "Change Authenticator";
		public const string CSF_AUTHENTICATE = "Authenticate";
		#endregion // Public contants

		#region Public structures
		/// <summary>
		/// With Pack = 1 and Unicode characters the marshalled record is 86 bytes. The GUID field
		/// holds 40 characters, MAX_CONTAINER_NAME_LEN 39 plus one, which is 80 bytes. Two
		/// single-byte fields add 2 bytes and two 16-bit sizes add 4, with no padding between them.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
		public struct CONTAINER_MAP_RECORD
		{
			/// <summary>
			/// The text is inline and of fixed length, and the last of the 40 characters holds the
			/// terminator. A longer string is therefore cut to 39 characters when marshalled, and a
			/// shorter one is padded.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_CONTAINER_NAME_LEN + 1)]
			public string guid;
			public byte flags;
			public byte reserved;
			public UInt16 sigKeySizeBits;
			public UInt16 keyExchangeKeySizeBits;
		};

		/// <summary>
		/// The marshalled struct is six bytes with no padding: two single bytes followed by two
		/// 16-bit counters.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct CARD_CACHE_FILE_FORMAT
		{
			public byte version;
			public byte pinsFreshness;
			public UInt16 containersFreshness;
			public UInt16 filesFreshness;
		}

		/// <summary>
		/// Each value is its position, from 0 for InvalidAc to 6 for AdminReadWriteAc.
		/// CardCreateFile passes that number to the driver as it is, so reordering the members
		/// changes what the card receives.
		/// </summary>
		public enum CARD_FILE_ACCESS_CONDITION
		{
			InvalidAc,
			EveryoneReadUserWriteAc,
			UserWriteExecuteAc,
			EveryoneReadAdminWriteAc,
			UnknownAc,
			UserReadWriteAc,
			AdminReadWriteAc
		};

		/// <summary>
		/// Managed copy returned by CardGetContainerInfo. Each key array is empty when the driver
		/// reported a zero length for it.
		/// </summary>
		public struct ContainerInfo
		{
			public UInt32 version;
			public byte[] sigPublicKey;
			public byte[] keyExPublicKey;
		}

		/// <summary>
		/// The driver fills this struct in place through a ref parameter. Without a layout
		/// attribute it marshals as sequential, and each bool marshals as a four-byte value.
		/// </summary>
		public struct CARD_CAPABILITIES
		{
			public UInt32 dwVersion;
			public bool fCertificateCompression;
			public bool fKeyGen;
		}

		/// <summary>
		/// Result of CardGetSharedKeyHandle: the driver's key handle and a managed copy of its
		/// output bytes. The handle is then given to CardGetKeyProperty, MDEncryptData,
		/// CardProcessEncryptedData and CardDestroyKey.
		/// </summary>
		public struct SharedKeyHandle
		{
			public Int64 keyHandle;
			public byte[] output;
		}
		/// <summary>
		/// One pointer and length pair. MDEncryptData reads an array of these from the driver, and
		/// CardProcessEncryptedData builds one for the driver from pinned managed arrays.
		/// </summary>
		public struct CARD_ENCRYPTED_DATA
		{
			public IntPtr pointer;
			public uint length;
		};
		#endregion

		#region Minidriver delegates
		/// <summary>
		/// CARD_DATA is taken by ref so that the driver's writes, including the function fields it
		/// fills, are copied back into the managed struct.
		/// </summary>
		private delegate UInt32 CardAcquireContextFunc(ref CARD_DATA cardData, int flags);
		protected delegate UInt32 PFN_CSP_CACHE_ADD_FILE();
		protected delegate UInt32 PFN_CSP_CACHE_LOOKUP_FILE();
		protected delegate UInt32 PFN_CSP_CACHE_DELETE_FILE();
		/// <summary>
		/// Delegates without UnmanagedFunctionPointer use the platform default calling convention.
		/// Their string parameters carry explicit MarshalAs attributes instead of relying on a
		/// CharSet.
		/// </summary>
		protected delegate UInt32 PFN_CARD_QUERY_CAPABILITIES(in CARD_DATA cardData, ref CARD_CAPABILITIES pCardCapabilities);
		/// <summary>
		/// Allocator signatures the driver calls back into. The constructor binds them to
		/// Marshal.AllocHGlobal, ReAllocHGlobal and FreeHGlobal.
		/// </summary>
		protected delegate IntPtr PFN_CSP_ALLOC(Int32 Size);
		protected delegate IntPtr PFN_CSP_REALLOC(IntPtr Address, IntPtr Size);
		protected delegate void PFN_CSP_FREE(IntPtr Address);
		protected delegate UInt32 PFN_CARD_DELETE_CONTEXT(in CARD_DATA cardData);
		protected delegate UInt32 PFN_CARD_DELETE_CONTAINER(in CARD_DATA pCardData, UInt32 bContainerIndex, UInt16 dwReserved);
		protected delegate UInt32 PFN_CARD_CREATE_CONTAINER(in CARD_DATA cardData, UInt32 bContainerIndex, UInt32 dwFlags, UInt32 dwKeySpec, UInt32 dwKeySize, IntPtr pbKeyData);
		protected delegate UInt32 PFN_CARD_GET_CONTAINER_INFO(in CARD_DATA cardData, UInt32 bContainerIndex, UInt32 dwFlags, ref CONTAINER_INFO pContainerInfo);
		/// <summary>
		/// The PIN is passed as a raw pointer and a byte count, so the caller's array must stay
		/// pinned until the call returns.
		/// </summary>
		protected delegate UInt32 PFN_CARD_AUTHENTICATE_PIN(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPWStr)] string pwszUserId, IntPtr pbPin, UInt32 cbPin, out UInt32 pcAttemptsRemaining);
		/// <summary>
		/// The driver allocates the challenge buffer and reports its length. GetChallenge copies
		/// the bytes and frees the buffer.
		/// </summary>
		protected delegate UInt32 PFN_CARD_GET_CHALLENGE(in CARD_DATA cardData, out IntPtr ppbChallengeData, out UInt32 pcbChallengeData);
		protected delegate UInt32 PFN_CARD_AUTHENTICATE_CHALLENGE(in CARD_DATA cardData, IntPtr pbResponseData, UInt32 cbResponseData, out UInt32 pcAttemptsRemaining);
		protected delegate uint PFN_CSP_PAD_DATA(IntPtr pSigningInfo, uint cbMaxWidth, out uint pcbPaddedBuffer, out IntPtr ppbPaddedBuffer);
		protected delegate uint PFN_CSP_UNPAD_DATA(IntPtr pRSADecryptInfo, out uint pcbUnpaddedData, out IntPtr ppbUnpaddedData);
		/// <summary>
		/// CharSet.Unicode makes the unannotated string parameter marshal as UTF-16, matching the
		/// LPWStr attributes on the other user id parameters.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		protected delegate UInt32 PFN_CARD_UNBLOCK_PIN(in CARD_DATA cardData, string pwszUserId, IntPtr pbAuthenticationData, UInt32 cbAuthenticationData, IntPtr pbNewPinData, UInt32 cbNewPinData, UInt32 cRetryCount, UInt32 dwFlags);
		protected delegate UInt32 PFN_CARD_CHANGE_AUTHENTICATOR(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPWStr)] string pwszUserId, IntPtr pbCurrentAuthenticator, UInt32 cbCurrentAuthenticator, IntPtr pbNewAuthenticator, UInt32 cbNewAuthenticator, UInt32 cRetryCount, UInt32 dwFlags, out UInt32 pcAttemptsRemaining);
		protected delegate UInt32 PFN_CARD_DEAUTHENTICATE(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPWStr)] string pwszUserId, UInt32 dwFlags);
		/// <summary>
		/// Directory and file names marshal as ANSI strings, unlike user ids, properties and
		/// secure-function names.
		/// </summary>
		protected delegate UInt32 PFN_CARD_CREATE_FILE(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPStr)] string pszDirectoryName, [MarshalAs(UnmanagedType.LPStr)] string pszFileName, UInt32 cbInitialCreationSize, UInt32 AccessCondition);
		protected delegate UInt32 PFN_CARD_READ_FILE(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPStr)] string pszDirectoryName, [MarshalAs(UnmanagedType.LPStr)] string pszFileName, UInt32 dwFlags, out IntPtr ppbData, out UInt32 pcbData);
		protected delegate UInt32 PFN_CARD_WRITE_FILE(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPStr)] string pszDirectoryName, [MarshalAs(UnmanagedType.LPStr)] string pszFileName, UInt32 dwFlags, IntPtr ppbData, UInt32 pcbData);
		protected delegate UInt32 PFN_CARD_DELETE_FILE(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPStr)] string pszDirectoryName, [MarshalAs(UnmanagedType.LPStr)] string pszFileName, UInt32 dwFlags);
		/// <summary>
		/// Returns a driver-allocated block of zero-terminated names and its total length in bytes.
		/// </summary>
		protected delegate UInt32 PFN_CARD_ENUM_FILES(in CARD_DATA cardData, [MarshalAs(UnmanagedType.LPStr)] string pszDirectoryName, out IntPtr pmszFileNames, out UInt32 pdwcbFileName, UInt32 dwFlags);
		/// <summary>
		/// Returns a driver-allocated output buffer, its length and a 64-bit key handle.
		/// </summary>
		protected delegate UInt32 PFN_CARD_GET_SHARED_KEY_HANDLE(in CARD_DATA cardData, IntPtr pbInput, UInt32 cbInput, out IntPtr ppbOutput, out UInt32 pcbOutput, out Int64 phKey);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		protected delegate UInt32 PFN_CARD_GET_KEY_PROPERTY(in CARD_DATA cardData, Int64 hKey, string pwszrPoperty, IntPtr pbData, UInt32 cbData, out UInt32 pdwDataLen, UInt32 dwFlags);
		/// <summary>
		/// Returns a driver-allocated array of CARD_ENCRYPTED_DATA records and the record count.
		/// Each record points at its own driver-allocated buffer.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		protected delegate UInt32 PFN_MD_ENCRYPT_DATA(in CARD_DATA cardData, Int64 hKey, string pwszSecureFunction, IntPtr pbInput, UInt32 cbInput, UInt32 dwFlags, out IntPtr ppEncryptedData, out UInt32 pcEncryptedData);
		/// <summary>
		/// CardProcessEncryptedData calls this twice: first with a null output and a size of zero
		/// to learn the output length, then with a buffer of that length.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		protected delegate UInt32 PFN_CARD_PROCESS_ENCRYPTED_DATA(in CARD_DATA cardData, Int64 hKey, string pwszSecureFunction, IntPtr pEncryptedData, UInt32 cEncryptedData, IntPtr pbOutput, UInt32 cbOutput, out UInt32 pdwOutputLen, UInt32 dwFlags);
		protected delegate UInt32 PFN_CARD_DESTROY_KEY(in CARD_DATA cardData, Int64 hKey);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		protected delegate UInt32 PFN_CARD_GET_PROPERTY(in CARD_DATA cardData, string wszProperty, IntPtr pbData, UInt32 cbData, out UInt32 pdwDataLen, UInt32 dwFlags);
		[UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
		protected delegate UInt32 PFN_CARD_SET_PROPERTY(in CARD_DATA cardData, string wszProperty, IntPtr pbData, UInt32 pdwDataLen, UInt32 dwFlags);
		#endregion // Minidriver delegates

		#region Minidriver strucures
		/// <summary>
		/// Field order and sizes must match the native structure exactly, because the driver reads
		/// and writes it by offset. The IntPtr fields keep the positions of functions this class
		/// does not call.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected struct CARD_DATA
		{
			public UInt32 dwVersion;
			public IntPtr pbAtr;
			public UInt32 cbAtr;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string pwszCardName;
			/// <summary>
			/// The constructor assigns these allocator callbacks and the pad and unpad callbacks.
			/// Delegate fields marshal as native function pointers.
			/// </summary>
			public PFN_CSP_ALLOC pfnCspAlloc;
			public PFN_CSP_REALLOC pfnCspReAlloc;
			public PFN_CSP_FREE pfnCspFree;
			public PFN_CSP_CACHE_ADD_FILE pfnCspCacheAddFile;
			public PFN_CSP_CACHE_LOOKUP_FILE pfnCspCacheLookupFile;
			public PFN_CSP_CACHE_DELETE_FILE pfnCspCacheDeleteFile;
			public IntPtr pvCacheContext;
			public PFN_CSP_PAD_DATA pfnCspPadData;
			/// <summary>
			/// PC/SC context and card handle. Both stay zero in no-card mode.
			/// </summary>
			public IntPtr hSCardCtx;
			public IntPtr hScard;
			public IntPtr pvVendorSpecific;
			/// <summary>
			/// Fields the constructor leaves unset, such as this one, are filled by the driver
			/// during CardAcquireContext. The wrapper methods then call through them.
			/// </summary>
			public PFN_CARD_DELETE_CONTEXT pfnCardDeleteContext;
			public PFN_CARD_QUERY_CAPABILITIES pfnCardQueryCapabilities;
			public PFN_CARD_DELETE_CONTAINER pfnCardDeleteContainer;
			public PFN_CARD_CREATE_CONTAINER pfnCardCreateContainer;
			public PFN_CARD_GET_CONTAINER_INFO pfnCardGetContainerInfo;
			public PFN_CARD_AUTHENTICATE_PIN pfnCardAuthenticatePin;
			public PFN_CARD_GET_CHALLENGE pfnCardGetChallenge;
			public PFN_CARD_AUTHENTICATE_CHALLENGE pfnCardAuthenticateChallenge;
			public PFN_CARD_UNBLOCK_PIN pfnCardUnblockPin;
			public PFN_CARD_CHANGE_AUTHENTICATOR pfnCardChangeAuthenticator;
			public PFN_CARD_DEAUTHENTICATE pfnCardDeauthenticate;
			public IntPtr pfnCardCreateDirectory;
			public IntPtr pfnCardDeleteDirectory;
			public IntPtr pvUnused3;
			public IntPtr pvUnused4;
			public PFN_CARD_CREATE_FILE pfnCardCreateFile;
			public PFN_CARD_READ_FILE pfnCardReadFile;
			public PFN_CARD_WRITE_FILE pfnCardWriteFile;
			public PFN_CARD_DELETE_FILE pfnCardDeleteFile;
			public PFN_CARD_ENUM_FILES pfnCardEnumFiles;
			public IntPtr pfnCardGetFileInfo;
			public IntPtr pfnCardQueryFreeSpace;
			public IntPtr pfnCardQueryKeySizes;
			public IntPtr pfnCardSignData;
			public IntPtr pfnCardRSADecrypt;
			public IntPtr pfnCardConstructDHAgreement;
			public IntPtr pfnCardDeriveKey;
			public IntPtr pfnCardDestroyDHAgreement;
			public IntPtr pfnCspGetDHAgreement;
			public IntPtr pfnCardGetChallengeEx;
			public IntPtr pfnCardAuthenticateEx;
			public IntPtr pfnCardChangeAuthenticatorEx;
			public IntPtr pfnCardDeauthenticateEx;
			public IntPtr pfnCardGetContainerProperty;
			public IntPtr pfnCardSetContainerProperty;
			public PFN_CARD_GET_PROPERTY pfnCardGetProperty;
			public PFN_CARD_SET_PROPERTY pfnCardSetProperty;
			public PFN_CSP_UNPAD_DATA pfnCspUnpadData;
			public IntPtr pfnMDImportSessionKey;
			public PFN_MD_ENCRYPT_DATA pfnMDEncryptData;
			public IntPtr pfnCardImportSessionKey;
			public PFN_CARD_GET_SHARED_KEY_HANDLE pfnCardGetSharedKeyHandle;
			public IntPtr pfnCardGetAlgorithmProperty;
			public PFN_CARD_GET_KEY_PROPERTY pfnCardGetKeyProperty;
			public IntPtr pfnCardSetKeyProperty;
			public PFN_CARD_DESTROY_KEY pfnCardDestroyKey;
			public PFN_CARD_PROCESS_ENCRYPTED_DATA pfnCardProcessEncryptedData;
			public IntPtr pfnCardCreateContainerEx;
		};

		/// <summary>
		/// Filled by the driver. The private dwReserved field keeps the fields after it at their
		/// native offsets.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected struct CONTAINER_INFO
		{
			public UInt32 dwVersion;
			private readonly UInt32 dwReserved;
			public UInt32 cbSigPublicKey;
			public IntPtr pbSigPublicKey;
			public UInt32 cbKeyExPublicKey;
			public IntPtr pbKeyExPublicKey;
		}
		#endregion // Minidriver strucures

		#region Private constants

		/// <summary>
		/// Version written into CARD_DATA.dwVersion before the context is acquired.
		/// </summary>
		private const Int32 CARD_DATA_VERSION_SEVEN = 7;
		/// <summary>
		/// Acquire flag used when no reader name is given, so the context is acquired without a
		/// card.
		/// </summary>
		private const int CARD_SECURE_KEY_INJECTION_NO_CARD_MODE = 0x00000001;
		/// <summary>
		/// Sets the length of the container map GUID field, which adds one character for the
		/// terminator.
		/// </summary>
		private const int MAX_CONTAINER_NAME_LEN = 39;

		#endregion

		#region Private fields

		/// <summary>
		/// A subclass can return false to stop Dispose from calling the driver's delete-context
		/// function. The ATR, reader, PC/SC context and library are released either way.
		/// </summary>
		protected virtual bool DeleteContextOnDispose { get { return true; } }
		/// <summary>
		/// Passed to every driver call. It is assigned only in the constructor, where
		/// CardAcquireContext fills it by reference.
		/// </summary>
		protected readonly CARD_DATA cardData;
		private readonly NativeLibrary minidriverDll;
		private readonly ISCardContext context;
		private readonly ICardReader cardReader;
		/// <summary>
		/// Keeps the ATR fixed in memory for as long as cardData.pbAtr points at it. It is null in
		/// no-card mode.
		/// </summary>
		private readonly GCPinnedHandle<byte[]> pinnedAtr;
		/// <summary>
		/// Maps status codes to a name and description for GetErrorString. Codes that are not
		/// listed are still formatted as hex.
		/// </summary>
		private static readonly Dictionary<uint, string> errorCodes = new Dictionary<uint, string>
		{
			{ 0x00000000, "SCARD_S_SUCCESS - No error was encountered." },
			{ 0x00000109, "ERROR_BROKEN_PIPE - The client attempted a smart card operation in a remote session, such as a client session running on a terminal server, and the operating system in use does not support smart card redirection." },
			{ 0x80100029, "SCARD_E_BAD_SEEK - An error occurred in setting the smart card file object pointer." },
			{ 0x80100002, "SCARD_E_CANCELLED - The action was canceled by an SCARDCancel request." },
			{ 0x8010000E, "SCARD_E_CANT_DISPOSE - The system could not dispose of the media in the requested manner." },
			{ 0x8010001C, "SCARD_E_CARD_UNSUPPORTED - The smart card does not meet minimal requirements for support." },
			{ 0x8010002D, "SCARD_E_CERTIFICATE_UNAVAILABLE - The requested certificate could not be obtained." },
			{ 0x8010002F, "SCARD_E_COMM_DATA_LOST - A communications error with the smart card has been detected." },
			{ 0x80100023, "SCARD_E_DIR_NOT_FOUND - The specified directory does not exist in the smart card." },
			{ 0x8010001B, "SCARD_E_DUPLICATE_READER - The reader driver did not produce a unique reader name." },
			{ 0x80100024, "SCARD_E_FILE_NOT_FOUND - The specified file does not exist in the smart card." },
			{ 0x80100021, "SCARD_E_ICC_CREATEORDER - The requested order of object creation is not supported." },
			{ 0x80100020, "SCARD_E_ICC_INSTALLATION - No primary provider can be found for the smart card." },
			{ 0x80100008, "SCARD_E_INSUFFICIENT_BUFFER - The data buffer for returned data is too small for the returned data." },
			{ 0x80100015, "SCARD_E_INVALID_ATR - An ATR string obtained from the registry is not a valid ATR string." },
			{ 0x8010002A, "SCARD_E_INVALID_CHV - The supplied PIN is incorrect." },
			{ 0x80100003, "SCARD_E_INVALID_HANDLE - The supplied handle was not valid." },
			{ 0x80100004, "SCARD_E_INVALID_PARAMETER - One or more of the supplied parameters could not be properly interpreted." },
			{ 0x80100005, "SCARD_E_INVALID_TARGET - Registry startup information is missing or not valid." },
			{ 0x80100011, "SCARD_E_INVALID_VALUE - One or more of the supplied parameter values could not be properly interpreted." },
			{ 0x80100027, "SCARD_E_NO_ACCESS - Access is denied to the file." },
			{ 0x80100025, "SCARD_E_NO_DIR - The supplied path does not represent a smart card directory." },
			{ 0x80100026, "SCARD_E_NO_FILE - The supplied path does not represent a smart card file." },
			{ 0x80100030, "SCARD_E_NO_KEY_CONTAINER - The requested key container does not exist on the smart card." },
			{ 0x80100006, "SCARD_E_NO_MEMORY - Not enough memory available to complete this command." },
			{ 0x80100033, "SCARD_E_NO_PIN_CACHE - The smart card PIN cannot be cached. Windows Server 2008, Windows Vista, Windows Server 2003 and Windows XP: This error code is not available." },
			{ 0x8010002E, "SCARD_E_NO_READERS_AVAILABLE - No smart card reader is available." },
			{ 0x8010001D, "SCARD_E_NO_SERVICE - The smart card resource manager is not running." },
			{ 0x8010000C, "SCARD_E_NO_SMARTCARD - The operation requires a smart card, but no smart card is currently in the device." },
			{ 0x8010002C, "SCARD_E_NO_SUCH_CERTIFICATE - The requested certificate does not exist." },
			{ 0x80100010, "SCARD_E_NOT_READY - The reader or card is not ready to accept commands." },
			{ 0x80100016, "SCARD_E_NOT_TRANSACTED - An attempt was made to end a nonexistent transaction." },
			{ 0x80100019, "SCARD_E_PCI_TOO_SMALL - The PCI receive buffer was too small." },
			{ 0x80100032, "SCARD_E_PIN_CACHE_EXPIRED - The smart card PIN cache has expired. Windows Server 2008, Windows Vista, Windows Server 2003 and Windows XP: This error code is not available." },
			{ 0x8010000F, "SCARD_E_PROTO_MISMATCH - The requested protocols are incompatible with the protocol currently in use with the card." },
			{ 0x80100034, "SCARD_E_READ_ONLY_CARD - The smart card is read-only and cannot be written to. Windows Server 2008, Windows Vista, Windows Server 2003 and Windows XP: This error code is not available." },
			{ 0x80100017, "SCARD_E_READER_UNAVAILABLE - The specified reader is not currently available for use." },
			{ 0x8010001A, "SCARD_E_READER_UNSUPPORTED - The reader driver does not meet minimal requirements for support." },
			{ 0x80100031, "SCARD_E_SERVER_TOO_BUSY - The smart card resource manager is too busy to complete this operation." },
			{ 0x8010001E, "SCARD_E_SERVICE_STOPPED - The smart card resource manager has shut down." },
			{ 0x8010000B, "SCARD_E_SHARING_VIOLATION - The smart card cannot be accessed because of other outstanding connections." },
			{ 0x80100012, "SCARD_E_SYSTEM_CANCELLED - The action was canceled by the system, presumably to log off or shut down." },
			{ 0x8010000A, "SCARD_E_TIMEOUT - The user-specified time-out value has expired." },
			{ 0x8010001f, "SCARD_E_UNEXPECTED - An unexpected card error has occurred." },
			{ 0x8010000D, "SCARD_E_UNKNOWN_CARD - The specified smart card name is not recognized." },
			{ 0x80100009, "SCARD_E_UNKNOWN_READER - The specified reader name is not recognized." },
			{ 0x8010002B, "SCARD_E_UNKNOWN_RES_MNG - An unrecognized error code was returned." },
			{ 0x80100022, "SCARD_E_UNSUPPORTED_FEATURE - This smart card does not support the requested feature." },
			{ 0x80100028, "SCARD_E_WRITE_TOO_MANY - An attempt was made to write more data than would fit in the target object." },
			{ 0x80100013, "SCARD_F_COMM_ERROR - An internal communications error has been detected." },
			{ 0x80100001, "SCARD_F_INTERNAL_ERROR - An internal consistency check failed." },
			{ 0x80100014, "SCARD_F_UNKNOWN_ERROR - An internal error has been detected, but the source is unknown." },
			{ 0x80100007, "SCARD_F_WAITED_TOO_LONG - An internal consistency timer has expired." },
			{ 0x80100018, "SCARD_P_SHUTDOWN - The operation has been aborted to allow the server application to exit." },
			{ 0x8010006E, "SCARD_W_CANCELLED_BY_USER - The action was canceled by the user." },
			{ 0x80100070, "SCARD_W_CACHE_ITEM_NOT_FOUND - The requested item could not be found in the cache." },
			{ 0x80100071, "SCARD_W_CACHE_ITEM_STALE - The requested cache item is too old and was deleted from the cache." },
			{ 0x80100072, "SCARD_W_CACHE_ITEM_TOO_BIG - The new cache item exceeds the maximum per-item size defined for the cache." },
			{ 0x8010006f, "SCARD_W_CARD_NOT_AUTHENTICATED - No PIN was presented to the smart card." },
			{ 0x8010006c, "SCARD_W_CHV_BLOCKED - The card cannot be accessed because the maximum number of PIN entry attempts has been reached." },
			{ 0x8010006D, "SCARD_W_EOF - The end of the smart card file has been reached." },
			{ 0x80100069, "SCARD_W_REMOVED_CARD - The smart card has been removed, so further communication is not possible." },
			{ 0x80100068, "SCARD_W_RESET_CARD - The smart card was reset." },
			{ 0x8010006A, "SCARD_W_SECURITY_VIOLATION - Access was denied because of a security violation." },
			{ 0x80100067, "SCARD_W_UNPOWERED_CARD - Power has been removed from the smart card, so that further communication is not possible." },
			{ 0x80100066, "SCARD_W_UNRESPONSIVE_CARD - The smart card is not responding to a reset." },
			{ 0x80100065, "SCARD_W_UNSUPPORTED_CARD - The reader cannot communicate with the card, due to ATR string configuration conflicts." },
			{ 0x8010006B, "SCARD_W_WRONG_CHV - The card cannot be accessed because the wrong PIN was presented." }
		};
		#endregion // Private fields
		/// <exception cref="System.Exception"/>
		public MiniDriverWrapper(string mdPath, string readerName, bool checkPath = true) {
			// Unless the caller skips the check, the library must exist and be one of the drivers
			// registered in the registry before it is loaded.
			if (checkPath) {
				CheckMinidriverLibrary(mdPath);
			}
			// Loading happens before the try, so a failed load leaves nothing to release.
			// Everything set up after this point is undone by the catch.
			minidriverDll = new NativeLibrary(mdPath);
			try
			{
				// The export must exist. A missing one fails inside the try, so the library is
				// unloaded before the exception is rethrown.
				var cardAcquireContext = GetDelegate<CardAcquireContextFunc>("CardAcquireContext");
				// The allocator callbacks make the driver allocate the buffers it returns from the
				// HGlobal heap. That is why the methods below free those buffers with
				// Marshal.FreeHGlobal.
				cardData = new CARD_DATA
				{
					dwVersion = CARD_DATA_VERSION_SEVEN,
					pfnCspAlloc = Marshal.AllocHGlobal,
					pfnCspReAlloc = Marshal.ReAllocHGlobal,
					pfnCspFree = Marshal.FreeHGlobal,
					pfnCspPadData = PadDataDummy,
					pfnCspUnpadData = UnpadDataDummy
				};

				// Zero requests a normal context backed by a card.
				var flags = 0;

				// When a reader name is given, a system-scope PC/SC context and a shared
				// connection supply the handles and the ATR that CARD_DATA carries.
				if (!string.IsNullOrEmpty(readerName))
				{
					context = new SCardContext();
					context.Establish(SCardScope.System);
					cardReader = context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any);
					var atr = cardReader.GetStatus().GetAtr();
					// The ATR stays pinned in a field because the driver holds pbAtr as a raw pointer
					// for the life of the context. It is unpinned in Dispose, or below when no
					// context is acquired.
					pinnedAtr = PinValue(atr);
					// The handles come from the connection stored in fields, so they stay valid
					// until Dispose releases the connection.
					cardData.hSCardCtx = context.Handle;
					cardData.hScard = cardReader.CardHandle.Handle;
					cardData.cbAtr = (uint)pinnedAtr.Value.Length;
					cardData.pbAtr = pinnedAtr.Ptr;
					cardData.pwszCardName = readerName;
				}
				else
				{
					// In this mode CARD_DATA keeps zero handles and no ATR.
					flags = CARD_SECURE_KEY_INJECTION_NO_CARD_MODE;
				}

				// On success the driver has filled the function fields of cardData that every
				// other instance method calls.
				var status = cardAcquireContext(ref cardData, flags);

				// Any non-success status throws with the decoded error text, which sends control
				// into the catch below.
				if (status != (uint)CardError.Success)
				{
					throw new Exception("Failed CardAcquireContext: " + GetErrorString(status));
				}
			}
			catch
			{
				// Whatever this constructor set up before it failed is released here, in
				// Dispose's order; no card context was acquired, so none is deleted.
				pinnedAtr?.Dispose();
				cardReader?.Dispose();
				context?.Dispose();
				minidriverDll.Dispose();
				throw;
			}
		}

		/// <summary>
		/// Resolves an export by name from the loaded library as a delegate of type T. It can be
		/// used only while the library stays loaded.
		/// </summary>
		protected T GetDelegate<T>(string methodName) {
			return minidriverDll.LoadFunction<T>(methodName);
		}

		/// <summary>
		/// Pins the value.
		/// </summary>
		/// <param name="value">The value;</param>
		/// <exception cref="System.ArgumentException"/>
		public static GCPinnedHandle<S> PinValue<S>(S value)
			where S : class
		{
			// Callers keep the handle in a using block, so the address given to the driver stays
			// fixed for exactly the length of the native call.
			return new GCPinnedHandle<S>(value);
		}

		/// <summary>
		/// Checks paths to minidriver library.
		/// </summary>
		/// <param name="mdPath">The absolute path to minidriver library.</param>
		/// <exception cref="System.Exception"/>
		private static void CheckMinidriverLibrary(string mdPath) {
			// Each registered path has already gone through GetFullPath, and the candidate goes
			// through it too. Contains then compares the strings exactly, with case mattering.
			var paths = MiniDriverPaths();
			var fullMDPath = GetFullPath(mdPath);
			// GetFullPath already throws when nothing is found, so this check only guards against
			// the file vanishing between the two steps.
			if (!File.Exists(fullMDPath)) {
				throw new Exception("MiniDriver file do not exist: " + fullMDPath);
			}
			if (!paths.Contains(fullMDPath)) {
				throw new Exception("Not a registered MiniDriver. This are pressent: " + string.Join(", ", paths));
			}
		}

		/// <summary>
		/// The finalizer passes false, which releases nothing. Native resources are freed only
		/// through Dispose, or by the constructor when it fails.
		/// </summary>
		~MiniDriverWrapper() {
			Dispose(false);
		}

		public void Dispose()
		{
			// Dispose(true) releases every resource, so the finalizer has nothing left to do and
			// is suppressed.
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// The driver's context is deleted first, while the ATR is still pinned and the
				// library still loaded, because the delete function lives inside the library.
				if (DeleteContextOnDispose)
					cardData.pfnCardDeleteContext(cardData);
				pinnedAtr?.Dispose();
				cardReader?.Dispose();
				context?.Dispose();
				// The library is unloaded last, since every delegate in cardData points into it.
				minidriverDll.Dispose();
			}
		}

		/// <summary>
		/// Get card ATR.
		/// </summary>
		/// <param name="readerName">The reader name.</param>
		/// <returns>Returns an array with card's ATR value.</returns>
		public static byte[] GetATR(string readerName)
		{
			// Uses its own short-lived PC/SC context and connection, independent of any wrapper
			// instance. The using blocks release both even when connecting or reading the status
			// throws.
			using (SCardContext momAny = new SCardContext())
			{
				momAny.Establish(SCardScope.System);
				using (ICardReader cardReader = momAny.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any))
				{
					var ATR = cardReader.GetStatus().GetAtr();
					return ATR;
				}
			}
		}

		/// <summary>
		/// Get card readers names
		/// </summary>
		/// <returns>Array of string that have the readers names.</returns>
		/// <exception cref="PCSC.Exceptions.PCSCException"/>
		public static string[] GetReaderNames()
		{
			// Lists reader names through a short-lived system-scope context, which the using block
			// releases.
			using (var context = ContextFactory.Instance.Establish(SCardScope.System))
			{
				return context.GetReaders();
			}
		}

		/// <summary>
		/// Path to MiniDriver library.
		/// </summary>
		/// <param name="fileOrPath">Name of the file.</param>
		/// <returns>Path to MiniDriver library</returns>
		/// <exception cref="System.Exception"/>
		public static string GetFullPath(string fileOrPath)
		{
			// A path that exists as given, relative to the working directory, is used first and
			// made absolute.
			if (File.Exists(fileOrPath))
				return Path.GetFullPath(fileOrPath);

			// Otherwise each PATH entry, split on ';', is tried with the name appended, in PATH
			// order. For example, with PATH "C:\a;C:\b" and x.dll only in C:\b, the result is
			// "C:\b\x.dll".
			var commands = Environment.GetEnvironmentVariable("PATH")
			   .Split(';')
			   .Select(dir => Path.Combine(dir, fileOrPath));

			// With no match this is null. File.Exists(null) is false, so the method falls through
			// to the throw.
			var nameOrFile = commands.FirstOrDefault(_ => File.Exists(_));

			if (File.Exists(nameOrFile))
				return nameOrFile;

			throw new Exception("Could not finde full path for: " + fileOrPath);
		}

		public struct MiniDriverInfo
		{
			public string Name;
			public string Path;
			public byte[] ATR;
			public byte[] ATRMask;
		}

		public static MiniDriverInfo[] GetMiniDriversInfo()
		{
			// A smart card subkey counts only if it has all three values. The value named
			// "80000001" is read as the driver file name.
			var keyValueNames = new string[] { "80000001", "ATR", "ATRMask" };
			var minidrivers = new List<MiniDriverInfo>();
			using (var smartCards = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography\Calais\SmartCards"))
			{
				// A missing smart cards key gives an empty array rather than an error.
				if (smartCards == null)
				{
					return minidrivers.ToArray();
				}
				foreach (var name in smartCards.GetSubKeyNames())
				{
					try
					{
						// Each subkey is opened and read on its own, so one bad entry is logged
						// and skipped while the others are still collected.
						using (var smartCard = smartCards.OpenSubKey(name))
						{
							var subKeyValues = smartCard.GetValueNames();
							if (!keyValueNames.All(r => subKeyValues.Contains(r)))
							{
								continue;
							}
							// GetFullPath throws when the named driver file cannot be found, and
							// the casts throw for values of another type. Either case lands in the
							// catch, which skips that card.
							minidrivers.Add(new MiniDriverInfo
							{
								Name = name,
								Path = GetFullPath((string)smartCard.GetValue("80000001")),
								ATR = (byte[])smartCard.GetValue("ATR"),
								ATRMask = (byte[])smartCard.GetValue("ATRMask")
							});
						}
					}
					catch (Exception e)
					{
						Log.Warn("Failed to collect info for reg key " + name, e);
					}
				}
			}
			return minidrivers.ToArray();
		}

		public static string[] MiniDriverPaths()
		{
			// Duplicates are dropped while the first occurrence of each path keeps its place,
			// since several card types can name the same driver.
			var paths = new List<string>();
			foreach (var mdInfo in GetMiniDriversInfo())
			{
				if (!paths.Contains(mdInfo.Path))
				{
					paths.Add(mdInfo.Path);
				}
			}
			return paths.ToArray();
		}

		/// <summary>
		/// Card transmit.
		/// </summary>
		/// <param name="sendData">Bytes to send to smart card.</param>
		/// <returns>Response from smart card.</returns>
		/// <exception cref="PCSC.Exceptions.PCSCException"/>
		public byte[] CardTransmit(byte[] sendData)
		{
			// Responses are received into a fixed 258-byte buffer, room for a maximal short
			// response (256 data bytes and the two status bytes), and trimmed to the length
			// actually received.
			byte[] receiveBuffer = new byte[258];
			// Transmit returns the number of bytes received, and the buffer is cut to that length.
			// For example, a two-byte status-only reply yields a two-byte array.
			var receiveLength = cardReader.Transmit(sendData, receiveBuffer);
			return receiveBuffer.Take(receiveLength).ToArray();
		}

		/// <summary>
		/// Card enum files.
		/// </summary>
		/// <param name="directory">Directory to enum.</param>
		/// <returns>Returns an array with names of files in directory.</returns>
		/// <exception cref="System.Exception"/>
		public string[] CardEnumFiles(string directory)
		{
			var file_names = new List<string>();

			var status = cardData.pfnCardEnumFiles(
				cardData,
				directory,
				out var mszNames,
				out var cbNamesLen,
				0);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed CardEnumFiles: " + GetErrorString(status));
			}

			// The driver's block is copied into managed memory and then freed with the allocator
			// the driver was given.
			byte[] data = new byte[cbNamesLen];
			Marshal.Copy(mszNames, data, 0, (int)cbNamesLen);
			Marshal.FreeHGlobal(mszNames);

			// Each zero byte ends a name, and s moves past that terminator. For example, the six
			// bytes a b 0 c 0 0 have zeros at 2 and 4 within the range 0 to 4, giving "ab" and
			// then "c". The final zero at index 5 lies outside the range.
			var stringEnds = Enumerable.Range(0, data.Length - 1).Where(i => data[i] == 0x00);
			var s = 0;
			foreach (int e in stringEnds)
			{
				var bytes = data.Skip(s).Take(e - s).ToArray();
				var str = Encoding.ASCII.GetString(bytes);
				file_names.Add(str);
				s = e + 1;
			}

			return file_names.ToArray();
		}

		/// <summary>
		/// Card read file.
		/// </summary>
		/// <param name="directoryName">File directory.</param>
		/// <param name="fileName">Name of file.</param>
		/// <returns>Content of file.</returns>
		/// <exception cref="System.Exception"/>
		public byte[] CardReadFile(string directoryName, string fileName)
		{
			var status = cardData.pfnCardReadFile(
							cardData,
							directoryName,
							fileName,
							0,
							out var pbData,
							out var cbData);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed CardReadFile: " + GetErrorString(status));
			}

			// The file contents are copied into a managed array, and the driver's buffer is freed
			// before returning.
			byte[] data = new byte[cbData];
			Marshal.Copy(pbData, data, 0, (int)cbData);
			Marshal.FreeHGlobal(pbData);

			return data;
		}

		/// <summary>
		/// Card write file.
		/// </summary>
		/// <param name="directoryName">Directory where file are placed.</param>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="data">Bytes to write</param>
		/// <exception cref="System.Exception"/>
		public void CardWriteFile(string directoryName, string fileName, byte[] data)
		{
			// The data stays pinned until the call returns, and the whole array length is passed
			// as the byte count.
			using (var pData = PinValue(data))
			{
				var status = cardData.pfnCardWriteFile(
					cardData,
					directoryName,
					fileName,
					0,
					pData.Ptr,
					(uint)data.Length);

				if (status != (uint)CardError.Success)
				{
					throw new Exception("Failed CardWriteFile: " + GetErrorString(status));
				}
			}
		}

		/// <summary>
		/// Card create file.
		/// </summary>
		/// <param name="directoryName">Directory where file will be created.</param>
		/// <param name="fileName">Name of the file.</param>
		/// <param name="size">Size for the new file.</param>
		/// <param name="conditions">Card access condition.</param>
		/// <exception cref="System.Exception"/>
		public void CardCreateFile(string directoryName, string fileName, int size, CARD_FILE_ACCESS_CONDITION conditions)
		{
			// The size and the access condition's enum position are both passed as unsigned
			// numbers.
			var status = cardData.pfnCardCreateFile(
				cardData,
				directoryName,
				fileName,
				(uint)size,
				(uint)conditions);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed CardCreateFile: " + GetErrorString(status));
			}
		}

		/// <summary>
		/// Card delete file.
		/// </summary>
		/// <param name="directoryName">Directory where the file is placed.</param>
		/// <param name="fileName">Name of file.</param>
		/// <exception cref="System.Exception"/>
		public void CardDeleteFile(string directoryName, string fileName)
		{
			var status = cardData.pfnCardDeleteFile(
				cardData,
				directoryName,
				fileName,
				0);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed CardDeleteFile: " + GetErrorString(status));
			}
		}

		/// <summary>
		/// Get challenge data from smart card.
		/// </summary>
		/// <returns>Challenge data to sign and return with pin.</returns>
		/// <exception cref="System.Exception"/>
		public byte[] GetChallenge()
		{
			// The returned bytes are the challenge that CardAuthenticateChallenge expects a
			// response to.
			var status = cardData.pfnCardGetChallenge(
				cardData,
				out var challengeData,
				out var challengeDataLength);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed GetChallenge: " + GetErrorString(status));
			}

			byte[] data = new byte[challengeDataLength];
			Marshal.Copy(challengeData, data, 0, (int)challengeDataLength);
			Marshal.FreeHGlobal(challengeData);

			return data;
		}

		/// <summary>
		/// Authenticate challenge data.
		/// Recieved when call GetChallenge.
		/// </summary>
		/// <param name="responseData">Challenge data generated from GetChallenge.</param>
		/// <exception cref="System.Exception"/>
		public int CardAuthenticateChallenge(byte[] responseData)
		{
			using (var pinResponse = PinValue(responseData))
			{
				// The driver's remaining-attempts count goes into the exception message on failure
				// and is returned on success.
				var status = cardData.pfnCardAuthenticateChallenge(
					cardData,
					pinResponse.Ptr,
					(UInt32)responseData.Length,
					out var attemptsRemaining);

				if (status != (uint)CardError.Success)
				{
					throw new Exception(string.Format("Failed CardAuthenticateChallenge: {0} Attempts remaining: {1}", GetErrorString(status), (int)attemptsRemaining));
				}

				return (int)attemptsRemaining;
			}
		}

		/// <summary>
		/// Unlock user pin by admin.
		/// </summary>
		/// <param name="userId">User or everyone.</param>
		/// <param name="authenticationData">Authentication data(challenge response or pin) depending on flags.</param>
		/// <param name="newPinData">Data contains new pin.</param>
		/// <param name="retryCount">Unused parameter.</param>
		/// <param name="flags">Authentication flags.</param>
		/// <exception cref="System.Exception"/>
		public void CardUnblockPin(string userId, byte[] authenticationData, byte[] newPinData, int retryCount, int flags)
		{
			// The two arrays are pinned in nested using blocks, so both stay fixed for the single
			// call and are released in reverse order.
			using (var pAuthData = PinValue(authenticationData))
			{
				using (var pNewPinData = PinValue(newPinData))
				{
					var status = cardData.pfnCardUnblockPin(
							cardData,
							userId,
							pAuthData.Ptr,
							(UInt32)authenticationData.Length,
							pNewPinData.Ptr,
							(UInt32)newPinData.Length,
							(UInt32)retryCount,
							(UInt32)flags);

					if (status != (uint)CardError.Success)
					{
						throw new Exception("Failed CardUnblockPin: " + GetErrorString(status));
					}
				}
			}
		}

		/// <summary>
		/// Change authenticator, change pin or change challenge response.
		/// </summary>
		/// <param name="userId">User or everyone.</param>
		/// <param name="currentAuthenticator">Current challenge response or pin code.</param>
		/// <param name="newAuthenticator">New challenge response or pin code.</param>
		/// <param name="retryCount">Pin row id.</param>
		/// <param name="flags">Authentication flags.</param>
		/// <returns>Attemts remaining before block.</returns>
		/// <exception cref="System.Exception"/>
		public int CardChangeAuthenticator(string userId, byte[] currentAuthenticator, byte[] newAuthenticator, int retryCount, int flags)
		{
			using (var pCurrAuthData = PinValue(currentAuthenticator))
			{
				using (var pNewAuthData = PinValue(newAuthenticator))
				{
					// The retry count and flags pass through unchanged. The remaining-attempts
					// count is reported both on failure and on success.
					var status = cardData.pfnCardChangeAuthenticator(
						cardData,
						userId,
						pCurrAuthData.Ptr,
						(UInt32)currentAuthenticator.Length,
						pNewAuthData.Ptr,
						(UInt32)newAuthenticator.Length,
						(UInt32)retryCount,
						(UInt32)flags,
						out var attemptsRemaining);

					if (status != (uint)CardError.Success)
					{
						throw new Exception(string.Format("Failed CardChangeAuthenticator: {0} Attempts remaining: {1}", GetErrorString(status), (int)attemptsRemaining));
					}

					return (int)attemptsRemaining;
				}
			}
		}

		/// <summary>
		/// CardDeauthenticate.
		/// </summary>
		/// <param name="userId">User or everyone.</param>
		/// <exception cref="System.Exception"/>
		public void CardDeauthenticate(string userId)
		{
			// Only the user id is needed here; the flags are zero.
			var status = cardData.pfnCardDeauthenticate(
				cardData,
				userId,
				0);

			if (status != (uint)CardError.Success)
			{
				throw new Exception(string.Format("Failed CardDeauthenticate: {0}", GetErrorString(status)));
			}
		}

		/// <summary>
		/// Pin authentication.
		/// </summary>
		/// <param name="userId">User or everyone.</param>
		/// <param name="pin">Pin code.</param>
		/// <returns>Attempts remaining</returns>
		/// <exception cref="System.Exception"/>
		public int CardAuthenticatePin(string userId, byte[] pin)
		{
			using (var pPinData = PinValue(pin))
			{
				var status = cardData.pfnCardAuthenticatePin(
					cardData,
					userId,
					pPinData.Ptr,
					(UInt32)pin.Length,
					out var attemptsRemaining);

				if (status != (uint)CardError.Success)
				{
					throw new Exception(string.Format("Failed CardAuthenticatePin: {0} Attempts remaining: {1}", GetErrorString(status), (int)attemptsRemaining));
				}

				return (int)attemptsRemaining;
			}
		}

		/// <summary>
		/// Get property.
		/// </summary>
		/// <param name="property">Name of the property.</param>
		/// <param name="capacity">Greatest amount of memory that may be needed.</param>
		/// <returns>Data inside property.</returns>
		/// <exception cref="System.Exception"/>
		public byte[] CardGetProperty(string property, int capacity)
		{
			// A zeroed buffer of the caller's capacity is pinned, and the driver reports how much
			// of it was used. For example, a capacity of 16 with dataLen 4 returns the first 4
			// bytes.
			using (var pStruct = PinValue(new byte[capacity]))
			{
				var status = cardData.pfnCardGetProperty(
					cardData,
					property,
					pStruct.Ptr,
					(uint)capacity,
					out var dataLen,
					0);

				if (status != (uint)CardError.Success)
				{
					throw new Exception(string.Format("Failed CardGetProperty: {0} Data length: {1}", GetErrorString(status), (int)dataLen));
				}

				return pStruct.Value.Take((int)dataLen).ToArray();
			}
		}

		/// <summary>
		/// Set property.
		/// </summary>
		/// <param name="property">Name of property.</param>
		/// <param name="data">Data to put in the property.</param>
		/// <exception cref="System.Exception"/>
		public void CardSetProperty(string property, byte[] data)
		{
			// The data stays pinned for the call, and its full length is passed as the property
			// size.
			using (var pData = PinValue(data))
			{
				var status = cardData.pfnCardSetProperty(
					cardData,
					property,
					pData.Ptr,
					(UInt32)data.Length,
					0);

				if (status != (uint)CardError.Success)
				{
					throw new Exception("Failed CardWriteFile: " + GetErrorString(status));
				}
			}
		}

		/// <summary>
		/// Create shared key handle.
		/// </summary>
		/// <param name="input">Initialization data for the local key.</param>
		/// <returns>Returns a SharedKeyHandle meaning handle to the key and output.</returns>
		/// <exception cref="System.Exception"/>
		public SharedKeyHandle CardGetSharedKeyHandle(byte[] input)
		{
			using (var pinnedInput = PinValue(input))
			{
				var status = cardData.pfnCardGetSharedKeyHandle(
					cardData,
					pinnedInput.Ptr,
					(uint)input.Length,
					out var pbOutput,
					out var pcbOutput,
					out var hKey);

				if (status != (uint)CardError.Success)
				{
					throw new Exception("Failed CardGetSharedKeyHandle: " + GetErrorString(status));
				}

				var output = new byte[pcbOutput];
				// Output is copied and freed only when its length is positive. A length of zero
				// gives an empty array and leaves the returned pointer untouched.
				if (pcbOutput > 0)
				{
					Marshal.Copy(pbOutput, output, 0, (int)pcbOutput);
					Marshal.FreeHGlobal(pbOutput);
				}

				return new SharedKeyHandle {keyHandle = hKey, output = output };
			}
		}

		/// <summary>
		/// Get key property.
		/// </summary>
		/// <exception cref="System.Exception"/>
		public byte[] CardGetKeyProperty(long keyHandle, string poperty)
		{
			// A fixed 64-byte buffer bounds the property value, and the result is cut to the
			// length the driver reports.
			var length = 64;
			using (var data = PinValue(new byte[length]))
			{
				var status = cardData.pfnCardGetKeyProperty(
					cardData,
					keyHandle,
					poperty,
					data.Ptr,
					(uint)length,
					out var dataLen,
					0);

				if (status != (uint)CardError.Success)
				{
					throw new Exception("Failed CardGetSharedKeyHandle: " + GetErrorString(status));
				}

				return data.Value.Take((int)dataLen).ToArray();
			}
		}

		/// <summary>
		/// MD encrypt data.
		/// </summary>
		/// <param name="keyHandle">Handle to shared key.</param>
		/// <param name="input">Data to encrypt.</param>
		/// <returns>Returns an arrary of arrays where input data are divided to fit in key size.</returns>
		/// <exception cref="System.Exception"/>
		public byte[][] MDEncryptData(Int64 keyHandle, string secureFunction, byte[] input)
		{
			using (var pinInput = PinValue(input))
			{
				// Both out values start at zero, so the finally block can tell whether the driver
				// handed back an array to free.
				UInt32 encryptedDataArrayLength = 0;
				IntPtr pEncryptedDataArray = IntPtr.Zero;
				try
				{
					var status = cardData.pfnMDEncryptData(
						cardData,
						keyHandle,
						secureFunction,
						pinInput.Ptr,
						(UInt32)input.Length,
						0,
						out pEncryptedDataArray,
						out encryptedDataArrayLength);

					if (status != (UInt32)CardError.Success)
					{
						throw new Exception("Failed MDEncryptData: " + GetErrorString(status));
					}

					// Each record's bytes are copied into their own managed array. The result
					// holds one array per driver record, in the driver's order.
					return ByteConverters.PtrToArrayStructure<CARD_ENCRYPTED_DATA>(
						pEncryptedDataArray,
						(int)encryptedDataArrayLength)
						.Select(encryptedDataStruct =>
						{
							byte[] encryptedData = new byte[encryptedDataStruct.length];
							Marshal.Copy(encryptedDataStruct.pointer, encryptedData, 0, (int)encryptedDataStruct.length);
							return encryptedData;
						})
						.ToArray();

				}
				finally
				{
					// This runs on success and on failure alike. It frees every inner buffer first
					// and then the record array that points to them.
					if (pEncryptedDataArray != IntPtr.Zero)
					{
						ByteConverters.PtrToArrayStructure<CARD_ENCRYPTED_DATA>(
							pEncryptedDataArray,
							(int)encryptedDataArrayLength)
						.ToList().ForEach(encryptedDataStruct => Marshal.FreeHGlobal(encryptedDataStruct.pointer));
						Marshal.FreeHGlobal(pEncryptedDataArray);
					}
				}
			}
		}

		/// <summary>
		/// Card process encrypted data.
		/// </summary>
		/// <param name="keyHandle">Handle to shared key.</param>
		/// <param name="encryptedDataArrays">Encrypted data arrays that fits the length of the key.</param>
		/// <returns>bytes returned from smart card.</returns>
		/// <exception cref="System.Exception"/>
		public byte[] CardProcessEncryptedData(Int64 keyHandle, string secureFunction, byte[][] encryptedDataArrays)
		{
			// Each input array is pinned first, so the records can carry stable pointers. The pins
			// are held until the finally block.
			var cPinnedArray = encryptedDataArrays.Select(PinValue).ToArray();
			try
			{
				// Each pinned array becomes a pointer and length record, and each record becomes
				// bytes. ByteConverters.Combine then joins them into one array, which is pinned
				// and passed with the record count.
				var cStructurest = cPinnedArray
						.Select(encryptedData => new CARD_ENCRYPTED_DATA
						{
							pointer = encryptedData.Ptr,
							length = (UInt32)encryptedData.Value.Length,
						})
						.Select(ByteConverters.CastToBytes)
						.ToArray();

				using (var encryptedDataArray = PinValue(ByteConverters.Combine(cStructurest)))
				{


					// The first call passes no output buffer and a size of zero, only to learn
					// outputLength.
					var status = cardData.pfnCardProcessEncryptedData(
						cardData,
						keyHandle,
						secureFunction,
						encryptedDataArray.Ptr,
						(uint)cStructurest.Count(),
						IntPtr.Zero,
						0,
						out var outputLength,
						0);

					if (status != (UInt32)CardError.Success)
					{
						throw new Exception("Failed CardProcessEncryptedData: " + GetErrorString(status));
					}

					using (var output = PinValue(new byte[outputLength]))
					{
						// The second call passes a buffer of the reported length. The driver
						// reports how many bytes it actually wrote.
						status = cardData.pfnCardProcessEncryptedData(
							cardData,
							keyHandle,
							secureFunction,
							encryptedDataArray.Ptr,
							(uint)cStructurest.Count(),
							output.Ptr,
							outputLength,
							out var returnedOutputLength,
							0);

						if (status != (UInt32)CardError.Success)
						{
							throw new Exception("Failed CardProcessEncryptedData: " + GetErrorString(status));
						}
						// The result keeps only the bytes the second call reported, which may be
						// fewer than the buffer holds.
						return output.Value.Take((int)returnedOutputLength).ToArray();
					}
				}
			}
			finally
			{
				// Every pin is released, and a failure on one does not stop the others.
				foreach (var cPinedData in cPinnedArray)
				{
					try
					{
						cPinedData.Dispose();
					}
					catch { }
				}
			}
		}

		/// <summary>
		/// Card destroy key.
		/// </summary>
		/// <exception cref="System.Exception"/>
		public void CardDestroyKey(Int64 keyHandle)
		{
			// Releases, on the driver side, a handle obtained from CardGetSharedKeyHandle.
			var status = cardData.pfnCardDestroyKey(
				cardData,
				keyHandle);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed CardDestroyKey: " + GetErrorString(status));
			}
		}

		/// <summary>
		/// Card get container info.
		/// </summary>
		/// <param name="index">Index of container.</param>
		/// <returns>Returns a containerInfo struct.</returns>
		/// <exception cref="System.Exception"/>
		public ContainerInfo CardGetContainerInfo(Int64 index)
		{
			// The struct starts zeroed, so any field the driver does not set reads as zero.
			var containerInfo = new CONTAINER_INFO();
			var status = cardData.pfnCardGetContainerInfo(
				cardData,
				(UInt32)index,
				0,
				ref containerInfo);

			// A missing container is not treated as a failure. The result is then built from
			// whatever the struct holds, and zero lengths give empty key arrays.
			if (status != (uint)CardError.Success && status != (uint)CardError.NoKeyContainer)
			{
				throw new Exception("Failed CardGetContainerInfo: " + GetErrorString(status));
			}

			var returnInfo = new ContainerInfo
			{
				version = containerInfo.dwVersion,
				sigPublicKey = new byte[containerInfo.cbSigPublicKey],
				keyExPublicKey = new byte[containerInfo.cbKeyExPublicKey]
			};

			// Each key buffer is copied and freed only when its length is nonzero.
			if (containerInfo.cbSigPublicKey != 0)
			{
				Marshal.Copy(containerInfo.pbSigPublicKey, returnInfo.sigPublicKey, 0, (int)containerInfo.cbSigPublicKey);
				Marshal.FreeHGlobal(containerInfo.pbSigPublicKey);
			}
			if (containerInfo.cbKeyExPublicKey != 0)
			{
				Marshal.Copy(containerInfo.pbKeyExPublicKey, returnInfo.keyExPublicKey, 0, (int)containerInfo.cbKeyExPublicKey);
				Marshal.FreeHGlobal(containerInfo.pbKeyExPublicKey);
			}

			return returnInfo;
		}

		/// <summary>
		/// Card create container.
		/// </summary>
		/// <param name="index">The container index.</param>
		/// <param name="flag">The p operation.</param>
		/// <param name="keySpec">The key specifier.</param>
		/// <param name="keySize">Size of the key.</param>
		/// <param name="key">The key.</param>
		/// <exception cref="System.Exception"/>
		public void CardCreateContainer(int index, UInt32 flag, UInt32 keySpec, int keySize, byte[] key)
		{
			using (var pinnedKey = PinValue(key))
			{
				// The key array stays pinned for the call, and the index and key size are passed
				// as unsigned numbers.
				var status = cardData.pfnCardCreateContainer(
					cardData,
					(UInt32)index,
					flag,
					keySpec,
					(UInt32)keySize,
					pinnedKey.Ptr);

				if (status != (uint)CardError.Success)
				{
					throw new Exception("Failed CardCreateContainer: " + GetErrorString(status));
				}
			}
		}

		/// <summary>
		/// Card delete container.
		/// </summary>
		/// <param name="index">Index of container to delete.</param>
		/// <exception cref="System.Exception"/>
		public void CardDeleteContainer(int index)
		{
			// The reserved argument is always zero.
			var status = cardData.pfnCardDeleteContainer(
				cardData,
				(UInt32)index,
				0);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed CardDeleteContainer: " + GetErrorString(status));
			}
		}

		/// <summary>
		/// Card query capabilities.
		/// </summary>
		/// <returns>Returns a CARD_CAPABILITIES struct containing card capabilities.</returns>
		/// <exception cref="System.Exception"/>
		public CARD_CAPABILITIES CardQueryCapabilities()
		{
			var pStruct = new CARD_CAPABILITIES();
			// The driver fills pStruct through the ref parameter, and the filled copy is returned.
			var status = cardData.pfnCardQueryCapabilities(
				this.cardData,
				ref pStruct);

			if (status != (uint)CardError.Success)
			{
				throw new Exception("Failed CardQueryCapabilities: " + GetErrorString(status));
			}
			return pStruct;
		}

		private UInt32 PadDataDummy(IntPtr pSign_ingInfo, UInt32 cbMaxWidth, out UInt32 pcbPaddedBuffer, out IntPtr ppbPaddedBuffer)
		{
			Log.Error("Not implemented");
			pcbPaddedBuffer = 0;
			ppbPaddedBuffer = IntPtr.Zero;
			return 0;
		}

		private UInt32 UnpadDataDummy(IntPtr pRSADecryptInfo, out UInt32 pcbUnpaddedData, out IntPtr ppbUnpaddedData)
		{
			Log.Error("Not implemented");
			pcbUnpaddedData = 0;
			ppbUnpaddedData = IntPtr.Zero;
			return 0;
		}

		/// <summary>
		/// Gets the error string.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		protected static string GetErrorString(UInt32 errorCode)
		{
			// Codes print as lowercase hex without leading zeros. For example, 0x80100024 gives
			// "0x80100024 SCARD_E_FILE_NOT_FOUND - ...", and an unlisted 0x5 gives "Error code:
			// 0x5".
			if (errorCodes.ContainsKey(errorCode))
				return $"0x{Convert.ToString(errorCode, 16)} {errorCodes[errorCode]}";

			return $"Error code: 0x{Convert.ToString(errorCode, 16)}";
		}
	}
}
