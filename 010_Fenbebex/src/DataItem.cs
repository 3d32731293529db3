/*
 * Parses data items from JSON into an immutable struct holding raw bytes, a content type, a
 * description and a visibility flag. Text items convert to SigningText and image items to
 * SigningImage, and the bytes are read back only through GetDataAsString or GetDataAsBytes.
 */
using Newtonsoft.Json.Linq;
using ServiceApi;
using ServiceApi.Models.Requests;
using System;
using System.Linq;
using System.Text;

namespace Fenbebex;

public readonly struct DataItem(string key, byte[] data, ContentType contentType, string description, bool visible)
{
    public string Key { get; } = key;
    byte[] Data { get; } = data;
    public ContentType Type { get; } = contentType;
    public string Description { get; } = description;
    public bool Visible { get; } = visible;

    /// <summary>
    /// An element that is not a JSON object becomes null and makes ParseDataItem fail.
    /// </summary>
    public static DataItem[] ParseDataItems(JArray rawArray)
        => rawArray.Select(x => x as JObject)
                    .Select(ParseDataItem)
                    .ToArray();

    /// <summary>
    /// A missing key, description, encoding or type becomes empty, and visible defaults to false;
    /// "data" is required.
    /// </summary>
    public static DataItem ParseDataItem(JObject rawItem)
    {
        var key = rawItem["key"]?.ToString() ?? string.Empty;
        var description = rawItem["description"]?.ToString() ?? string.Empty;
        var contentEncoding = rawItem["content_encoding"]?.ToString() ?? string.Empty;
        var contentType = rawItem["content_type"]?.ToString() ?? string.Empty;
        var data = rawItem["data"]!.ToString();
        var visible = (bool)(rawItem["visible"] ?? false);

        // Only "base64", in any case, is decoded, and invalid base64 throws; any other encoding
        // stores the UTF-8 bytes of the text.
        var bytes = contentEncoding.ToLower() == "base64" ? Convert.FromBase64String(data) : Encoding.UTF8.GetBytes(data);
        var type = ParseContentType(contentType);
        return new DataItem(key, bytes, type, description, visible);
    }

    /// <summary>
    /// Matching is exact. Both JPEG spellings map to image_jpg, and unknown or empty types fall
    /// back to plain_text, so they count as text.
    /// </summary>
    public static ContentType ParseContentType(string text)
        => text switch
        {
            "text/plain" => ContentType.plain_text,
            "text/utf8" => ContentType.utf8_text,
            "image/png" => ContentType.image_png,
            "image/jpeg" => ContentType.image_jpg,
            "image/jpg" => ContentType.image_jpg,
            _ => ContentType.plain_text,
        };

    public bool IsText()
        => Type switch
        {
            ContentType.plain_text or ContentType.utf8_text => true,
            _ => false
        };

    /// <summary>
    /// Text is always decoded as UTF-8; non-text items throw.
    /// </summary>
    public string GetDataAsString()
    {
        if (IsText())
        {
            return Encoding.UTF8.GetString(Data);
        }

        throw new NotImplementedException();
    }

    public bool IsImage()
        => Type switch
        {
            ContentType.image_png or ContentType.image_jpg => true,
            _ => false
        };

    /// <summary>
    /// Returns the stored array itself, so a caller's changes show in this item.
    /// </summary>
    public byte[] GetDataAsBytes()
        => Data;

    public SigningText ToSigningText()
    {
        if (!IsText())
        {
            throw new ArgumentException("This DataItem do not contain text data");
        }

        return new SigningText(GetDataAsString(), Description);
    }

    public SigningImage ToSigningImage()
    {
        if (!IsImage())
        {
            throw new ArgumentException("This DataItem do not contain image data");
        }

        return new SigningImage(GetDataAsBytes(), Description);
    }
}
