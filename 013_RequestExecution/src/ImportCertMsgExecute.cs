/*
 * Imports PKCS#12 certificates into a stored smart-card profile. Execute looks up the profile and
 * opens its key manager. It then finds the key named by the encrypted PIN, decrypts the PIN
 * through DecodePin, and imports each certificate with that PIN. Certificates that fail are logged
 * and collected, the profile is stored, and the list of failures is returned. GetRequest builds a
 * titled ProfileRequest from the same profile lookup.
 */
using Core;
using Fenbebex;
using HermodConnection;
using Logger;
using ServiceApi;
using SmartCardAdmin;
using static Fenbebex.ImportCertMessage;
using Error = ServiceApi.ErrorDetail;

namespace RequestExecution;

internal static class ImportCertMsgExecute
{
    public static async Task<MessageResponse> Execute(ImportCertMessage msg)
    {
        if (!ProfileStore.TryGetStored(msg.ProfileId, msg.SmartCardId, out var profile))
        {
            return MessageResponse.CreateErrorResponse(Error.TokenNotFound, "");
        }
        // The profile lookup comes first, so a missing profile gets TokenNotFound even when no
        // certificates are sent. An empty list succeeds without opening the key manager.
        if (!msg.P12Certs.Any())
        {
            return MessageResponse.Success();
        }

        try
        {
            var keyManager = await profile.ManageKeys();

            // Get the key for the PIN decoding
            var keyId = msg.P12EncPin.KeyIdentifier;

            // The PIN key must already be in the profile's key set; if not, the outer catch
            // returns ImportErrorSeeLogForDetail.
            if (!keyManager.Keys.TryGet(keyId, out KeyInformation pinKeyInfo))
            {
                throw new InvalidOperationException("Key for PIN decoding not found: " + keyId);
            }

            var pin = await DecodePin(pinKeyInfo, msg.P12EncPin);

            var failed = new List<string>();

            foreach (var cert in msg.P12Certs)
            {
                // Each import has its own catch, so one bad certificate does not stop the rest. A
                // certificate with key id 5 that fails adds "keyid: 5" to the result.
                try
                {
                    await keyManager.ImportP12(cert.KeyId, cert.Data, pin);
                }
                catch (Exception ex)
                {
                    Log.Error($"Could not import P12 certificate; KeyId={cert.KeyId}", ex);
                    failed.Add($"keyid: {cert.KeyId}");
                }
            }
            // The profile is stored even when some or all of the imports failed.
            ProfileStore.Store(profile);
            return ImportCertResponse.Create(failed);
        }
        catch (Exception ex)
        {
            Log.Error("P12 import failed", ex);
            return MessageResponse.CreateErrorResponse(Error.ImportErrorSeeLogForDetail, "");
        }
    }

    public static async Task<SecurePin> DecodePin(
        KeyInformation key,
        EncryptedPin encryptedPin
    )
    {
        Log.Info("Will try to decrypt PIN with key: " + key);
        var pin = await SignAndDecrypt.JwtDecrypt(key, encryptedPin.Token, encryptedPin.Algorithm, encryptedPin.Encryption);
        // Each character of the decrypted string is cast to a byte and appended, in order, to a
        // new SecurePin.
        return pin.Aggregate(new SecurePin(), (p, ch) => p.WithCharAppended((byte)ch));
    }

    public static ProfileRequest GetRequest(ImportCertMessage msg, ProfileRequest.AcceptFun accept)
    {
        if (!ProfileStore.TryGetStored(msg.ProfileId, msg.SmartCardId, out var profile))
        {
            // Unlike Execute, a missing profile throws here instead of returning an error
            // response.
            throw new ServiceApiException(Error.TokenNotFound);
        }
        return new ProfileRequest(profile, accept)
        {
            Title = "Profile_Request_Title_Import_Certificates",
        };
    }
}
