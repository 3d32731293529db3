using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using msclr.interop;
using static SmartCardAdmin.CSC_NativeMethods;

namespace SmartCardAdmin
{
    /// <summary>
    /// PIN administration of the card behind a connection, through the card's registered
    /// minidriver, as Windows' smart-card stack does: CardAcquireContext hands back the driver's
    /// functions, each call runs inside a card transaction.
    /// </summary>
    public sealed unsafe class SmartCard : IDisposable
    {
        private const uint CARD_DATA_VERSION_SEVEN = 7, CARD_DATA_VERSION_SIX = 6;
        private const uint ROLE_USER = 1, MaxPinId = 7;
        private const uint CARD_AUTHENTICATE_PIN_CHALLENGE_RESPONSE = 1;
        private const uint PIN_CHANGE_FLAG_UNBLOCK = 1, PIN_CHANGE_FLAG_CHANGEPIN = 2;
        private const uint PIN_INFO_CURRENT_VERSION = 6;
        private const uint AlphaNumericPinType = 0;
        private const uint DigitalSignaturePin = 1, NonRepudiationPin = 3;
        private const uint PinCacheAlwaysPrompt = 3;
        private const uint SCARD_E_INVALID_CHV = 0x8010002A, SCARD_W_WRONG_CHV = 0x8010006B, SCARD_W_CHV_BLOCKED = 0x8010006C;
        private const string CP_CARD_LIST_PINS = "PIN Identifiers", CP_CARD_PIN_INFO = "PIN Information", CP_CARD_GUID = "Card Identifier";

        /// <summary>
        /// The minidriver's CARD_DATA (version 7); the field order is the driver's, so no field may
        /// move. Slots this class never calls are plain pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CardData
        {
            public uint dwVersion;
            public byte* pbAtr;
            public uint cbAtr;
            public char* pwszCardName;
            public delegate* unmanaged[Stdcall]<nuint, void*> pfnCspAlloc;
            public delegate* unmanaged[Stdcall]<void*, nuint, void*> pfnCspReAlloc;
            public delegate* unmanaged[Stdcall]<void*, void> pfnCspFree;
            public IntPtr pfnCspCacheAddFile, pfnCspCacheLookupFile, pfnCspCacheDeleteFile, pvCacheContext, pfnCspPadData;
            public IntPtr hSCardCtx, hScard, pvVendorSpecific;
            public delegate* unmanaged[Stdcall]<CardData*, uint> pfnCardDeleteContext;
            public IntPtr pfnCardQueryCapabilities, pfnCardDeleteContainer, pfnCardCreateContainer, pfnCardGetContainerInfo, pfnCardAuthenticatePin;
            public delegate* unmanaged[Stdcall]<CardData*, byte**, uint*, uint> pfnCardGetChallenge;
            public IntPtr pfnCardAuthenticateChallenge;
            public delegate* unmanaged[Stdcall]<CardData*, char*, byte*, uint, byte*, uint, uint, uint, uint> pfnCardUnblockPin;
            public delegate* unmanaged[Stdcall]<CardData*, char*, byte*, uint, byte*, uint, uint, uint, uint*, uint> pfnCardChangeAuthenticator;
            public IntPtr pfnCardDeauthenticate, pfnCardCreateDirectory, pfnCardDeleteDirectory, pvUnused3, pvUnused4;
            public IntPtr pfnCardCreateFile, pfnCardReadFile, pfnCardWriteFile, pfnCardDeleteFile, pfnCardEnumFiles, pfnCardGetFileInfo;
            public IntPtr pfnCardQueryFreeSpace, pfnCardQueryKeySizes, pfnCardSignData, pfnCardRSADecrypt, pfnCardConstructDHAgreement;
            public IntPtr pfnCardDeriveKey, pfnCardDestroyDHAgreement, pfnCspGetDHAgreement, pfnCardGetChallengeEx;
            public delegate* unmanaged[Stdcall]<CardData*, uint, uint, byte*, uint, byte**, uint*, uint*, uint> pfnCardAuthenticateEx;
            public delegate* unmanaged[Stdcall]<CardData*, uint, uint, byte*, uint, uint, byte*, uint, uint, uint*, uint> pfnCardChangeAuthenticatorEx;
            public IntPtr pfnCardDeauthenticateEx, pfnCardGetContainerProperty, pfnCardSetContainerProperty;
            public delegate* unmanaged[Stdcall]<CardData*, char*, byte*, uint, uint*, uint, uint> pfnCardGetProperty;
            public IntPtr pfnCardSetProperty, pfnCspUnpadData, pfnMDImportSessionKey, pfnMDEncryptData, pfnCardImportSessionKey;
            public IntPtr pfnCardGetSharedKeyHandle, pfnCardGetAlgorithmProperty, pfnCardGetKeyProperty, pfnCardSetKeyProperty;
            public IntPtr pfnCardDestroyKey, pfnCardProcessEncryptedData, pfnCardCreateContainerEx;
        }

