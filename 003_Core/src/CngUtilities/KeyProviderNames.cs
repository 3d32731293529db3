using ServiceApi;

namespace CngUtilities;

/// <summary>
/// The two CNG key storage providers that keys are created in, on a card or in software.
/// </summary>
public static class KeyProviderNames
{
    public static readonly KeyProviderName Sc = KeyProviderName.FromString("Microsoft Smart Card Key Storage Provider");

    public static readonly KeyProviderName Sw = KeyProviderName.FromString("Microsoft Software Key Storage Provider");
}
