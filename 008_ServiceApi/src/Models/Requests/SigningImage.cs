namespace ServiceApi.Models.Requests;

/// <summary>
/// Image that should be signed
/// </summary>
public readonly struct SigningImage
{
    /// <summary>
    /// constructor for image
    /// </summary>
    /// <param name="bytes">image bytes</param>
    /// <param name="description">image description</param>
    public SigningImage( byte[] bytes, string description )
    {
        // The array reference is kept, not copied, so later changes by the caller show through
        // here.
        Bytes = bytes;
        Description = description;
    }

    /// <summary>
    /// Bytes of the image file
    /// </summary>
    public byte[] Bytes { get; }

    /// <summary>
    /// Image description
    /// </summary>
    public string Description { get; }
}
