namespace ServiceApi;

/// <summary>
/// Type of content
/// </summary>
public enum ContentType
{
    /// <summary>
    /// The numbers are fixed, so any stored or transmitted value keeps its meaning if members are
    /// reordered.
    /// </summary>
    plain_text = 0,

    utf8_text = 1,

    image_png = 2,

    image_jpg = 3,
}
