using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Core;
using Fenbebex;
using ServiceApi;
using Windows.Security.Cryptography.Certificates;

namespace RequestExecution;

/// <summary>
/// The steps of the provisioning flows ("prov" and "gkey") around the keys: the request the user
/// accepts, a new key for each of the server's certificate requests, and the certificates the
/// server then issues for them.
/// </summary>
internal static class ProvMsgExecute
{
    /// <summary>
    /// The target profile is resolved here, so an existing profile or a missing YubiKey is refused
    /// before the user is asked.
    /// </summary>
    public static ProfileRequest GetRequest(NewProfileProvMessage msg, ProfileRequest.AcceptFun accept)
    {
        var provisioning = Provisioning.NewProfileProvisioning(msg);
        return new ProfileRequest(provisioning.ProfileInfo, accept)
        {
            Title = "Profile_Request_Title_New_Profile",
            DisableActivateButton = msg.DesktopEx.DisableActivateButton,
            CloseApplicationOnSuccess = provisioning.CloseApplicationOnSuccess,
        };
    }

    public static ProfileRequest GetRequest(RenewKeysProvMessage msg, ProfileRequest.AcceptFun accept)
    {
        if (!ProfileStore.TryGetStored(msg.ProfileId, out var profile))
        {
            throw new ServiceApiException(ErrorDetail.TokenNotFound);
        }

        return new ProfileRequest(profile!, accept)
        {
            Title = "Profile_Request_Title_Renew_Keys",
        };
    }

    /// <summary>
    /// The server lists the key types it accepts in order of preference; the first is created. A
    /// software key asks for its password when used, as an imported one does.
    /// </summary>
    public static async Task<IEnumerable<ProvResponse.SignedKey>> CreateKeys(KeyManager keys, ProvMessage msg, ProfileMetadata profile)
    {
        KeyProtectionLevel? softwareProtection = profile.Type == ProfileType.Sw ? KeyProtectionLevel.ConsentWithPassword : null;
        var signedKeys = new List<ProvResponse.SignedKey>();
        foreach (var request in msg.CertificateRequests)
        {
            var csr = await keys.CreateKey(request.KeyId, request.CsrTemplate, request.KeyTypes.First().KeyTypeAndSize,
                EnrollKeyUsages.All, softwareProtection);
            signedKeys.Add(new ProvResponse.SignedKey(request.KeyId, csr.Request));
        }

        return signedKeys;
    }

    /// <summary>
    /// Installs the issued certificates into the keys made for them, and imports the P12 files with
    /// the PIN the server encrypted to one of the profile's keys, a new one or one it had before.
    /// </summary>
    public static async Task InstallKeys(KeyManager keys, ImportCertMessage msg, ProfileMetadata profile)
    {
        foreach (var cert in msg.Certs)
        {
            await keys.InstallCert(cert.KeyId, cert.Data);
        }

        if (!msg.P12Certs.Any())
        {
            return;
        }

        var pinKeyId = msg.P12EncPin.KeyIdentifier;
        if (!keys.Keys.TryGet(pinKeyId, out var pinKey) && !profile.Keys.TryGet(pinKeyId, out pinKey))
        {
            throw new InvalidOperationException("Key for PIN decoding not found: " + pinKeyId);
        }

        using var pin = await ImportCertMsgExecute.DecodePin(pinKey, msg.P12EncPin);
        foreach (var p12 in msg.P12Certs)
        {
            await keys.ImportP12(p12.KeyId, p12.Data, pin);
        }
    }
}
