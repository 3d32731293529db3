/*
 * Adapts new-profile provisioning messages to the IProvTarget steps. The constructor picks a
 * stored or temporary provisioning strategy, and Finalize and Rollback delegate to it. Initialize
 * fetches the permanent message box before initializing the strategy. It then copies the box
 * address and token onto the target profile and reports progress before handing over the token.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Core;
using Fenbebex;
using ServiceApi;

namespace RequestExecution;

class NewProfileProvTarget : IProvTarget
{
    private readonly NewProfileProvMessage _provMsg;
    private readonly Provisioning.IProfileProvisioning _provisioning;

    private ProfileMetadata? _profile;

    public NewProfileProvTarget(NewProfileProvMessage _provMsg)
    {
        this._provMsg = _provMsg;
        _provisioning = Provisioning.NewProfileProvisioning(this._provMsg);
    }

    ProvMessage IProvTarget.ProvMessage => _provMsg;

    /// <summary>
    /// Resolved from the strategy on first use; if the strategy throws, nothing is cached and the
    /// next access asks again.
    /// </summary>
    public ProfileMetadata Profile => _profile ??= _provisioning.TargetProfile;

    async Task IProvTarget.Initialize(IProgress<ProgressState> progress)
    {
        var box = await MessageBox.GetPermanentBox(_provMsg.ServerUrl, _provMsg.ProfileId);
        await _provisioning.Initialize();

        var profile = Profile;
        (profile.BoxUri, profile.Token) = box;

        // Virtual smart card profiles report the card's creation first; others go straight to
        // key creation.
        progress.Report(profile.Type.IsVscType()
            ? ProgressState.CreatingVirtualSmartCard
            : ProgressState.CreatingKey);
        await profile.ProvideToken(_provMsg);
    }

    Task<KeyManager> IProvTarget.GetKeyManager()
    {
        return Profile.ManageKeys();
    }

    ProvResponse.ResponsePayload IProvTarget.CreateResponsePayload(IEnumerable<ProvResponse.SignedKey> signedKeys)
    {
        // The response carries this device's build and app version alongside the message and the
        // profile.
        return ProvResponse.CreateResponsePayload(new DeviceInformation(WindowsBuildInfo.Build, AppGlobals.Current.Version), _provMsg, Profile, signedKeys);
    }

    /// <summary>
    /// newKeys is not used here; the strategy alone decides what is persisted.
    /// </summary>
    Task IProvTarget.Finalize(KeyManager newKeys)
    {
        return _provisioning.Finalize();
    }

    Task IProvTarget.Rollback(KeyManager newKeys)
    {
        return _provisioning.Rollback();
    }
}
