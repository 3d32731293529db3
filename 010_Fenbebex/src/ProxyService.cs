using System;
using System.Net;
using System.Net.Http;

namespace Fenbebex;

/// <summary>
/// The forward proxy the message-box client goes through. Without one set, the system's proxy
/// applies.
/// </summary>
public static class ProxyService
{
    static IWebProxy? proxy;

    /// <summary>
    /// A proxy address is "host:port" or an http or https URI.
    /// </summary>
    public static bool IsValidAddressValue(string value)
        => Uri.TryCreate(value.Contains("://") ? value : "http://" + value, UriKind.Absolute, out var uri)
           && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Takes the proxy settings (ProxySettingsUseProxy, ProxySettingsAddress) for the requests made
    /// from now on.
    /// </summary>
    public static void Use(bool useProxy, string address)
    {
        proxy = useProxy && IsValidAddressValue(address) ? new WebProxy(address) : null;
    }

    internal static HttpClient CreateClient()
        => new(new HttpClientHandler { Proxy = proxy }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
}