        /// <summary>
        /// The minidriver's PIN_INFO, nine 32-bit values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PinInfo
        {
            public uint dwVersion, PinType, PinPurpose, dwChangePermission, dwUnblockPermission;
            public uint PinCachePolicyVersion, PinCachePolicyType, dwPinCachePolicyInfo, dwFlags;
        }

        private readonly SmartCardConnection m_connection;
        private readonly marshal_context m_marshal = new();
        private readonly byte[] m_atr;
        private IntPtr m_module;

        /// <summary>
        /// Owned native card state; null after disposal.
        /// </summary>
        private CardData* m_impl;

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static void* CspAlloc(nuint size) => NativeMemory.Alloc(size);

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static void* CspReAlloc(void* address, nuint size) => NativeMemory.Realloc(address, size);

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
        private static void CspFree(void* address) => NativeMemory.Free(address);

        /// <summary>
        /// Finds the card's minidriver from its ATR (the card type Windows registered for it) and
        /// acquires a card context over the connection's handles.
        /// </summary>
        public SmartCard(SmartCardConnection connection)
        {
            m_connection = connection;
            var atr = connection.GetAtr();
            m_atr = GC.AllocateArray<byte>(atr.Length, pinned: true);
            atr.CopyTo(m_atr, 0);
            try
            {
                var ctx = connection.Context;
                var cardName = GetStrings((char[]? b, ref int n) => SCardListCardsW(ctx, atr, IntPtr.Zero, 0, b, ref n), "SCardListCards").FirstOrDefault()
                    ?? throw new SystemError(0, "No card type is registered for this card's ATR");
                var module = GetStrings((char[]? b, ref int n) => SCardGetCardTypeProviderNameW(ctx, cardName, SCARD_PROVIDER_CARD_MODULE, b, ref n), "SCardGetCardTypeProviderName")[0];
                m_module = NativeLibrary.Load(module);
                var acquireContext = (delegate* unmanaged[Stdcall]<CardData*, uint, uint>)NativeLibrary.GetExport(m_module, "CardAcquireContext");

                m_impl = (CardData*)NativeMemory.AllocZeroed((nuint)sizeof(CardData));
                m_impl->dwVersion = CARD_DATA_VERSION_SEVEN;
                m_impl->pbAtr = (byte*)Marshal.UnsafeAddrOfPinnedArrayElement(m_atr, 0);
                m_impl->cbAtr = (uint)m_atr.Length;
                // The card name stays allocated until the marshal context is disposed.
                m_marshal._clean_up_list.AddLast(new UnicodeStringMarshaler(&m_impl->pwszCardName, cardName));
                m_impl->pfnCspAlloc = &CspAlloc;
                m_impl->pfnCspReAlloc = &CspReAlloc;
                m_impl->pfnCspFree = &CspFree;
                m_impl->hSCardCtx = connection.Context;
                m_impl->hScard = connection.Card;
                using (connection.BeginTransaction())
                {
                    CheckCard(acquireContext(m_impl, 0), "CardAcquireContext");
                }
                // The driver lowers the version to what it implements; PIN ids and properties need six.
                if (m_impl->dwVersion < CARD_DATA_VERSION_SIX)
                {
                    throw new SystemError(0, $"Minidriver {module} implements CARD_DATA version {m_impl->dwVersion} only");
                }
            }
            catch
            {
                __dtorDtr();
                throw;
            }
        }

        public byte[] GetChallenge()
        {
            byte* challenge = null;
            uint length = 0;
            using (m_connection.BeginTransaction())
            {
                CheckCard(Impl->pfnCardGetChallenge(Impl, &challenge, &length), "CardGetChallenge");
            }
            try
            {
                return new ReadOnlySpan<byte>(challenge, (int)length).ToArray();
            }
            finally
            {
                NativeMemory.Free(challenge);
            }
        }

