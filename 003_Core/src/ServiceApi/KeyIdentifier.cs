/*
 * Keeps a profile's keys in a dictionary keyed by identifier and turns them to and from one
 * string. Set decides each key's profile type and provider, either from the repository's profile
 * type or, when the repository is hybrid, from the container name prefix. KeyInformation carries
 * these values and builds a KeyLocation for each purpose. InitializeKey hands out the provider and
 * name prefix that new keys should use.
 */
using CngUtilities;

namespace ServiceApi;

/// <summary>
/// The provider name lives only as a captured constructor parameter, read by the LocationFor
/// methods and not exposed as a property.
/// </summary>
public readonly struct KeyInformation(
    KeyIdentifier id,
    KeyContainerName containerName,
    CertificateThumbprint thumb,
    ProfileType symbol,
    KeyProviderName providerName
        ) : IKeyInformation
{
    public KeyIdentifier Identifier { get; } = id;

    public KeyContainerName ContainerName { get; } = containerName;

    public CertificateThumbprint AssociatedCertThumbprint { get; } = thumb;

    public ProfileType Symbol { get; } = symbol;

    public override string ToString()
    {
        return $"{nameof(Identifier)}={Identifier}; {nameof(ContainerName)}={ContainerName}; {nameof(AssociatedCertThumbprint)}={AssociatedCertThumbprint}";

    }

    public KeyLocation LocationForSigning()
    {
        return new KeyLocation(KeyPurpose.Signing,ContainerName, providerName);
    }

    public KeyLocation LocationForDecryption()
    {
        return new KeyLocation(KeyPurpose.Decryption,ContainerName, providerName);
    }

    public KeyLocation LocationForDeletion()
    {
        return new KeyLocation(KeyPurpose.Deletion,ContainerName, providerName);
    }

    public KeyLocation LocationForInstallation()
    {
        return new KeyLocation(KeyPurpose.Installation,ContainerName, providerName);
    }
}

public readonly struct KeyInit(KeyProviderName provider, string prefix)
{
    public KeyProviderName KeyProviderName { get; } = provider;

    public string ContainerNamePrefix { get; init; } = prefix;
}

public class KeyRepository : IReadOnlyKeyRepository
{
    private const char c_keyDelim = '$';
    private const char c_propDelim = '|';

    /// <summary>
    /// _scKeyInit pairs the Sc provider with the VSC-PDA prefix, and _swKeyInit pairs the Sw
    /// provider with OS-PDA; Set matches container names against these same prefixes.
    /// </summary>
    private static readonly KeyInit _scKeyInit = new(CngUtilities.KeyProviderNames.Sc, "VSC-PDA");
    private static readonly KeyInit _swKeyInit = new(CngUtilities.KeyProviderNames.Sw, "OS-PDA");

    private readonly ProfileType _profileType;
    private readonly Dictionary<KeyIdentifier, KeyInformation> _keys;

    public KeyRepository(ProfileType profileType)
    {
        _profileType = profileType;
        _keys = [];
    }

    public KeyRepository(ProfileType profileType, string serialized) : this(profileType)
    {
        Deserialize(serialized);
    }

    public KeyRepository CloneWithoutKeys()
    {
        return new KeyRepository(_profileType);
    }

    public bool IsHybrid => _profileType == ProfileType.Hybrid;

    /// <summary>
    /// Returns the Sw setting whatever the repository's profile type.
    /// </summary>
    public static KeyInit InitializeSoftwareKey() => _swKeyInit;
    public KeyInit InitializeKey()
    {
        // Vsc keeps the Sc provider but drops the prefix; any profile type not listed throws.
        return _profileType switch
        {
            // A hybrid profile's keys keep their prefix, by which Set tells card keys from software keys.
            ProfileType.NextVsc or ProfileType.Yubi or ProfileType.Hybrid => _scKeyInit,
            ProfileType.Sw => _swKeyInit,
            ProfileType.Vsc => _scKeyInit with { ContainerNamePrefix = string.Empty },
            _ => throw new InvalidOperationException( $"Can not initialize key for profile type: {_profileType}"),
        };
    }

    public void AddAnonymous(KeyContainerName keyName, CertificateThumbprint thumb)
    {
        Set(KeyIdentifier.NewAnonymous(), keyName, thumb);
    }

    /// <summary>
    /// Stores or replaces the entry for id. In a hybrid repository, a name starting with VSC-PDA
    /// gives NextVsc with Sc, one starting with OS-PDA gives Sw with Sw, and anything else throws
    /// ArgumentException.
    /// </summary>
    public void Set(KeyIdentifier id, KeyContainerName keyName, CertificateThumbprint thumb)
    {
        // For Hybrid profiles, the prefix of the container name decides whether a key is treated
        // as NextVsc or Sw. An empty prefix matches any name, so the order of these checks
        // matters.
        ProfileType KeyType()
        {
            var name = keyName.ToString();
            return name switch
            {
                _ when name.StartsWith(_scKeyInit.ContainerNamePrefix) => ProfileType.NextVsc,
                _ when name.StartsWith(_swKeyInit.ContainerNamePrefix) => ProfileType.Sw,
                _ => throw new ArgumentException("Unknown key prefix: " + keyName.ToString()),
            };
        }
        var profileType = IsHybrid
            ? KeyType()
            : _profileType;
        // Only Sw maps to the Sw provider; every other profile type gets Sc.
        var keyProvider = profileType == ProfileType.Sw ? KeyProviderNames.Sw : KeyProviderNames.Sc;
        _keys[id] = new KeyInformation(id, keyName, thumb, profileType, keyProvider);
    }

    public IEnumerable<KeyInformation> All() => _keys.Values;

    public bool Contains(KeyIdentifier id) => _keys.ContainsKey(id);

    public bool TryGet(KeyIdentifier id, out KeyInformation info) => _keys.TryGetValue(id, out info);

    public KeyInformation Get(KeyIdentifier id)
        => TryGet(id, out var info) ? info : throw new KeyNotFoundException("Key not found: " + id.ToString());

    /// <summary>
    /// Matches on identifier alone; an identifier not present is ignored.
    /// </summary>
    public void Remove(KeyInformation keyInfo)
    {
        _ = _keys.Remove(keyInfo.Identifier);
    }

    /// <summary>
    /// Writes records such as 'id1|name1|thumb1$id2|name2|thumb2'. Profile type and provider are
    /// left out because Set derives them again on load. Returns null, not an empty string, when
    /// there are no keys.
    /// </summary>
    public string Serialized()
    {
        if (_keys.Any())
        {
            return string.Join(c_keyDelim,
                from k in _keys.Values
                select $"{k.Identifier}{c_propDelim}{k.ContainerName}{c_propDelim}{k.AssociatedCertThumbprint}");
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Each record must split into exactly three parts, so it reads back only if no value's text
    /// contains '$' or '|'; records with another count are skipped.
    /// </summary>
    private void Deserialize(string serialized)
    {
        if (string.IsNullOrEmpty(serialized))
        {
            return;
        }

        try
        {
            foreach (var keyInfo in serialized.Split(c_keyDelim))
            {
                var props = keyInfo.Split(c_propDelim);
                if (props.Length == 3)
                {
                    Set(KeyIdentifier.FromString(props[0]),
                        KeyContainerName.FromString(props[1]),
                        CertificateThumbprint.FromString(props[2]));
                }
            }
        }
        catch (Exception e)
        {
            // An exception ends the loop, so keys set before it stay and later records are
            // dropped; the error is logged, not rethrown.
            Logger.Log.Error($"Error deserializing keys from text '{serialized}'.", e);
        }
    }
}
