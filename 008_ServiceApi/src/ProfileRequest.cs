namespace ServiceApi;

/// <summary>
/// Creation of new profile
/// </summary>
public class ProfileRequest
{
    /// <summary>
    /// Accept the profile
    /// </summary>
    /// <param name="progress">progress of the operation</param>
    /// <returns>to result</returns>
    public delegate Task<ServiceApiResult> AcceptFun( IProgress<ProgressState> progress );

    /// <summary>
    /// The profile is fixed per request; only the reject handler and close flag may be changed
    /// later.
    /// </summary>
    private IProfileInfo profile;
    private readonly AcceptFun _accept;

    /// <summary>
    /// Constructor for the profile request
    /// </summary>
    /// <param name="profile"></param>
    /// <param name="accept"></param>
    public ProfileRequest( IProfileInfo profile, AcceptFun accept )
    {
        // Accept has no default and is called directly, so a null accept fails only when Accept is
        // invoked.
        this.profile = profile;
        _accept = accept;
        // Defaults to a completed task so Reject can always be awaited even when no handler was
        // set.
        RejectFun = () => Task.CompletedTask;
        // Title defaults to empty, never null, unless an initializer sets it so.
        Title = string.Empty;
    }

    /// <summary>
    /// Reject delegate for this request
    /// </summary>
    public Func<Task> RejectFun { private get; set; }

    /// <summary>
    /// Profile information for this request.
    /// </summary>
    public IProfileInfo Profile => profile;

    /// <summary>
    /// User may choose to disable to activate button for this request.
    /// By default enabled.
    /// </summary>
    public bool DisableActivateButton { get; init; }

    /// <summary>
    /// Title for this profile request.
    /// </summary>
    public string Title { get; init; }

    /// <summary>
    /// Should we close the application when done?
    /// </summary>
    public bool CloseApplicationOnSuccess { get; set; }

    /// <summary>
    /// Accept the profile request.
    /// </summary>
    /// <param name="progress">progress callback</param>
    /// <returns>result</returns>
    public Task<ServiceApiResult> Accept( IProgress<ProgressState> progress ) => _accept( progress );

    /// <summary>
    /// Reject the profile request
    /// </summary>
    /// <returns>task</returns>
    public Task Reject() => RejectFun();
}
