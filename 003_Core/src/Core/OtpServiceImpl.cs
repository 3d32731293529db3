/*
 * Handles OTP token profiles. Validity checks are passed to static helpers. Activation through
 * DSKPP or a plain OTP URI yields an OtpToken, which AddOtpProfile stores as a new HOTP or TOTP
 * profile. Passcode and PIN operations load the stored profile by smart card id, change its OTP
 * fields and store it back.
 */
using Dskpp;
using Otp;
using ServiceApi;

namespace Core;

public class OtpServiceImpl : IOtpService
{
    bool IOtpService.IsValidOtpUri(string uri)
    {
        return OtpToken.IsValidOtpUri(uri);
    }

    bool IOtpService.IsValidDskppUri(string uri)
    {
        return DskppActivation.IsValidDskppUri(uri);
    }

    bool IOtpService.IsValidOtpPin(string pin)
    {
        return OtpPinPolicy.IsValidPin(pin);
    }

    async Task<ProfileId?> IOtpService.ActivateAndAddOtpToken(string activationUri,
        string activationPin,
        string profilePin,
        TimeSpan dskppActivationTimeout)
    {
        var otpToken = await new DskppActivation(activationUri).Activate(activationPin, profilePin, dskppActivationTimeout);
        // When activation returns no token, nothing is stored and the caller gets null instead of
        // a profile id.
        return otpToken == null ? null : AddOtpProfile(otpToken);
    }

    ProfileId IOtpService.AddOtpProfile(string otpUri, string pin)
    {
        return AddOtpProfile(OtpToken.Create(otpUri, pin));
    }

    private static ProfileId AddOtpProfile(OtpToken token)
    {
        // Only the issuers of OTP profiles that belong to the same user are passed to
        // UniqueIssuer, so profiles of other users or types do not affect the chosen issuer.
        var existingOtpIssuers = ProfileStore.Stored()
            .Where(p => p.Type.IsOtpType() && p.UserId == token.User)
            .Select(p => p.Issuer);

        var metadata = ProfileMetadata.CreateOtpProfile(
            type: token.IsHotp ? ProfileType.Hotp : ProfileType.Totp,
            userId: token.User,
            issuer: OtpToken.UniqueIssuer(token.Issuer, existingOtpIssuers),
            otpUri: token.ToUriString(),
            otpSecret: token.Secret.ToString()
        );
        ProfileStore.Store(metadata);

        return metadata.ProfileId;
    }

    IOtpPinVerifier IOtpService.GetOtpProfilePinVerifier(SmartCardId smartCardId)
    {
        return new OtpPinVerifier(new ProtectedSecret(ProfileStore.GetStored(smartCardId).OtpProtectedSecret));
    }

    IOtpPasscode IOtpService.ConsumeOtpPasscode(SmartCardId smartCardId, string pin)
    {
        var profile = ProfileStore.GetStored(smartCardId);
        // The null-forgiving operators assume that the profile for this smart card is an OTP
        // profile with both fields set.
        var token = OtpToken.Open(profile.OtpUri!, new ProtectedSecret(profile.OtpProtectedSecret!));
        var passcode = token.Passcode(pin);
        // The passcode is computed first. Then the URI from token.Next() replaces the stored one
        // and is saved, so each consumed passcode moves the stored token state forward.
        profile.OtpUri = token.Next().ToUriString();
        ProfileStore.Store(profile);

        return passcode;
    }

    void IOtpService.ChangeOtpProfilePin(SmartCardId smartCardId, string pin, string newPin)
    {
        var profile = ProfileStore.GetStored(smartCardId);
        // Only the protected secret is replaced with its re-protected form. The OTP URI is left as
        // it is.
        profile.OtpProtectedSecret = new ProtectedSecret(profile.OtpProtectedSecret!)
            .WithChangedPin(pin, newPin).ToString();
        ProfileStore.Store(profile);
    }
}
