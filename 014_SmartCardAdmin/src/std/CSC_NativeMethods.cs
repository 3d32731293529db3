/*
 * Declares the winscard.dll and ncrypt.dll entry points and constants the assembly uses, and adds
 * two helpers that callers build on. Check turns any nonzero status into a SystemError that
 * carries it, so each native step is one call and failures unwind through the caller's try/finally
 * or catch blocks. GetStrings runs the two-call pattern for APIs that return NUL-separated
 * strings: a call with a null buffer reports the length, a second fills a buffer of that size, and
 * the text is split into entries.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SmartCardAdmin
{
    /// <summary>
    /// The PC/SC (winscard.dll) and CNG key storage (ncrypt.dll) calls of this assembly.
    /// </summary>
    internal static unsafe class CSC_NativeMethods
    {
        private const string WinSCard = "winscard.dll";
        private const string NCrypt = "ncrypt.dll";

        public const int SCARD_SCOPE_USER = 0;
        public const int SCARD_SHARE_SHARED = 2;
        public const int SCARD_PROTOCOL_T0_OR_T1 = 3;
        public const int SCARD_LEAVE_CARD = 0;
        public const int SCARD_ATTR_ATR_STRING = 0x00090303;
        /// <summary>
        /// Values above int.MaxValue are written unchecked so they fit the int parameters and match
        /// the int statuses the imports return.
        /// </summary>
        public const int SCARD_PROVIDER_CARD_MODULE = unchecked((int)0x80000001);
        public const uint SCARD_STATE_CHANGED = 0x2, SCARD_STATE_PRESENT = 0x20, SCARD_STATE_EXCLUSIVE = 0x80;
        public const int SCARD_E_CANCELLED = unchecked((int)0x80100002);
        public const int SCARD_E_TIMEOUT = unchecked((int)0x8010000A);
        public const int SCARD_E_SERVICE_STOPPED = unchecked((int)0x8010001E);
        public const int SCARD_E_NO_READERS_AVAILABLE = unchecked((int)0x8010002E);
        /// <summary>
        /// Passing this pseudo-reader name to SCardGetStatusChange reports reader arrivals instead
        /// of a card's state.
        /// </summary>
        public const string PnPNotification = @"\\?PnP?\Notification";
        /// <summary>
        /// Makes a CNG call fail instead of showing UI, which is how finalizing a card key without
        /// a valid PIN errors out.
        /// </summary>
        public const int NCRYPT_SILENT_FLAG = 0x40;

        /// <summary>
        /// 64 bytes in a 64-bit process: two pointers, three counts and the 36-byte ATR.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ReaderState
        {
            public string szReader;
            public IntPtr pvUserData;
            /// <summary>
            /// Input: the state the caller last saw; SCardGetStatusChange returns once the state it
            /// writes to dwEventState differs from it.
            /// </summary>
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            /// <summary>
            /// The ATR lands in this fixed 36-byte field; cbAtr tells how many of its bytes are
            /// valid.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        [DllImport(WinSCard)]
        public static extern int SCardEstablishContext(int dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);
        [DllImport(WinSCard)]
        public static extern int SCardReleaseContext(IntPtr hContext);
        [DllImport(WinSCard)]
        public static extern int SCardCancel(IntPtr hContext);
        [DllImport(WinSCard, CharSet = CharSet.Unicode)]
        public static extern int SCardListReadersW(IntPtr hContext, string? mszGroups, char[]? mszReaders, ref int pcchReaders);
        [DllImport(WinSCard, CharSet = CharSet.Unicode)]
        public static extern int SCardListReadersWithDeviceInstanceIdW(IntPtr hContext, string szDeviceInstanceId, char[]? mszReaders, ref int pcchReaders);
        [DllImport(WinSCard, CharSet = CharSet.Unicode)]
        public static extern int SCardListCardsW(IntPtr hContext, byte[] pbAtr, IntPtr rgguidInterfaces, int cguidInterfaceCount, char[]? mszCards, ref int pcchCards);
        [DllImport(WinSCard, CharSet = CharSet.Unicode)]
        public static extern int SCardGetCardTypeProviderNameW(IntPtr hContext, string szCardName, int dwProviderId, char[]? szProvider, ref int pcchProvider);
        /// <summary>
        /// The string field makes ReaderState non-blittable, so [In, Out] is needed for the event
        /// states and ATRs winscard writes to be copied back into the managed array.
        /// </summary>
        [DllImport(WinSCard, CharSet = CharSet.Unicode)]
        public static extern int SCardGetStatusChangeW(IntPtr hContext, int dwTimeout, [In, Out] ReaderState[] rgReaderStates, int cReaders);
        [DllImport(WinSCard, CharSet = CharSet.Unicode)]
        public static extern int SCardConnectW(IntPtr hContext, string szReader, int dwShareMode, int dwPreferredProtocols, out IntPtr phCard, out int pdwActiveProtocol);
        [DllImport(WinSCard)]
        public static extern int SCardDisconnect(IntPtr hCard, int dwDisposition);
        [DllImport(WinSCard)]
        public static extern int SCardGetAttrib(IntPtr hCard, int dwAttrId, byte[]? pbAttr, ref int pcbAttrLen);
        [DllImport(WinSCard)]
        public static extern int SCardBeginTransaction(IntPtr hCard);
        [DllImport(WinSCard)]
        public static extern int SCardEndTransaction(IntPtr hCard, int dwDisposition);

        [DllImport(NCrypt, CharSet = CharSet.Unicode)]
        public static extern int NCryptOpenStorageProvider(out SafeNCryptProviderHandle phProvider, string pszProviderName, int dwFlags);
        [DllImport(NCrypt, CharSet = CharSet.Unicode)]
        public static extern int NCryptCreatePersistedKey(SafeNCryptProviderHandle hProvider, out SafeNCryptKeyHandle phKey, string pszAlgId, string pszKeyName, int dwLegacyKeySpec, int dwFlags);
        /// <summary>
        /// Taking SafeHandle lets provider and key handles both be passed; cbInput counts bytes, so
        /// a UTF-16 string property must count its terminating NUL, as the callers do with (length
        /// + 1) * 2.
        /// </summary>
        [DllImport(NCrypt, CharSet = CharSet.Unicode)]
        public static extern int NCryptSetProperty(SafeHandle hObject, string pszProperty, void* pbInput, int cbInput, int dwFlags);
        [DllImport(NCrypt)]
        public static extern int NCryptFinalizeKey(SafeNCryptKeyHandle hKey, int dwFlags);

        /// <summary>
        /// Turns a failed status (anything but zero) into a SystemError that carries it.
        /// </summary>
        public static void Check(int status, string call)
        {
            // Zero is success; every other value, warnings and cancellations included, throws.
            if (status != 0)
            {
                throw new SystemError(status, $"{call} failed: 0x{status:X8}");
            }
        }

        /// <summary>
        /// Asks for the length first, then for the NUL-separated strings themselves.
        /// </summary>
        public delegate int CharsCall(char[]? buffer, ref int length);

        public static string[] GetStrings(CharsCall call, string name)
        {
            var length = 0;
            // With a null buffer the call stores the needed length in characters, terminators
            // included.
            Check(call(null, ref length), name);
            var buffer = new char[length];
            // The call may lower length to what it wrote, and only that many characters are read.
            Check(call(buffer, ref length), name);
            // A buffer holding A, NUL, B, NUL, NUL yields the two entries A and B;
            // RemoveEmptyEntries drops the empty strings the terminators leave.
            return new string(buffer, 0, length).Split('\0', StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
