namespace Core;

/// <summary>
/// Simple wrapper for a Windows device instance id, such as a virtual smart card reader's
/// </summary>
public readonly struct DeviceInstanceId
{
    private readonly string _id;

    private DeviceInstanceId(string id)
    {
        _id = id;
    }

    /// <summary>
    /// Create device instance id from string
    /// </summary>
    /// <param name="s">String to wrap</param>
    /// <returns>New instance of device instance id</returns>
    public static DeviceInstanceId FromString(string s) => new(s);

    /// <summary>
    /// Create string version of the device instance id
    /// </summary>
    /// <returns>Device instance id</returns>
    public override string ToString() => _id;
}