        /// <summary>
        /// Unblocks the user PIN with the response to GetChallenge's challenge (the admin key's
        /// challenge-response) and sets newPin.
        /// </summary>
        public PinStatus ResetPin(byte[] response, SecurePin newPin)
        {
            uint status;
            fixed (byte* r = response, p = newPin.GetImpl())
            fixed (char* user = "user")
            using (m_connection.BeginTransaction())
            {
                status = Impl->pfnCardUnblockPin(Impl, user, r, (uint)response.Length, p, (uint)newPin.Length, 0, CARD_AUTHENTICATE_PIN_CHALLENGE_RESPONSE);
            }
            GC.KeepAlive(newPin);
            return ToPinStatus(status, "CardUnblockPin");
        }

        /// <summary>
        /// Replaces the admin key, proving the old one with the response to GetChallenge's
        /// challenge.
        /// </summary>
        public PinStatus ChangeAdminKey(byte[] response, SecurePin newKey)
        {
            uint status, left;
            fixed (byte* r = response, k = newKey.GetImpl())
            fixed (char* admin = "admin")
            using (m_connection.BeginTransaction())
            {
                status = Impl->pfnCardChangeAuthenticator(Impl, admin, r, (uint)response.Length, k, (uint)newKey.Length, 0, CARD_AUTHENTICATE_PIN_CHALLENGE_RESPONSE, &left);
            }
            GC.KeepAlive(newKey);
            return ToPinStatus(status, "CardChangeAuthenticator");
        }

        public PinStatus AuthenticatePin(SecurePin pin, uint pinId, out uint? attemptsLeft)
        {
            uint status, left = uint.MaxValue;
            fixed (byte* p = pin.GetImpl())
            using (m_connection.BeginTransaction())
            {
                status = Impl->pfnCardAuthenticateEx(Impl, pinId, 0, p, (uint)pin.Length, null, null, &left);
            }
            GC.KeepAlive(pin);
            attemptsLeft = AttemptsLeft(left);
            return ToPinStatus(status, "CardAuthenticateEx");
        }

        public PinStatus ChangePin(SecurePin pin, SecurePin newPin, out uint? attemptsLeft) =>
            ChangeAuthenticator(PIN_CHANGE_FLAG_CHANGEPIN, ROLE_USER, pin, ROLE_USER, newPin, out attemptsLeft);

        public PinStatus ChangeSignaturePin(SecurePin pin, SecurePin newPin, out uint? attemptsLeft) =>
            ChangeAuthenticator(PIN_CHANGE_FLAG_CHANGEPIN, SignaturePin(), pin, SignaturePin(), newPin, out attemptsLeft);

        /// <summary>
        /// Unblocks the user PIN with the PIN that may unblock it (the PUK) and sets newPin.
        /// </summary>
        public PinStatus UnblockPin(SecurePin puk, SecurePin newPin, out uint? attemptsLeft) =>
            ChangeAuthenticator(PIN_CHANGE_FLAG_UNBLOCK, Unblocker(ROLE_USER), puk, ROLE_USER, newPin, out attemptsLeft);

        public PinStatus UnblockSignaturePin(SecurePin puk, SecurePin newPin, out uint? attemptsLeft) =>
            ChangeAuthenticator(PIN_CHANGE_FLAG_UNBLOCK, Unblocker(SignaturePin()), puk, SignaturePin(), newPin, out attemptsLeft);

        /// <summary>
        /// Which PINs (the user PIN, the signature PIN) the user can change by entering them, and
        /// which the user can unblock by entering a typed unblock PIN.
        /// </summary>
        public PinPermissions GetPinPermissions()
        {
            var signature = SignaturePinId();
            PinOptions Which(Func<uint, bool> can) =>
                (can(ROLE_USER) ? PinOptions.Primary : PinOptions.None) |
                (signature is { } s && can(s) ? PinOptions.Signature : PinOptions.None);
            return new PinPermissions
            {
                CanBeChanged = Which(id => (GetPinInfo(id).dwChangePermission & (1u << (int)id)) != 0),
                CanBeUnblocked = Which(id => FindUnblocker(id) != null),
            };
        }

        /// <summary>
        /// The card's identifier, the GUID its minidriver keeps in the card's cardid file.
        /// </summary>
        public Guid GetCardGuid()
        {
            Guid id;
            GetProperty(CP_CARD_GUID, &id, (uint)sizeof(Guid), 0);
            return id;
        }

        /// <summary>
        /// True when the card asks for this PIN before every use, so a cached PIN does not help.
        /// </summary>
        public bool IsAlwaysPromptPin(uint pinId) => GetPinInfo(pinId).PinCachePolicyType == PinCacheAlwaysPrompt;

