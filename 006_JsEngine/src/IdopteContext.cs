using System;
using System.Linq;
using System.Net.Http.Headers;
using Jint;
using Jint.Native;
using Newtonsoft.Json.Linq;

namespace JsEngine
{
    /// <summary>
    /// Exposes SCWS_ functions to scripts. Each one blocks until its async wrapper call finishes.
    /// </summary>
    public class IdopteContext
    {
        private readonly IdopteWrapper wrapper = new IdopteWrapper();

        public JsValue SCWS_FindServiceEx(object webappcert, string origin)
        {
            string[] webAppCerts;
            // Scripts may pass one certificate string or an array. The array arrives as object[],
            // and any non-string element makes the cast throw.
            if (webappcert is string) {
                webAppCerts = new string[] { webappcert as string };
            } else if (webappcert is object[]) {
                webAppCerts = (webappcert as object[]).Cast<string>().ToArray();
            } else {
                throw new Exception("Unknown WebAppCert: " + webappcert.GetType());
            }
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException.
            var serviceId = wrapper.FindService(webAppCerts, origin).GetAwaiter().GetResult();
            return ExtraJsFunctions.ToUint8Array(serviceId);
        }

        public void SCWS_CreateEnvironmentEx(JsValue signature)
        {
            wrapper.CreateEnvironmentAsync(signature.AsUint8Array()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A header with one value becomes a plain string, and one with several becomes a JSON
        /// array.
        /// </summary>
        private static JObject HttpHeadersToJObject(HttpHeaders headers)
        {
            JObject res = new JObject();
            foreach (var header in headers)
            {
                if (header.Value.Count() == 1)
                {
                    res.Add(header.Key, header.Value.First());
                }
                else
                {
                    res.Add(header.Key, new JArray(header.Value));
                }
            }
            return res;
        }

        /// <summary>
        /// Null gives no headers. Each value must be a string or an array of strings; any other
        /// JSON type throws.
        /// </summary>
        private static System.Collections.Generic.IDictionary<string, string[]> JObjectToHttpHeaders(object headers)
        {
            // we finally fallback to string[] to be most compatible with different node webcrypto implementations
            var res = new System.Collections.Generic.Dictionary<string, string[]>();
            if (headers == null) {
                return res;
            }
            var headersObj = JObject.FromObject(headers);
            foreach (var header in headersObj)
            {
                if (header.Value is JArray)
                {
                    res.Add(header.Key, header.Value.ToObject<System.Collections.Generic.List<string>>().ToArray());
                } else if (header.Value.Type == JTokenType.String)
                {
                    res.Add(header.Key, new string[] { (string)header.Value });
                }
                else
                {
                    throw new Exception("Can not handle JTokenType: " + header.Value.Type);
                }
            }
            return res;
        }

        public JObject SCWS_HttpPostEx(String url, JsValue data, object extraHeadersJson)
        {
            var extraHeaders = JObjectToHttpHeaders(extraHeadersJson);
            var res = wrapper.HttpPostExAsync(url, data.AsUint8Array(), extraHeaders).GetAwaiter().GetResult();
            var status = res.status;
            var body = res.body;
            var headers = res.headers;
            JObject jsObj = new JObject();
            jsObj.Add("status", (int)status);
            // The body goes to scripts as a JSON array of byte numbers.
            jsObj.Add("body", JArray.FromObject(body.ToList()));
            jsObj.Add("headers", HttpHeadersToJObject(headers));
            return jsObj;
        }

        public JToken SCWS_HttpGetEx(String url)
        {
            var res = wrapper.HttpGetEx(url).GetAwaiter().GetResult();
            var status = res.status;
            var body = res.body;
            var headers = res.headers;
            JObject jsObj = new JObject();
            jsObj.Add("status", (int)status);
            jsObj.Add("body", JArray.FromObject(body.ToList()));
            jsObj.Add("headers", HttpHeadersToJObject(headers));
            return jsObj;
        }

        internal void SetupJSEngine(Engine engine)
        {
            // Every method whose name starts with SCWS_, private ones included, becomes a script
            // global under that name. Renaming a method changes the script API.
            GetType().GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public).Where(method => method.Name.StartsWith("SCWS_")).ToList().ForEach(method => engine.SetMethod(method, this));
        }
    }
}
