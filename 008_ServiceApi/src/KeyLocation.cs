namespace ServiceApi;

/// <summary>
/// Information about where a key is
/// </summary>
public readonly struct KeyLocation
{
    /// <summary>
    /// A default KeyLocation has Unknown purpose and null-wrapping container and provider names.
    /// </summary>
    private readonly KeyContainerName keyContainerName;
    private readonly KeyProviderName keyProviderName;
    private readonly KeyPurpose keyPurpose;

    /// <summary>
    /// Default constructor for key location
    /// </summary>
    /// <param name="purpose">Key purpose that is being targeted</param>
    /// <param name="containerName">Key container</param>
    /// <param name="providerName">Key provider</param>
    public KeyLocation( KeyPurpose purpose, KeyContainerName containerName, KeyProviderName providerName )
    {
        keyContainerName = containerName;
        keyProviderName = providerName;
        // Purpose alone can be changed by an initializer, giving a copy that targets another
        // purpose at the same container.
        keyPurpose = purpose;
    }

    /// <summary>
    /// Key purpose that is being targeted
    /// </summary>
    public KeyPurpose Purpose { get => keyPurpose; init => keyPurpose = value; }

    /// <summary>
    /// Key container 
    /// </summary>
    public KeyContainerName KeyContainerName => keyContainerName;

    /// <summary>
    /// Key provider name 
    /// </summary>
    public KeyProviderName KeyProviderName => keyProviderName;

    /// <summary>
    /// To string 
    /// </summary>
    /// <returns></returns>
    public override string ToString() => $"{nameof(Purpose)}={Purpose} {nameof(KeyContainerName)}={KeyContainerName} {nameof(KeyProviderName)}={KeyProviderName}";
}