        private PinStatus ChangeAuthenticator(uint flags, uint authId, SecurePin auth, uint targetId, SecurePin target, out uint? attemptsLeft)
        {
            uint status, left = uint.MaxValue;
            fixed (byte* a = auth.GetImpl(), t = target.GetImpl())
            using (m_connection.BeginTransaction())
            {
                status = Impl->pfnCardChangeAuthenticatorEx(Impl, flags, authId, a, (uint)auth.Length, targetId, t, (uint)target.Length, 0, &left);
            }
            GC.KeepAlive(auth);
            GC.KeepAlive(target);
            attemptsLeft = AttemptsLeft(left);
            return ToPinStatus(status, "CardChangeAuthenticatorEx");
        }

        private void GetProperty(string property, void* data, uint size, uint flags)
        {
            uint length;
            fixed (char* name = property)
            using (m_connection.BeginTransaction())
            {
                CheckCard(Impl->pfnCardGetProperty(Impl, name, (byte*)data, size, &length, flags), "CardGetProperty(" + property + ")");
            }
        }

        private PinInfo GetPinInfo(uint pinId)
        {
            var info = new PinInfo { dwVersion = PIN_INFO_CURRENT_VERSION };
            GetProperty(CP_CARD_PIN_INFO, &info, (uint)sizeof(PinInfo), pinId);
            return info;
        }

        /// <summary>
        /// The PIN ids the card lists, from its PIN set (bit n set for PIN n).
        /// </summary>
        private uint[] ListPins()
        {
            uint read = 0;
            GetProperty(CP_CARD_LIST_PINS, &read, sizeof(uint), 0);
            var set = read;
            return Enumerable.Range(0, (int)MaxPinId + 1).Where(i => (set >> i & 1) != 0).Select(i => (uint)i).ToArray();
        }

        private uint? SignaturePinId() =>
            ListPins().Where(id => id != ROLE_USER && GetPinInfo(id).PinPurpose is DigitalSignaturePin or NonRepudiationPin)
                .Select(id => (uint?)id).FirstOrDefault();

        private uint SignaturePin() => SignaturePinId() ?? throw new InvalidOperationException("The card has no signature PIN");

        /// <summary>
        /// A typed PIN (not the admin key's challenge-response) that may unblock pinId.
        /// </summary>
        private uint? FindUnblocker(uint pinId)
        {
            var permission = GetPinInfo(pinId).dwUnblockPermission;
            return ListPins().Where(id => id != pinId && (permission & (1u << (int)id)) != 0 && GetPinInfo(id).PinType == AlphaNumericPinType)
                .Select(id => (uint?)id).FirstOrDefault();
        }

        private uint Unblocker(uint pinId) =>
            FindUnblocker(pinId) ?? throw new InvalidOperationException($"No PIN of the card may unblock PIN {pinId}");

        private CardData* Impl
        {
            get
            {
                ObjectDisposedException.ThrowIf(m_impl == null, this);
                return m_impl;
            }
        }

        /// <summary>
        /// The driver reports (DWORD)-1 when the card does not tell the attempts left.
        /// </summary>
        private static uint? AttemptsLeft(uint left) => left == uint.MaxValue ? null : left;

        private static PinStatus ToPinStatus(uint status, string call) => status switch
        {
            0 => PinStatus.Ok,
            SCARD_W_WRONG_CHV => PinStatus.Wrong,
            SCARD_W_CHV_BLOCKED => PinStatus.Blocked,
            // A new PIN the card's rules refuse, e.g. of a bad length.
            SCARD_E_INVALID_CHV => PinStatus.Complexity,
            _ => throw new SystemError((int)status, $"{call} failed: 0x{status:X8}"),
        };

        private static void CheckCard(uint status, string call) => Check((int)status, call);

        private void __dtorDtr()
        {
            // The driver's context is deleted before its block is freed, and the driver is unloaded
            // last; the null check makes Dispose idempotent.
            if (m_impl != null)
            {
                if (m_impl->pfnCardDeleteContext != null)
                {
                    m_impl->pfnCardDeleteContext(m_impl);
                }
                NativeMemory.Free(m_impl);
                m_marshal.Dispose();
            }
            m_impl = null;
            if (m_module != IntPtr.Zero)
            {
                NativeLibrary.Free(m_module);
                m_module = IntPtr.Zero;
            }
        }

        public void Dispose()
        {
            __dtorDtr();
            GC.KeepAlive(this);
        }
    }
}
