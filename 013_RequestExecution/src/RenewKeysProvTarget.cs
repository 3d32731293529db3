/*
 * Renews keys of an already stored profile, which is found by profile ID alone. Initialize proves
 * that the PIN of each requested existing key can be unlocked. New keys go into an empty clone of
 * the profile's key manager. Finalize merges them into the profile's keys and then stores the
 * profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Fenbebex;
using ServiceApi;
using Core;

namespace RequestExecution;

class RenewKeysProvTarget : IProvTarget
{
    private readonly RenewKeysProvMessage _renewMsg;

    private ProfileMetadata? _profile;

    public RenewKeysProvTarget(RenewKeysProvMessage _renewMsg)
    {
        this._renewMsg = _renewMsg;
    }

    ProvMessage IProvTarget.ProvMessage => _renewMsg;

    public ProfileMetadata Profile => _profile ??=
        ProfileStore.TryGetStored(_renewMsg.ProfileId, out var p)
            ? p
            : throw new ServiceApiException(ErrorDetail.TokenNotFound);

    async Task IProvTarget.Initialize(IProgress<ProgressState> progress)
    {
        // Validate that we can authenticate existing smart card keys
        foreach (var request in _renewMsg.CertificateRequests.Where(r => Profile.Keys.Contains(r.KeyId)))
        {
            // Throws if PIN cannot be unlocked
            using var m = await PinAdmin.Unlock(Profile.Keys.Get(request.KeyId).LocationForSigning());
        }
    }

    async Task<KeyManager> IProvTarget.GetKeyManager()
    {
        // No key should lie unread around in the temporary new-key KeyManager instance
        return (await Profile.ManageKeys()).CloneWithoutKeys();
    }

    ProvResponse.ResponsePayload IProvTarget.CreateResponsePayload(IEnumerable<ProvResponse.SignedKey> signedKeys)
    {
        return ProvResponse.CreateResponsePayload(signedKeys);
    }

    async Task IProvTarget.Finalize(KeyManager newKeys)
    {
        var existing = await Profile.ManageKeys();
        // newKeys must be a ReadAndDeleteKeys instance; each of its keys goes through
        // ReplaceOrAddKey on the profile's existing keys before the profile is stored.
        foreach (var keyInfo in ((ReadAndDeleteKeys)newKeys).Keys.All())
        {
            await existing.ReplaceOrAddKey(keyInfo);
        }

        ProfileStore.Store(Profile);
    }

    Task IProvTarget.Rollback(KeyManager newKeys)
    {
        // newKeys is probably null at this time
        return newKeys == null ? Task.CompletedTask : newKeys.RemoveAll();
    }
}
