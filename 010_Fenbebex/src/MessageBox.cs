using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Logger;
using Newtonsoft.Json.Linq;
using ServiceApi;

namespace Fenbebex;

/// <summary>
/// A message box on the relay (Hermod) and the calls around it. A poll is a GET on the box address
/// with its token, which the relay holds until a message comes or its wait ends; the message comes
/// as one text/event-stream event, with the address its reply is posted to (X-Reply-To). A location
/// is the address of a single message, fetched the same way without a token.
/// </summary>
public sealed class MessageBox
{
    public enum UrlType { Invalid, MessageBox, Location }

    const string EventStream = "text/event-stream";
    static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

    /// <summary>
    /// The flows (by external id) that have had a reply; a later reply in one carries
    /// X-In-Reply-To.
    /// </summary>
    static readonly ConcurrentDictionary<string, bool> RepliedFlows = new();

    readonly Uri address;
    readonly string token;

    public MessageBox(Uri address, string token)
    {
        this.address = address;
        this.token = token;
    }

    /// <summary>
    /// Reads a launch link: any scheme, host "box" or "location", the http or https address in
    /// the query parameter "url", and for a box an optional "token". For example
    /// security://box?url=https%3A%2F%2Frelay.example%2Fbox%2F7&amp;token=abc
    /// </summary>
    public static UrlType GetInnerUrlType(Uri url, out Uri address)
    {
        var inner = HttpUtility.ParseQueryString(url.Query)["url"];
        address = null!;
        if (!url.IsAbsoluteUri || !Uri.TryCreate(inner, UriKind.Absolute, out var parsed)
            || (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp))
        {
            return UrlType.Invalid;
        }

        address = parsed;
        return url.Host switch
        {
            "box" => UrlType.MessageBox,
            "location" => UrlType.Location,
            _ => UrlType.Invalid,
        };
    }

    public static bool TryGetToken(Uri url, out string token)
    {
        token = HttpUtility.ParseQueryString(url.Query)["token"] ?? string.Empty;
        return token.Length > 0;
    }

    public static bool IsValid(Uri? boxUri, string? token)
        => boxUri is { IsAbsoluteUri: true } && !string.IsNullOrEmpty(token);

    public static bool CheckUrlOk(Uri url, string validHost)
        => string.Equals(url.Host, validHost, StringComparison.OrdinalIgnoreCase);

