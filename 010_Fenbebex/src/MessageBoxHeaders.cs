namespace Fenbebex;

/// <summary>
/// These are headers as they are presented or read by this library.<br/>
/// 
/// If you use this library to create platform specific code, YOU MUST use an http client which
/// is capable of using these names transparently as they are, case sensitive names,<br/>
/// 
/// Specifically: WebRequest and HttpWebResponse have issues with case insens names
///    (https://learn.microsoft.com/en-gb/dotnet/framework/network-programming/http-network-compatibility-changes)
/// </summary>
internal static class MessageBoxHeaders
{
    // The request header name 'Accept' is set, and should contain text/event-stream.
    internal const string Accept = "Accept";
    /// <summary>
    /// Text compared against a relay reply; it must match character for character.
    /// </summary>
    internal const string Error502Text = "502 - Web server received an invalid response";

    // The response header name 'X-External-Id' may be set to convey an external reference. When the client receives a notification over its event stream, this identifier is passed verbatim.
    internal const string ExternalId = "X-External-Id";

    /// <summary>
    /// These names are sent exactly as written, so the HTTP client must keep their case.
    /// </summary>
    internal const string MessageReplyTo = "X-Reply-To";
    internal const string Lifespan = "X-Lifespan";
    internal const string Locations = "X-Locations";
    internal const string Timeout = "X-Timeout";

    // The response (optional) header name 'X-In-Reply-To' indicates that this request is a response to an earlier message (e.g. not initial, but the second, third, fourth time), with a correlation reference. If omitted, the response is considered the initial.

    internal const string InReplyTo = "X-In-Reply-To";

    // The request (optional) header name 'X-API-Version' is a string the backend may use to get compatibility information.

    internal const string ApiVersion = "X-API-Version";

    /// <summary>
    /// Carries the access token for the relay; keep its value out of logs.
    /// </summary>
    internal const string AccessToken = "X-Access-Token";

    internal const string Wait = "X-Wait";
    /// <summary>
    /// Value sent in the X-Wait header, typed as unsigned so it can never be negative.
    /// </summary>
    internal const uint WaitValue = 16;
};
