using ServiceApi;

namespace CngUtilities;

/// <summary>
/// What a connected card tells about itself: its GUID and the PIN operations it allows.
/// </summary>
public readonly struct SmartCardInfo
{
    public SmartCardGuid Guid { get; init; }

    public AvailableOperations AvailableOperations { get; init; }
}
