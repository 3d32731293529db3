// Stand-in for Idopte's local service (SCWS), which the SCWS_* script functions reach over HTTP on
// 127.0.0.1, http on port 41231 + 10k and https one above (006's IdopteWrapper). It is no card
// middleware: it hands out a random challenge for a web-app certificate, opens an environment for
// a signature over it, and answers every other request of that environment with the body sent.
//   dotnet run --project stubs/IdopteService [port]
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace IdopteService;

public sealed class Service : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly HashSet<string> environments = new();
    private byte[]? challenge;

    public Service(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Serve();
    }

    public static void Main(string[] args)
    {
        using var service = new Service(args.Length > 0 ? int.Parse(args[0]) : 41231);
        Console.WriteLine("Idopte service stand-in listening; Enter ends it.");
        Console.ReadLine();
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            var request = context.Request;
            var body = new MemoryStream();
            await request.InputStream.CopyToAsync(body);
            var (status, answer) = Answer(request.Url!.AbsolutePath, request.QueryString, body.ToArray());
            context.Response.StatusCode = status;
            await context.Response.OutputStream.WriteAsync(answer);
            context.Response.Close();
        }
    }

    private (int, byte[]) Answer(string path, System.Collections.Specialized.NameValueCollection query, byte[] body)
    {
        lock (environments)
        {
            if (path == "/dyn/get_challenge" && !string.IsNullOrEmpty(query["token"]))
            {
                challenge = RandomNumberGenerator.GetBytes(32);
                return (200, Encoding.UTF8.GetBytes($"\"{Convert.ToHexString(challenge)}\""));
            }
            if (path == "/dyn/create_env" && challenge != null && query["sig"] is { Length: > 0 } sig)
            {
                var envId = Convert.ToHexString(SHA256.HashData([.. challenge, .. Convert.FromHexString(sig)]))[..16];
                environments.Add(envId);
                return (200, Encoding.UTF8.GetBytes($"{{\"envId\":\"{envId}\"}}"));
            }
            return query["env"] is string env && environments.Contains(env) ? (200, body) : (404, Encoding.UTF8.GetBytes("Not found"));
        }
    }

    public void Dispose() => listener.Close();
}
