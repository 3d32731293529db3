/*
 * Chooses and runs the provisioning strategy for a new profile based on the message's storage
 * type. A stored profile is a fresh ProfileMetadata that is written to the profile store only in
 * Finalize and removed on Rollback. A temporary profile is an already connected YubiKey. Its
 * Initialize checks the card, asks before overwriting keys and changes the PIN; Finalize deletes
 * old keys and reloads the card's certificates, and Rollback has nothing to undo. Both strategies
 * cache the target profile after the first successful lookup.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CngUtilities;
using Core;
using Dialogs;
using Fenbebex;
using SmartCardAdmin;
using ServiceApi;

namespace RequestExecution;

public static class Provisioning
{
    public static IProfileProvisioning NewProfileProvisioning(NewProfileProvMessage msg)
    {
        return msg.Storage.IsStoredType()
            ? new StoredProfileProvisioning(msg)
            : new TemporaryProfileProvisioning(msg);
    }

    /// <summary>
    /// By default ProfileInfo is the target profile, and the application stays open on success
    /// unless an implementation overrides it.
    /// </summary>
    public interface IProfileProvisioning
    {
        ProfileMetadata TargetProfile { get; }
        IProfileInfo ProfileInfo => TargetProfile;
        Task Initialize();
        Task Finalize();
        Task Rollback();

        bool CloseApplicationOnSuccess => false;
    }

    public sealed class StoredProfileProvisioning : IProfileProvisioning
    {
        private readonly NewProfileProvMessage msg;
        private ProfileMetadata? _target; // Cache the resolved target profile

        public StoredProfileProvisioning(NewProfileProvMessage msg)
        {
            this.msg = msg;
        }

        /// <summary>
        /// Fails with ProfileAlreadyExists when a profile with the same profile and smart card IDs
        /// is already stored; a throw leaves the cache empty, so each later access checks again.
        /// </summary>
        public ProfileMetadata TargetProfile => _target ??=
            ProfileStore.TryGetStored(msg.ProfileId, msg.SmartCardId, out _)
                ? throw new ServiceApiException(ErrorDetail.ProfileAlreadyExists)
                : ProfileMetadata.CreateStoredProfile(msg);

        Task IProfileProvisioning.Initialize()
        {
            // No real initialization needed, as resources are only stored on finalize.
            return Task.CompletedTask;
        }

        Task IProfileProvisioning.Finalize()
        {
            // Only store the resources now, when we know that everything went well.
            ProfileStore.Store(TargetProfile);
            return Task.CompletedTask;
        }

        Task IProfileProvisioning.Rollback()
        {
            return ProfileStore.RemoveAll(TargetProfile);
        }
    }

    public sealed class TemporaryProfileProvisioning : IProfileProvisioning
    {
        private readonly NewProfileProvMessage msg;
        private ProfileMetadata? _target; // Cache the resolved target profile

        public TemporaryProfileProvisioning(NewProfileProvMessage msg)
        {
            this.msg = msg;
        }

        /// <summary>
        /// Takes the first temporary profile whose type equals the requested storage type, or fails
        /// with AssociatedTokenOrCardNotFound when there is none.
        /// </summary>
        public ProfileMetadata TargetProfile => _target ??=
            ProfileStore.Temporary().FirstOrDefault(p => p.Type == msg.Storage) ??
            throw new ServiceApiException(ErrorDetail.AssociatedTokenOrCardNotFound);

        /// <summary>
        /// Temporary provisioning asks the application to close once it succeeds.
        /// </summary>
        bool IProfileProvisioning.CloseApplicationOnSuccess => true;

        async Task IProfileProvisioning.Initialize()
        {
            ITemporaryProfile temp = TargetProfile;
            // Only YubiKey cards are accepted; any other card type stops before any dialog or card
            // change.
            if (temp.TemporaryCardType != SmartCardType.Yubi)
            {
                throw new InvalidOperationException("Provisioning not supported for card type: " + temp.TemporaryCardType);
            }

            // This is currently a preconditions to generate provisioning messages, but here as a safeguard
            if (ProfileStore.Temporary().Count(p => p.TemporaryCardType == SmartCardType.Yubi) > 1)
            {
                throw new InvalidOperationException("More than one YubiKey is connected to the system");
            }

            // Confirmation (override) required if device already has any keys
            if (TargetProfile.Keys.All().Any())
            {
                var cd = new ConfirmationDialog(ConfirmationDialog.Mode.YubiKeyOverrideKeys);
                if (await cd.Declined())
                {
                    throw new ServiceApiException(ErrorDetail.YubiProvisionCancelled);
                }
            }

            Workarounds.ResetFirstUsbYubiKey();
            
            // The connection stays open through the PIN change and is disposed in finally, even
            // when the user cancels.
            var con = SmartCardConnection.Connect(temp.ReaderName.ToString());
            try
            {
                // Update temporary profile information based on connected hardware
                temp.SetSmartCardInfo(SmartCardToken.GetSmartCardInfo(con));
                // Certificates are set to their default value here and are read back from the card
                // in Finalize.
                temp.SetSmartCardCertificates(default(CngUtilities.CngUtilities.SmartCardCertificates));
                
                if (!await PinAdmin.ChangePin(temp.ReaderName))
                {
                    throw new ServiceApiException(ErrorDetail.UserCanceled);
                }
            }
            finally
            {
                con?.Dispose();
            }
        }

        async Task IProfileProvisioning.Finalize()
        {
            var target = TargetProfile;
            // Existing keys are read and deleted, and their certificates removed from the user
            // store, before the card's certificates are read again.
            target.ReadAndDeleteKeys().RemoveCertificatesFromUserStore();

            ITemporaryProfile temp = TargetProfile;
            // Reading certificates from the card runs off the caller's thread.
            var p = await Task.Run(() => CngUtilities.CngUtilities.GetSmartCardCertificates(temp.ReaderName));
            temp.SetSmartCardCertificates(p);
        }

        Task IProfileProvisioning.Rollback()
        {
            // Since we haven't saved anything, there is nothing to do here
            return Task.CompletedTask;
        }
    }
}
