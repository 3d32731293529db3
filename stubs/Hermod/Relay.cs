// Stand-in for the message-box relay the code calls Hermod, which a provisioning server leaves
// its requests in. A small HTTP server on 127.0.0.1 (a free port) that holds boxes with their
// tokens; the tests put messages into a box (Put) or at a single-message location (AddLocation).
// A poll (GET on the box, X-Access-Token, X-Wait) is held until a message comes or its wait ends,
// at most MaxWait; a message is sent as one text/event-stream event with the reply address it
// hands out (X-Reply-To) and the external id it was put with (X-External-Id). Replies posted to
// those addresses are recorded in Replies. A POST of {"profileid"} to PermanentBoxService gives
// the profile's box (X-Locations) and token (X-Access-Token), the same box for the same profile.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace HermodRelay;

/// <summary>A reply as it arrived: where it was posted, its JSON body and its X-In-Reply-To.</summary>
public sealed record Reply(Uri Address, string Body, string? InReplyTo);

public sealed class Relay : IDisposable
{
    private sealed record Box(string Token, Channel<(string Message, string? ExternalId)> Messages);

    private readonly HttpListener _listener = new();
    private readonly ConcurrentDictionary<string, Box> _boxes = new();
    private readonly ConcurrentDictionary<string, string> _permanentBoxes = new();
    private readonly ConcurrentDictionary<string, string?> _locations = new();
    private readonly ConcurrentDictionary<string, bool> _replyAddresses = new();
    private int _next;

    public Uri BaseAddress { get; }
    public Uri PermanentBoxService => new(BaseAddress, "permanent");
    /// <summary>The relay's own limit on how long it holds a poll.</summary>
    public TimeSpan MaxWait { get; }
    public ConcurrentQueue<Reply> Replies { get; } = new();

    public Relay(TimeSpan maxWait)
    {
        MaxWait = maxWait;
        for (var attempt = 0; ; attempt++)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = new Uri($"http://127.0.0.1:{port}/");
            _listener.Prefixes.Add(BaseAddress.ToString());
            try
            {
                _listener.Start();
                break;
            }
            catch (HttpListenerException) when (attempt < 5)
            {
                _listener.Prefixes.Clear();
            }
        }
        _ = Serve();
    }

    public void Dispose() => _listener.Close();

    public (Uri Address, string Token) CreateBox()
    {
        var id = NextId();
        var box = new Box(Convert.ToHexString(Guid.NewGuid().ToByteArray()), Channel.CreateUnbounded<(string, string?)>());
        _boxes[id] = box;
        return (new Uri(BaseAddress, "box/" + id), box.Token);
    }

    public void Put(Uri box, string message, string? externalId = null)
        => _boxes[box.Segments[^1]].Messages.Writer.TryWrite((message, externalId));

    public Uri AddLocation(string message)
    {
        var id = NextId();
        _locations[id] = message;
        return new Uri(BaseAddress, "location/" + id);
    }

    private string NextId() => Interlocked.Increment(ref _next).ToString();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
            _ = Handle(context);
        }
    }

    private async Task Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        var path = request.Url!.AbsolutePath.Trim('/').Split('/');
        try
        {
            switch (request.HttpMethod, path[0], path.Length)
            {
                case ("GET", "box", 2):
                    await Poll(path[1], request, response);
                    break;
                case ("GET", "location", 2):
                    await FetchLocation(path[1], response);
                    break;
                case ("POST", "reply", 2):
                    await TakeReply(path[1], request, response);
                    break;
                case ("POST", "permanent", 1):
                    await GivePermanentBox(request, response);
                    break;
                default:
                    response.StatusCode = 404;
                    break;
            }
        }
        finally
        {
            response.Close();
        }
    }

    private async Task Poll(string id, HttpListenerRequest request, HttpListenerResponse response)
    {
        if (!_boxes.TryGetValue(id, out var box))
        {
            response.StatusCode = 404;
            return;
        }
        if (request.Headers["X-Access-Token"] != box.Token)
        {
            response.StatusCode = 403;
            return;
        }

        var asked = uint.TryParse(request.Headers["X-Wait"], out var seconds) ? TimeSpan.FromSeconds(seconds) : TimeSpan.Zero;
        using var wait = new CancellationTokenSource(asked < MaxWait ? asked : MaxWait);
        try
        {
            var (message, externalId) = await box.Messages.Reader.ReadAsync(wait.Token);
            await SendMessage(response, message, externalId);
        }
        catch (OperationCanceledException)
        {
            response.StatusCode = 304;
        }
    }

    private async Task FetchLocation(string id, HttpListenerResponse response)
    {
        if (!_locations.TryGetValue(id, out var message))
        {
            response.StatusCode = 404;
        }
        else if (message == null || !_locations.TryUpdate(id, null, message))
        {
            response.StatusCode = 410;
        }
        else
        {
            await SendMessage(response, message, null);
        }
    }

    private async Task SendMessage(HttpListenerResponse response, string message, string? externalId)
    {
        var replyId = NextId();
        _replyAddresses[replyId] = true;
        response.Headers["X-Reply-To"] = new Uri(BaseAddress, "reply/" + replyId).ToString();
        if (externalId != null)
        {
            response.Headers["X-External-Id"] = externalId;
        }
        response.ContentType = "text/event-stream";
        var data = string.Concat(message.Split('\n').Select(line => "data: " + line + "\n")) + "\n";
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(data));
    }

    /// <summary>
    /// Each reply address takes one reply, a JSON object with a numeric "resultcode".
    /// </summary>
    private async Task TakeReply(string id, HttpListenerRequest request, HttpListenerResponse response)
    {
        var body = await new StreamReader(request.InputStream).ReadToEndAsync();
        if (!IsReply(body))
        {
            response.StatusCode = 400;
        }
        else if (!_replyAddresses.TryRemove(id, out _))
        {
            response.StatusCode = 410;
        }
        else
        {
            Replies.Enqueue(new Reply(request.Url!, body, request.Headers["X-In-Reply-To"]));
        }
    }

    private static bool IsReply(string body)
    {
        try
        {
            using var json = JsonDocument.Parse(body);
            return json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("resultcode", out var code) && code.ValueKind == JsonValueKind.Number;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private async Task GivePermanentBox(HttpListenerRequest request, HttpListenerResponse response)
    {
        string? profileId = null;
        try
        {
            using var json = JsonDocument.Parse(await new StreamReader(request.InputStream).ReadToEndAsync());
            profileId = json.RootElement.TryGetProperty("profileid", out var p) ? p.GetString() : null;
        }
        catch (JsonException)
        {
        }
        if (string.IsNullOrEmpty(profileId))
        {
            response.StatusCode = 400;
            return;
        }

        lock (_permanentBoxes)
        {
            if (!_permanentBoxes.TryGetValue(profileId, out var boxId))
            {
                boxId = CreateBox().Address.Segments[^1];
                _permanentBoxes[profileId] = boxId;
            }
            response.Headers["X-Locations"] = new Uri(BaseAddress, "box/" + boxId).ToString();
            response.Headers["X-Access-Token"] = _boxes[boxId].Token;
        }
    }
}
