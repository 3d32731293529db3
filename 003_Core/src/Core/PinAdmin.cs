/*
 * Manages smart card PINs and the unlocking and use of CNG keys. Accepted PINs go into one
 * process-wide cache keyed by reader and PIN id, so later prompts for the same PIN can be answered
 * from it. The change, unblock and reset flows each run a dialog whose submit callback talks to
 * the card, and on success they store the new user PIN under the default id. Unlock opens a key
 * and, for smart card keys whose card does not always prompt, wraps it in an UnlockedCngKey that
 * holds the PIN until it is disposed. Signing stays in-process where possible and otherwise runs a
 * PowerShell script.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using CngUtilities;
using Dialogs;
using Microsoft.Win32.SafeHandles;
using Microsoft.UI.Xaml.Controls;
using Logger;
using ServiceApi;
using SmartCardAdmin;
using static CngUtilities.CngUtilities;

namespace Core;

public static class PinAdmin
{
    /// <summary>
    /// SignData turns a software-key signing failure with this HResult into a UserCancelException.
    /// </summary>
    private const int AccessDeniedHResult = unchecked((int)0x80090010);
    /// <summary>
    /// The PowerShell script exits with the HResult of the exception it caught, and
    /// SignDataWithSystemPrompt treats this exit code as a user cancel.
    /// </summary>
    private const int SystemExceptionHResult = unchecked((int)0x80131501);

    /// <summary>
    /// PIN id for VSC smart cards.
    /// </summary>
    public readonly struct SmartCardPinId
    {
        /// <param name="readerName"></param>
        /// <param name="pinId">The id of the PIN, e.g. (standard) user PIN or signature PIN.</param>
        public SmartCardPinId(SmartCardReaderName readerName, uint pinId)
        {
            ReaderName = readerName;
            Id = pinId;
        }

        public SmartCardReaderName ReaderName { get; }

        public uint Id { get; }

        /// <summary>
        /// ChangePin, UnblockPin and ResetPin cache a new user PIN under this id, which uses PIN id
        /// 1.
        /// </summary>
        public static SmartCardPinId Default(SmartCardReaderName readerName) => new(readerName, DefaultPinId);

        private const uint DefaultPinId = 1;
    }

    /// <summary>
    /// Every prompt and PIN flow in this class shares this cache; keys combine reader and PIN id,
    /// so two cards, or two PINs on one card, are cached separately.
    /// </summary>
    private static readonly PinCache<SmartCardPinId, SecurePin> _globalPinCache = new();

    public sealed class UnlockedCngKey : IUnlockedCngKey, IDisposable
    {
        public UnlockedCngKey(CngKey key, SecurePin? pin = null)
        {
            // Unlock disposes its own key as soon as this constructor returns, so all later use
            // goes through this separately opened _key.
            _key = CngKey.Open(key.Handle, CngKeyHandleOpenOptions.None);
            // Without a PIN (a software key, or a card that always prompts) nothing is unlocked
            // here and Lock only disposes the key.
            if (pin != null)
            {
                SecurePin.UnlockCngKey(_key.Handle!, pin);
                _needsLocking = true;
            }
        }

        public CngKey? Key => _key;

        /// <summary>
        /// Setting _key to null makes Key return null and makes a later Lock return early, so
        /// disposing after Delete is harmless; DeleteKey relies on this.
        /// </summary>
        public void Delete()
        {
            _key.Delete();
            _key = null;
        }

        /// <summary>
        /// Lock does its work at most once because it clears _key; it is reached from Dispose or
        /// the finalizer.
        /// </summary>
        private void Lock()
        {
            if (_key == null) return;
            if (_needsLocking)
            {
                // The handle is checked before locking, and the using disposes it after locking.
                using var h = _key.Handle;
                if(!h.IsInvalid && !h.IsClosed)
                    SecurePin.LockCngKey(h);
            }
            _key.Dispose();
            _key = null;
        }

        /// <summary>
        /// Best effort to lock the key if the caller forgot to Dispose.
        /// </summary>
        ~UnlockedCngKey()
        {
            // Exceptions are swallowed, because an exception escaping a finalizer would end the
            // process.
            try
            {
                Lock();
            }
            catch
            {
                // ignored
            }
        }

        private CngKey? _key;
        private readonly bool _needsLocking;

        /// <summary>
        /// The explicit implementation is reached through a using over the IUnlockedCngKey that
        /// Unlock returns.
        /// </summary>
        void IDisposable.Dispose()
        {
            Lock();
            // Lock has already run, so the finalizer is suppressed and cannot run it a second
            // time.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Nothing is unlocked until IKeyAccessor.Unlock is called, and then the key's signing location
    /// is used.
    /// </summary>
    public sealed class KeyAccessor(IKeyInformation _key) : IKeyAccessor
    {
        IKeyInformation IKeyAccessor.Information => _key;

        Task<IUnlockedCngKey> IKeyAccessor.Unlock()
        {
           return Unlock(_key.LocationForSigning());
        }
    }

    /// <summary>
    /// The returned IDisposable scopes caching, so callers wrap PIN-heavy work in a using.
    /// </summary>
    public static IDisposable CachePins() => _globalPinCache.Enable();

    /// <summary>
    /// Unknown card statuses throw instead of reaching the dialog.
    /// </summary>
    private static PinDialogStatus ToPinStatus(PinStatus r) => r switch
    {
        PinStatus.Ok => PinDialogStatus.Ok,
        PinStatus.Wrong => PinDialogStatus.Wrong,
        PinStatus.Blocked => PinDialogStatus.Blocked,
        PinStatus.Complexity => PinDialogStatus.Complexity,
        _ => throw new Exception($"Unknown SmartCardAdmin.PinResult: {r}"),
    };

    /// <summary>
    /// None throws because no PIN could be handled, so no dialog is shown.
    /// </summary>
    private static PinDialogOptions ToPinOptions(PinOptions o) => o switch
    {
        PinOptions.None => throw new InvalidOperationException("No PIN available for operation"),
        PinOptions.Primary => PinDialogOptions.WithPin,
        PinOptions.Signature => PinDialogOptions.WithAdminKey,
        PinOptions.PrimaryAndSignature => PinDialogOptions.WithPinOrAdminKey,
        _ => throw new Exception($"Unknown SmartCardAdmin.PinOptions: {o}"),
    };

    /// <summary>
    /// A cache hit returns without touching the card. Otherwise the dialog calls onSubmit for each
    /// entry, which checks the PIN on the card and reports its status and remaining attempts. The
    /// connection stays open while the dialog is shown. Closing the dialog by any means other than
    /// the primary button throws UserCancelException.
    /// </summary>
    public static async Task<SecurePin> PromptUserForPin(SmartCardPinId pinId, string? title = null)
    {
        if (_globalPinCache.TryGet(pinId, out var pin)) return pin;

        using var con = SmartCardConnection.Connect(pinId.ReaderName.ToString());
        using var sc = new SmartCard(con);
        Func<SecurePin, PinDialogResult> onSubmit = pin =>
        {
            var r = sc.AuthenticatePin(pin, pinId.Id, out var attemptsLeft);
            return new PinDialogResult(ToPinStatus(r), attemptsLeft);
        };
        var d = new PinPromptDialog(onSubmit, title);
        if (await d.ShowAsync() != ContentDialogResult.Primary)
        {
            throw new UserCancelException();
        }
        // The PIN is cached under the exact pinId that was requested.
        _globalPinCache.Set(pinId, d.Pin);
        return d.Pin;
    }

    /// <summary>
    /// Returns false when the dialog is cancelled; the card connection stays open for the whole
    /// dialog.
    /// </summary>
    public static async Task<bool> ChangePin(SmartCardReaderName readerName)
    {
        using var con = SmartCardConnection.Connect(readerName.ToString());
        using var sc = new SmartCard(con);

        var permissions = sc.GetPinPermissions();
        // permissions.CanBeChanged says which PINs (primary, signature) can be changed
        var options = ToPinOptions(permissions.CanBeChanged);
        var signaturePinChanged = false;
        PinDialogResult OnSubmit(SecurePin pin, SecurePin newPin, bool useSignaturePin)
        {
            // The dialog may submit several times, and the last submission's choice decides
            // whether the new PIN is cached.
            signaturePinChanged = useSignaturePin;
            var r = useSignaturePin ? sc.ChangeSignaturePin(pin, newPin, out var attemptsLeft) : sc.ChangePin(pin, newPin, out attemptsLeft);
            return new PinDialogResult(ToPinStatus(r), attemptsLeft);
        }
        var chgPinD = new PinChangeDialog(options, OnSubmit);
        if (await chgPinD.ShowAsync() != ContentDialogResult.Primary) return false;

        // A new user PIN replaces the cached one, so later prompts for the default PIN do not use
        // the old PIN. A new signature PIN is not the user PIN and stays out of the cache.
        if (!signaturePinChanged) _globalPinCache.Set(SmartCardPinId.Default(readerName), chgPinD.NewPin);
        return true;
    }

    /// <summary>
    /// Works like ChangePin, except a PUK replaces the current PIN.
    /// </summary>
    public static async Task<bool> UnblockPin(SmartCardReaderName readerName)
    {
        using var con = SmartCardConnection.Connect(readerName.ToString());
        using var sc = new SmartCard(con);

        var permissions = sc.GetPinPermissions();
        // permissions.CanBeUnblocked says which PINs (primary, signature) can be unblocked
        var options = ToPinOptions(permissions.CanBeUnblocked);
        var signaturePinUnblocked = false;
        PinDialogResult OnSubmit(SecurePin puk, SecurePin newPin, bool useSignaturePin)
        {
            signaturePinUnblocked = useSignaturePin;
            var r = useSignaturePin ? sc.UnblockSignaturePin(puk, newPin, out var attemptsLeft) : sc.UnblockPin(puk, newPin, out attemptsLeft);
            return new PinDialogResult(ToPinStatus(r), attemptsLeft);
        }
        var chgPinD = new PinUnblockDialog(options, OnSubmit);
        if (await chgPinD.ShowAsync() != ContentDialogResult.Primary) return false;

        // Only a new user PIN goes to the cache under the default PIN id.
        if (!signaturePinUnblocked) _globalPinCache.Set(SmartCardPinId.Default(readerName), chgPinD.NewPin);
        return true;
    }

    /// <summary>
    /// The admin key, not a PIN, authorises the reset. Each submission opens a fresh connection and
    /// runs the card calls off the calling thread. No attempt count is reported back.
    /// </summary>
    public static async Task<bool> ResetPin(SmartCardReaderName readerName, byte[] adminKey)
    {
        async Task<PinDialogResult> OnSubmit(SecurePin newPin)
        {
            using var con = SmartCardConnection.Connect(readerName.ToString());
            using var sc = new SmartCard(con);
            var r = await Task.Run(() => sc.ResetPin(ChallengeReponse(sc.GetChallenge(), adminKey), newPin));
            return new PinDialogResult(ToPinStatus(r), null);
        }

        var d = new PinResetDialog(OnSubmit);
        // The dialog result is ignored, and success is judged only by ResetOk.
        await d.ShowAsync();
        if (d.ResetOk)
        {
            _globalPinCache.Set(SmartCardPinId.Default(readerName), d.Pin);
        }

        return d.ResetOk;
    }

    /// <summary>
    /// Authenticates with the current admin key through challenge-response and sets the new one;
    /// any status other than Ok is logged and gives false.
    /// </summary>
    public static async Task<bool> ChangeAdminKey(SmartCardReaderName readerName, byte[] fromAdminKey, SecurePin toAdminKey)
    {
        using var con = SmartCardConnection.Connect(readerName.ToString());
        using var sc = new SmartCard(con);

        var r = await Task.Run(() => sc.ChangeAdminKey(ChallengeReponse(sc.GetChallenge(), fromAdminKey), toAdminKey));
        if(r != PinStatus.Ok) {
            Log.Error($"Could not change admin key; status={r}");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Encrypts the card's challenge with TripleDES under adminKey. With no padding, the challenge
    /// length must be a multiple of 8 bytes or TransformFinalBlock throws, and adminKey must be a
    /// valid TripleDES key.
    /// </summary>
    private static byte[] ChallengeReponse(byte[] challenge, byte[] adminKey)
    {
        using var tdes = TripleDES.Create();
        tdes.Padding = PaddingMode.None;
        using var tdesTransform = tdes.CreateEncryptor(adminKey, new byte[8]);
        return tdesTransform.TransformFinalBlock(challenge, 0, challenge.Length);
    }

    /// <summary>
    /// Unlocking first may show a PIN prompt. Every failure, including a user cancel, is logged and
    /// swallowed, so callers cannot tell whether the key was deleted.
    /// </summary>
    public static async Task DeleteKey(KeyLocation keyLocation)
    {
        try
        {
            Log.Info("Will delete key: " + keyLocation);
            using var _ = await Unlock(keyLocation);
            _.Delete();
        }
        catch (Exception ex)
        {
            Log.Error("Could not delete user key", ex);
        }
    }

    /// <summary>
    /// Software keys come back without a PIN. For smart card keys, a PIN is fetched from the cache
    /// or a dialog only when the card does not always prompt; otherwise the key comes back without
    /// one.
    /// </summary>
    public static async Task<IUnlockedCngKey> Unlock(KeyLocation loc)
    {
        // The key opened here is disposed when Unlock returns, after UnlockedCngKey has opened its
        // own.
        using var key = OpenCngUserKey(loc);
        if (IsSoftwareKey(key)) return new UnlockedCngKey(key);

        var props = new SmartCardKeyProperties(key);
        Logger.Log.Debug($"Found smart card reader {props.ReaderName} to unlock key {props.UniqueName}");
        return await CanUnlockSmartCardKey(key)
            ? new UnlockedCngKey(key, await PromptUserForPin(new(props.ReaderName, props.PinId)))
            : new UnlockedCngKey(key);
    }

    /// <summary>
    /// True when the card does not demand the PIN on every use of this key's PIN id; the card query
    /// runs on a thread-pool thread.
    /// </summary>
    private static async Task<bool> CanUnlockSmartCardKey(CngKey key)
    {
        return await Task.Run(() =>
        {
            var props = new SmartCardKeyProperties(key);
            using var con = SmartCardConnection.Connect(props.ReaderName.ToString());
            using var sc = new SmartCard(con);
            return !sc.IsAlwaysPromptPin(props.PinId);
        });
    }

    /// <summary>
    /// Other code may want to sign data outside this process (e.g. in PowerShell).
    /// Since [Security.Cryptography.RSACng] only accepts a single PIN, we have to pass
    /// the necessary information to the external process.
    /// </summary>
    /// <param name="rsa">RSACng instance. Can be retrieved from Certificates/[Subject]/Key FileCache</param>
    /// <param name="data">Data to sign</param>
    /// <param name="hashAlgorithm">Hash algorithm to use for signing</param>
    /// <param name="padding">Signae padding to use for signing</param>
    /// <returns>Signature</returns>
    public static async Task<byte[]> SignData(RSACng rsa, byte[] data, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (IsSoftwareKey(rsa.Key))
        {
            try
            {
                return rsa.SignData(data, hashAlgorithm, padding);
            }
            catch (Exception ex) when (ex.HResult == AccessDeniedHResult)
            {
                throw new UserCancelException(ex.Message);
            }
        }

        // If the PIN can be set ahead of time, the card key signs in-process; otherwise an
        // external process signs.
        return await CanUnlockSmartCardKey(rsa.Key)
            ? rsa.SignData(data, hashAlgorithm, padding)
            : await SignDataWithSystemPrompt(rsa, data, hashAlgorithm, padding);
    }

    /// <summary>
    /// Doubling single quotes lets the value sit inside a single-quoted PowerShell string; null
    /// becomes an empty string.
    /// </summary>
    private static string QuoteForPowerShell(string? value) => (value ?? string.Empty).Replace("'", "''");

    private static async Task<byte[]> SignDataWithSystemPrompt(RSACng rsa, byte[] data, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        // The names come from ToString; for example HashAlgorithmName.SHA256 becomes
        // [Security.Cryptography.HashAlgorithmName]::SHA256.
        var alg = $"[Security.Cryptography.HashAlgorithmName]::{hashAlgorithm}";
        var pad = $"[Security.Cryptography.RSASignaturePadding]::{padding}";
        // The data is embedded as Base64. On success the script prints the Base64 signature and
        // exits 0; on failure it prints the error record and exits with its HResult.
        var script = $$"""

            try
            {
              $provider = New-Object 'System.Security.Cryptography.CngProvider' -ArgumentList '{{QuoteForPowerShell(rsa.Key.Provider?.ToString())}}'
              $key = [System.Security.Cryptography.CngKey]::Open('{{QuoteForPowerShell(rsa.Key.UniqueName)}}', $provider)
              $rsa = New-Object 'System.Security.Cryptography.RSACng' -ArgumentList $key
              $data = [Convert]::FromBase64String('{{Convert.ToBase64String(data)}}')
              [Convert]::ToBase64String($rsa.SignData($data, {{alg}}, {{pad}}))
              exit 0
            }
            catch
            {
              $_
              exit $_.Exception.HResult
            }

            """;
        Log.Trace(script);
        return await Task.Run(() =>
        {
            using var powerShell = SystemPrograms.RunPowerShell(script);
            // Reading all output before WaitForExit keeps a full output pipe from blocking the
            // child process.
            var output = powerShell.StandardOutput.ReadToEnd();
            powerShell.WaitForExit();
            // Exit code 0 decodes the output as the signature, SystemExceptionHResult means a
            // cancel, and any other code is a failure; the output text becomes the exception
            // message.
            switch (powerShell.ExitCode)
            {
                case 0: return Convert.FromBase64String(output);
                case SystemExceptionHResult:
                    throw new UserCancelException(output) { HResult = powerShell.ExitCode };
                default:
                    throw new Exception("SignDataWithSystemPrompt failed: "+ output) { HResult = powerShell.ExitCode };
            }
        });
    }
}
