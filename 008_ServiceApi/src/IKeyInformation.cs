namespace ServiceApi;

/// <summary>
/// Information about a MSFT profile key
/// </summary>
public interface IKeyInformation
{
    /// <summary>
    /// Get identifier 
    /// </summary>
    KeyIdentifier Identifier { get; }

    /// <summary>
    /// Get type
    /// </summary>
    ProfileType Symbol { get; }

    /// <summary>
    /// Get location for signing
    /// </summary>
    /// <returns>location</returns>
    KeyLocation LocationForSigning();
}
