using System;
using System.Linq;
using Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServiceApi;

namespace Fenbebex
{
    public abstract class Message : IMessageRespondInfo
    {
        readonly CommonParams           commonParams;

        protected Message(CommonParams commonParams)
        {
            this.commonParams = commonParams;
        }

        /// <summary>
        /// If true the service will terminate right after the responses has been sent back.
        /// </summary>
        public bool QuitAfter => commonParams.QuitAfter;
        public TimeSpan QuitAfterDelayTime => commonParams.QuitAfterDelayTime;

        /// <summary>
        /// The URI where the response should be sent. This field may be null
        /// if the message came from an origin that does not support responses.
        /// </summary>
        public Uri ReplyTo => commonParams.ReplyTo;

        /// <summary>
        /// The URI to the location where the request message came from. If the original
        /// request was empty then this field will be null.
        /// </summary>
        public Uri MessageSource => commonParams.MessageSource;

        public string? ExternalId { get; internal set; }

        /// <summary>
        /// A missing field with no default throws; a present field of any JSON type is returned as
        /// its string form.
        /// </summary>
        internal static string GetString(JObject dict, string field, string def = null)
        {
            return Get<JToken>(dict, field, def == null ? null : JToken.FromObject(def)).ToString();
        }

        /// <summary>
        /// Only a value of the requested JToken type counts; a value of the wrong type is handled
        /// like a missing one.
        /// </summary>
        internal static PropType Get<PropType>(JObject dict, string field, PropType def = null)
            where PropType : class
        {
            if (dict[field] is PropType t)
                return t;
            if (def != null)
                return def;
            throw new ServiceApiException(ErrorDetail.UnexpectedMessageParam, "Missing or invalid field: " + field);
        }

        /// <summary>
        /// Constructs and returns an <see cref="Message"/> object that represents
        /// the given the JSON message. If any fields are missing or invalid an exception is thrown.
        /// </summary>
	    public static Message Parse(string packedMessage, Uri replyToUrl, Uri messageLocation)
        {
            var message = JsonConvert.DeserializeObject<JObject>(packedMessage);

            // "command" must be a scalar; an object or array falls into the same missing-command
            // error.
            if (!(message["command"] is JValue command))
                throw new ArgumentException("Message do not contain 'command'");
            Log.Info($"Starting to parse command {command}");
            if (!(message["params"] is JObject parameters))
                throw new ArgumentException("Message do not contain 'params'");
            // "externalTag" is optional; when it is missing, CommonParams keeps its defaults.
            var externalTags = message["externalTag"]?.ToString();
            var commonParams = new CommonParams(externalTags, replyToUrl, messageLocation);
            // Command names are matched case-sensitively; scon, exec and econ share a single
            // message type and differ by CommandType.
            switch (command.ToString())
            {
                case "auth": return new AuthMessage(parameters, commonParams);
                case "sign": return new SignMessage(parameters, commonParams);
                case "prov": return new NewProfileProvMessage(parameters, commonParams);
                case "gkey": return new RenewKeysProvMessage(parameters, commonParams);
                case "cert": return new ImportCertMessage(parameters, commonParams);
                case "spin": return new SpinMessage(parameters, commonParams);
                case "epin": return new EpinMessage(parameters, commonParams);
                case "ping": return new PingMessage(parameters, commonParams);
                case "dele": return new DeleteMessage(parameters, commonParams);
                case "scon": return new PEncodeMessage(parameters, commonParams, PEncodeMessage.CommandType.Start);
                case "exec": return new PEncodeMessage(parameters, commonParams, PEncodeMessage.CommandType.Execute);
                case "econ": return new PEncodeMessage(parameters, commonParams, PEncodeMessage.CommandType.End);
                default: throw new ArgumentException($"Unrecognized command: {command}");
            }
        }
    }

    /// <summary>
    /// Mostly external tags as a strongly typed container.
    /// </summary>
    public readonly struct CommonParams
    {
        const string QuitAfterTag = "quitafter";

        /// <summary>
        /// If true the service should terminate after all responses has been sent back.
        /// </summary>
        public bool QuitAfter { get; }
        public TimeSpan QuitAfterDelayTime { get; }

        public Uri ReplyTo { get; }
        public Uri MessageSource { get; }

        /// <summary>
        /// Tags are separated by commas, and a backslash-escaped comma stays inside a tag.
        /// </summary>
        public CommonParams(string externalTag, Uri replyToUrl, Uri messageLocation)
        {
            QuitAfter = false;
            QuitAfterDelayTime = TimeSpan.Zero;
            ReplyTo = replyToUrl;
            MessageSource = messageLocation;

            // Reply and source URIs are set before this early return, so they are kept even when
            // no tags are given.
            if (externalTag == null) return;

            Log.Info("Listing external tags: " + externalTag);
            // Escaped commas are swapped for a placeholder before splitting and restored
            // afterwards, so "a\,b,c" yields "a,b" and "c".
            var splitWithEscapedComma = externalTag.Replace("\\,", "~!~").Split(',');
            foreach (var et in splitWithEscapedComma.Select(x => x.Replace("~!~", ",")))
            {
                // Deprecated tags must match exactly and are only logged.
                switch (et)
                {
                    case "pinresetbuttondisabled":
                        Log.Error("External tag pinresetbuttondisabled is deprecated");
                        break;
                    case "WipePinAfterOperation":
                        Log.Error("External tag WipePinAfterOperation is deprecated");
                        break;
                    case "WipeCertStoreAfterOperation":
                        Log.Error("External tag WipeCertStoreAfterOperation is deprecated");
                        break;

                    default: // upper and lower case both allowed for passing external tags that can not be deprecated
                        // Any tag starting with "quitafter" in any case matches, including
                        // "quitafter" on its own, which sets no delay.
                        if (et.ToLower().StartsWith(QuitAfterTag))
                        {
                            QuitAfter = true;
                            QuitAfterDelayTime = ParseQuitAfter(et);
                        }
                        else if (et.ToLower().StartsWith("congratsmessage"))
                        {
                            Log.Error("External tag congratsmessage is deprecated");
                        }
                        break;
                }
            }
        }
        private static TimeSpan ParseQuitAfter(string tag)
        {
            var quitAfterTag = QuitAfterTag + "=";
            // The value starts after "quitafter=", regardless of which character actually sits at
            // that position.
            int idx = quitAfterTag.Length;
            string strValue = idx < tag.Length ? tag[idx..] : null;
            // Milliseconds; "quitafter=1500" gives a delay of 1.5 s, and a missing or non-numeric
            // value gives zero.
            return strValue != null && int.TryParse(strValue, out int val) 
                ? TimeSpan.FromMilliseconds(val) 
                : TimeSpan.Zero;
        }
    }
}
