namespace ServiceApi.Models.Requests;

/// <summary>
/// Text that should be signed
/// </summary>
public readonly struct SigningText
{
    /// <summary>
    /// Constructor for signing text
    /// </summary>
    /// <param name="text">Text to sign</param>
    /// <param name="description">Text description</param>
    public SigningText( string text, string description )
    {
        // Both strings are stored unchecked; a default SigningText has null Text and Description.
        Text = text;
        Description = description;
    }

    /// <summary>
    /// Text to sign
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Text description
    /// </summary>
    public string Description { get; }
}
