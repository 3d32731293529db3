namespace ServiceApi;

/// <summary>
/// Operations available for a profile
/// </summary>
public readonly struct AvailableOperations
{
    /// <summary>
    /// Each flag defaults to false, so an instance made with default or new grants no operation
    /// until an initializer sets it.
    /// </summary>
    private readonly bool deleteProfile;
    private readonly bool changePin;
    private readonly bool unblockPin;
    private readonly bool import;

    /// <summary>
    /// Default constructor, no operations available
    /// </summary>
    public AvailableOperations()
    {
        // Explicit for clarity; a struct's fields would already be false when default-constructed.
        deleteProfile = false;
        changePin = false;
        unblockPin = false;
        import = false;
    }

    /// <summary>
    /// Profile can be deleted
    /// </summary>
    public bool DeleteProfile { get => deleteProfile; init => deleteProfile = value; }

    /// <summary>
    /// Pin can be changed
    /// </summary>
    public bool ChangePin { get => changePin; init => changePin = value; }

    /// <summary>
    /// Pin can be unblocked
    /// </summary>
    public bool UnblockPin { get => unblockPin; init => unblockPin = value; }

    /// <summary>
    /// Import is possible
    /// </summary>
    public bool Import { get => import; init => import = value; }
}
