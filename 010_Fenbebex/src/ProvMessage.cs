using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using ServiceApi;

namespace Fenbebex;

/// <summary>
/// A provisioning request: the profile it is for and the keys the client is to create, each with
/// its CSR template and the key types the server accepts, in order of preference.
/// </summary>
public abstract class ProvMessage : Message
{
    public ProfileId ProfileId { get; }
    public CertificateRequest[] CertificateRequests { get; }

    /// <summary>
    /// Base64url; the identity manager's key the answer is signed with, empty when none is given.
    /// </summary>
    public string IdmKey { get; }

    protected ProvMessage(JObject parameters, CommonParams commonParams)
        : base(commonParams)
    {
        ProfileId = ProfileId.FromString(GetString(parameters, "profileid"));
        IdmKey = GetString(parameters, "idmkey", string.Empty);
        CertificateRequests = Get<JArray>(parameters, "certificaterequests", new JArray())
            .OfType<JObject>().Select(x => new CertificateRequest(x)).ToArray();
    }

    public readonly struct CertificateRequest
    {
        public CertificateRequest(JObject request)
        {
            KeyId = KeyIdentifier.FromString(GetString(request, "keyid"));
            CsrTemplate = GetString(request, "csrtemplate");
            KeyTypes = Get<JArray>(request, "keytypes").OfType<JObject>().Select(x => new KeyTypePriorityModel(x)).ToArray();
        }

        public KeyIdentifier KeyId { get; }

        /// <summary>
        /// Base64 DER of the certificate request the new key is to sign.
        /// </summary>
        public string CsrTemplate { get; }
        public KeyTypePriorityModel[] KeyTypes { get; }
    }
}

/// <summary>
/// "prov": creates a new profile, on the storage it names, with a box on the server at ServerUrl.
/// </summary>
public class NewProfileProvMessage : ProvMessage
{
    public SmartCardId SmartCardId { get; }
    public string UserId { get; }
    public string ServerName { get; }
    public string Name { get; }

    /// <summary>
    /// Hex; the admin key a new virtual smart card gets. Empty when the storage has none.
    /// </summary>
    public string NewAdminKey { get; }
    public DesktopExtensions DesktopEx { get; }

    /// <summary>
    /// The profile type, by name or number.
    /// </summary>
    public ProfileType Storage { get; }
    public Uri ServerUrl { get; }

    internal NewProfileProvMessage(JObject parameters, CommonParams commonParams)
        : base(parameters, commonParams)
    {
        SmartCardId = SmartCardId.FromString(GetString(parameters, "smartcardid", string.Empty));
        UserId = GetString(parameters, "userid");
        ServerName = GetString(parameters, "servername", string.Empty);
        Name = GetString(parameters, "name", string.Empty);
        NewAdminKey = GetString(parameters, "newadminkey", string.Empty);
        DesktopEx = parameters["desktopextensions"] is JArray extensions ? new DesktopExtensions(extensions) : new DesktopExtensions();
        Storage = Enum.Parse<ProfileType>(GetString(parameters, "storage"), true);
        ServerUrl = new Uri(GetString(parameters, "serverurl"));
    }
}

/// <summary>
/// "gkey": new keys for a stored profile, replacing those with the same key ids.
/// </summary>
public class RenewKeysProvMessage : ProvMessage
{
    internal RenewKeysProvMessage(JObject parameters, CommonParams commonParams)
        : base(parameters, commonParams)
    {
    }
}