    public static Task<(ErrorDetail, Message?)> ProcessLocation(Uri location, TimeSpan timeout)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, location);
        request.Headers.TryAddWithoutValidation(MessageBoxHeaders.Accept, EventStream);
        return Fetch(request, location, timeout);
    }

    /// <summary>
    /// An empty box when the relay's wait ends gives HttpStatusCode_NotModified; no answer within
    /// the timeout gives ResponseTimeout.
    /// </summary>
    public Task<(ErrorDetail, Message?)> PollMessageAsync(TimeSpan? timeout = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, address);
        request.Headers.TryAddWithoutValidation(MessageBoxHeaders.Accept, EventStream);
        request.Headers.TryAddWithoutValidation(MessageBoxHeaders.AccessToken, token);
        request.Headers.TryAddWithoutValidation(MessageBoxHeaders.Wait, MessageBoxHeaders.WaitValue.ToString());
        return Fetch(request, address, timeout ?? DefaultTimeout);
    }

    /// <summary>
    /// The next message of a flow; an error, or a message of another type, throws.
    /// </summary>
    public async Task<T> GetNextMessage<T>() where T : Message
    {
        var (err, message) = await PollMessageAsync();
        if (err != ErrorDetail.NoError)
        {
            throw new ServiceApiException(err);
        }

        return message as T ?? throw new ServiceApiException(ErrorDetail.ProcessingMsgException,
            $"Expected a {typeof(T).Name}, got a {message!.GetType().Name}");
    }

    /// <summary>
    /// Posts the reply to the message's reply address. A message from an origin that takes no
    /// replies has none, and its reply is dropped.
    /// </summary>
    public static async Task<ServiceApiResult> Respond(IMessageRespondInfo to, MessageResponse response)
    {
        if (to.ReplyTo == null)
        {
            Log.Warn("The message has no reply address; the reply is dropped");
            return ServiceApiResult.Success();
        }

        var request = new HttpRequestMessage(HttpMethod.Post, to.ReplyTo)
        {
            Content = new StringContent(response.ToJson(), Encoding.UTF8, "application/json"),
        };
        if (to.ExternalId != null && !RepliedFlows.TryAdd(to.ExternalId, true))
        {
            request.Headers.TryAddWithoutValidation(MessageBoxHeaders.InReplyTo, to.ExternalId);
        }

        var (err, _, body) = await Send(request, DefaultTimeout);
        Log.Info($"Reply {response.ResultCode} to {to.ReplyTo}: {err}");
        return err == ErrorDetail.NoError ? ServiceApiResult.Success() : ServiceApiResult.NewError(err, body);
    }

    /// <summary>
    /// Asks the server for the profile's permanent box: a POST of {"profileid"} answered with the
    /// box address in X-Locations and its token in X-Access-Token.
    /// </summary>
    public static async Task<(Uri, string)> GetPermanentBox(Uri serverUrl, ProfileId profileId)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, serverUrl)
        {
            Content = new StringContent(new JObject { ["profileid"] = profileId.ToString() }.ToString(), Encoding.UTF8, "application/json"),
        };
        var (err, response, body) = await Send(request, DefaultTimeout);
        if (err != ErrorDetail.NoError)
        {
            throw new ServiceApiException(err, body);
        }

        var box = Header(response!, MessageBoxHeaders.Locations);
        var boxToken = Header(response!, MessageBoxHeaders.AccessToken);
        if (box == null || boxToken == null)
        {
            throw new ServiceApiException(ErrorDetail.HermodErrorReply, "No permanent box in the reply");
        }

        return (new Uri(serverUrl, box), boxToken);
    }

    static async Task<(ErrorDetail, Message?)> Fetch(HttpRequestMessage request, Uri source, TimeSpan timeout)
    {
        var (err, response, body) = await Send(request, timeout);
        if (err != ErrorDetail.NoError)
        {
            Log.Warn($"No message from {source}: {err}");
            return (err, null);
        }

        var replyTo = Header(response!, MessageBoxHeaders.MessageReplyTo);
        try
        {
            var message = Message.Parse(body, replyTo == null ? null : new Uri(source, replyTo), source);
            message.ExternalId = Header(response!, MessageBoxHeaders.ExternalId);
            return (ErrorDetail.NoError, message);
        }
        catch (Exception e)
        {
            Log.Error($"Could not parse the message from {source}", e);
            var detail = e switch
            {
                ServiceApiException s => s.Result.ErrorDetail,
                ParseException p => p.ErrorDetail,
                _ => ErrorDetail.ProcessingMsgException,
            };
            return (detail, null);
        }
    }

    /// <summary>
    /// Sends one request. An event stream is read up to the end of its first event; the relay's
    /// 502 page, matched exactly, counts as HttpStatusCode_BadGateway whatever its status.
    /// </summary>
    static async Task<(ErrorDetail, HttpResponseMessage?, string)> Send(HttpRequestMessage request, TimeSpan timeout)
    {
        using var client = ProxyService.CreateClient();
        using var cancel = new CancellationTokenSource(timeout);
        try
        {
            var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
            var body = response.Content.Headers.ContentType?.MediaType == EventStream
                ? await ReadFirstEvent(await response.Content.ReadAsStreamAsync(cancel.Token), cancel.Token)
                : await response.Content.ReadAsStringAsync(cancel.Token);
            return (ToErrorDetail(response.StatusCode, body), response, body);
        }
        catch (OperationCanceledException)
        {
            return (ErrorDetail.ResponseTimeout, null, $"No answer from {request.RequestUri} within {timeout}");
        }
        catch (HttpRequestException e)
        {
            Log.Warn($"Could not reach {request.RequestUri}", e);
            return (ErrorDetail.HermodNotAvailable, null, e.Message);
        }
    }

    static async Task<string> ReadFirstEvent(Stream stream, CancellationToken cancel)
    {
        using var reader = new StreamReader(stream);
        var data = new List<string>();
        while (await reader.ReadLineAsync(cancel) is string line && (line.Length > 0 || data.Count == 0))
        {
            if (line.StartsWith("data:"))
            {
                data.Add(line[5..].TrimStart(' '));
            }
        }
        return string.Join("\n", data);
    }

    static ErrorDetail ToErrorDetail(HttpStatusCode status, string body)
    {
        if (body == MessageBoxHeaders.Error502Text)
        {
            return ErrorDetail.HttpStatusCode_BadGateway;
        }

        return status switch
        {
            >= HttpStatusCode.OK and < HttpStatusCode.MultipleChoices => ErrorDetail.NoError,
            HttpStatusCode.NotModified => ErrorDetail.HttpStatusCode_NotModified,
            HttpStatusCode.BadRequest => ErrorDetail.HttpStatusCode_BadRequest,
            HttpStatusCode.NotAcceptable => ErrorDetail.HttpStatusCode_NotAcceptable,
            HttpStatusCode.Gone => ErrorDetail.HttpStatusCode_Gone,
            HttpStatusCode.BadGateway => ErrorDetail.HttpStatusCode_BadGateway,
            HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => ErrorDetail.CommandReject,
            _ => ErrorDetail.HermodErrorReply,
        };
    }

    static string? Header(HttpResponseMessage response, string name)
        => response.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : null;
}
