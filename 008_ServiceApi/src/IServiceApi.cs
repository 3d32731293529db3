namespace ServiceApi;

/// <summary>
/// Service for handling profiles
/// </summary>
public interface IServiceApi : IOtpService
{
    /// <summary>
    /// Initialize logging
    /// </summary>
    void InitializeLogging();

    /// <summary>
    /// Open the log file directory
    /// </summary>
    void OpenLogFile();

    /// <summary>
    /// Zips exisitng log files
    /// </summary>
    /// <returns>Task</returns>
    Task ZipLogFiles();

    /// <summary>
    /// Get profiles
    /// </summary>
    /// <returns>profile enumeration</returns>
    IEnumerable<IProfileInfo> Profiles();

    /// <summary>
    /// Delete a profile
    /// </summary>
    /// <param name="profile">Profile to delete</param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    Task DeleteProfile(IProfileInfo profile);

    /// <summary>
    /// Change pin for a profile
    /// </summary>
    /// <param name="profile">profile to change pin for</param>
    /// <returns></returns>
    Task<bool> ChangePin(IProfileInfo profile);

    /// <summary>
    /// Reset pin for a profile
    /// </summary>
    /// <param name="profile">profile to change pin for</param>
    /// <returns></returns>
    Task<bool> UnblockPin(IProfileInfo profile);

    /// <summary>
    /// Provision p12 to a profile
    /// </summary>
    /// <param name="target">Provision target</param>
    /// <param name="p12Path">p12 path</param>
    /// <returns></returns>
    Task ImportP12FileToProfile(IProfileInfo target, string p12Path);
}
