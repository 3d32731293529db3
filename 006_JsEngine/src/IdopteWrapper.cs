using System;
using System.Linq;
using System.Net.Http;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Text;
using Helpers;
using Logger;
using Newtonsoft.Json.Linq;

namespace JsEngine
{
    /// <summary>
    /// Holds per-session state. FindService sets BaseUrl and Origin, and CreateEnvironmentAsync
    /// sets envId. Later calls build their URLs and headers from these, so FindService has to
    /// succeed first.
    /// </summary>
    public class IdopteWrapper
    {
        private const int RestServicePort = 41231;
        // we use the isolated loopback address to bundle almost all traffic
        private static readonly string host = IPAddress.Loopback.ToString();
        private readonly HttpClient client = new HttpClient();
        
        private string envId;

        private string BaseUrl { get; set; }
        private string Origin { get; set; }

        public async Task<byte[]> FindService(string[] webAppCerts, string origin)
        {
            Origin = origin;
            foreach (var basePorts in Enumerable.Range(0, 10))
            {
                foreach (var protocol in new string[] { "http", "https" })
                {
                    foreach (var webAppCert in webAppCerts)
                    {
                        // Tries ten port pairs: http on the even offset and https one above it.
                        // With basePorts 2, that is 41251 for http and 41252 for https.
                        int port = RestServicePort + basePorts * 10 + (protocol == "https" ? 1 : 0);
                        // The first successful attempt returns with BaseUrl still pointing at the
                        // endpoint that answered.
                        BaseUrl = $"{protocol}://{host}:{port}/";
                        var cert = EncodeURIComponent(webAppCert);
                        Log.Info("Try base URL: " + BaseUrl + " with cert: " + webAppCert);
                        var url = $"dyn/get_challenge?token=" + cert;
                        try
                        {
                            var (status, body, _) = await HttpGetEx(url);
                            return ByteConverters.HexToBytes((string)ParseRawHttpResult(status, body));
                        }
                        catch (Exception e) {
                            Log.Warn($"Exception message: {e.Message}");
                            // in case we fail, we get a "Not found" in 'body'
                        }
                    }
                }
            }
            // Reached only after all 20 endpoints have failed for every certificate.
            throw new Exception("failed to acquire challenge from SCWS");
        }

        public async Task CreateEnvironmentAsync(byte[] signature)
        {
            var sig_hex = ByteConverters.BytesToHex(signature);
            var url = $"dyn/create_env?sig=" + sig_hex;
            var (status, body, _) = await HttpGetEx(url);
            JToken json = ParseRawHttpResult(status, body);
            // From here on, PimpMyUrl adds this id to every request.
            envId = json["envId"].ToString();
        }

        public async Task<(HttpStatusCode status, byte[] body, HttpResponseHeaders headers)> HttpPostExAsync(string url, byte[] body, IDictionary<string, string[]> extraHeaders)
        {
            url = PimpMyUrl(url);
            Log.Debug("Call HttpPostEx with: " + url);
            using (var content = new ByteArrayContent(body))
            {
                content.Headers.Add("Origin", Origin);
                foreach (var header in extraHeaders)
                {
                    content.Headers.Add(header.Key, header.Value);
                }
                PrintHttpHeaders(content.Headers);
                using (var response = await client.PostAsync(url, content))
                {
                    var data = await response.Content.ReadAsByteArrayAsync();
                    Log.Debug("Status: " + response.StatusCode + " Data: " + ByteConverters.BytesToHex(data));
                    return (response.StatusCode, data, response.Headers);
                }
            }
        }
        public async Task<(HttpStatusCode status, byte[] body, HttpResponseHeaders headers)> HttpGetEx(string url)
        {
            url = PimpMyUrl(url);
            Log.Debug("Call HttpGetEx with: " + url);

            using (var httpRequest = new HttpRequestMessage(HttpMethod.Get, url))
            {
                httpRequest.Headers.Add("Origin", Origin);
                using (var response = await client.SendAsync(httpRequest))
                {
                    var data = await response.Content.ReadAsByteArrayAsync();
                    Log.Debug("Status: " + response.StatusCode + " Data: " + ByteConverters.BytesToHex(data));
                    return (response.StatusCode, data, response.Headers);
                }
            }
        }
        /// <summary>
        /// Anything but 200 throws. The body must be UTF-8 JSON.
        /// </summary>
        static JToken ParseRawHttpResult(HttpStatusCode status, byte[] body)
        {
            if (status != HttpStatusCode.OK)
            {
                throw new Exception("Http Call failed with code: " + status);
            }
            return JToken.Parse(Encoding.UTF8.GetString(body));
        }
        public static void PrintHttpHeaders(HttpHeaders headers)
        {
            Log.Debug("HttpHeaders:");
            foreach (var header in headers)
            {
                if (header.Value.Count() == 1)
                {
                    Log.Debug("- " + header.Key + ": " + header.Value.First());
                }
                else
                {
                    Log.Debug("- " + header.Key + ": [" + String.Join(", ", header.Value) + "]");
                }
            }
        }

        private string PimpMyUrl(string url)
        {
            if (envId != null)
            {
                // A URL of "dyn/x?a=1" becomes "dyn/x?a=1&env=<id>", and one of "dyn/x" becomes
                // "dyn/x?env=<id>".
                url = url + (url.Contains("?") ? "&" : "?") + "env=" + envId;
            }
            // URLs are relative to BaseUrl, which ends with '/'.
            return BaseUrl + url;
        }

        // Inspired from: https://stackoverflow.com/a/15789378
        public static string EncodeURIComponent(string val)
        {
            // Un-escapes !'()*~ again, so the output matches JavaScript's encodeURIComponent for
            // those characters.
            return Uri.EscapeDataString(val)
                .Replace("\\+", "%20")
                .Replace("%21", "!")
                .Replace("%27", "'")
                .Replace("%28", "(")
                .Replace("%29", ")")
                .Replace("%7E", "~")
                .Replace("%2A", "*");
        }
    }
}
