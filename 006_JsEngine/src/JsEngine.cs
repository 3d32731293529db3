using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Permissions;
using Helpers;
using Jint;
using Jint.Native;
using Jint.Runtime;
using Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsEngine
{
    /// <summary>
    /// One Jint engine with every context's functions registered as globals. Scripts can read
    /// APILevel.
    /// </summary>
    public class JsEngine : IDisposable
    {
        public const int APILevel = 4;
        private readonly Engine engine;
        private readonly MiniDriverContext miniDriver;
        private readonly Pkcs11Context pkcs11;
        private readonly SmartCardContext sCard;

        public JsEngine()
        {
            engine = new Engine(options =>
            {
                // Returning true logs the CLR exception and turns it into a JavaScript error that
                // scripts can catch.
                options.CatchClrExceptions(ex => {
                    Log.Info("Internal exception");
                    Log.Info($"- Type: {ex.GetType().Name}");
                    Log.Info($"- Message: {ex.Message}");
                    Log.Info($"- StackTrace: {ex.StackTrace}");
                    return true;
                });
            })
            .SetValue("APILevel", APILevel);
            miniDriver = new MiniDriverContext();
            pkcs11 = new Pkcs11Context();
            sCard = new SmartCardContext();
            miniDriver.SetupJSEngine(engine);
            pkcs11.SetupJSEngine(engine);
            sCard.SetupJSEngine(engine);
            // These contexts are not kept as fields, so Dispose never reaches them.
            new IdopteContext().SetupJSEngine(engine);
            new CryptoContext().SetupJSEngine(engine);
            ExtraJsFunctions.SetupJSEngine(engine);
        }

        // Destructor
        ~JsEngine()
        {
            // Call Dispose with false.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        //overloads Dispose, so we can pass a argument to it during destructor call
        protected virtual void Dispose(bool disposing)
        {
            // Each context is disposed in its own try, so a failure in one does not skip the
            // others. Errors are swallowed.
            try
            {
                pkcs11.Dispose();
            }
            catch { }
            try
            {
                sCard.Dispose();
            }
            catch { }
            try
            {
                miniDriver.Dispose();
            }
            catch { }
        }

        public JsValue RunScript(string script)
        {
            try
            {
                ExtraJsFunctions.Current = engine;
                return engine.Evaluate(script);
            }
            catch (JavaScriptException e)
            {
                // Rewraps the error so callers get the JavaScript error text and its JavaScript
                // stack trace.
                throw new JsException(e);
            }
        }

        public string RunScriptSerialize(string script)
        {
            JsValue result = RunScript(script);
            // ToObject turns a Uint8Array into an object that serializes as "{}". In that case the
            // bytes are serialized directly instead.
            string serialized = JsonConvert.SerializeObject(result.ToObject());
            // Systemlibraries like Jint convert Type Uint8Array into Object
            // To restore Uint8Array during serialisation, we check whether the result is one
            if (serialized == "{}" && result.IsUint8Array())
            {
                serialized = JsonConvert.SerializeObject(result.AsUint8Array());
            }
            return serialized;
        }

        /// <summary>
        /// Names of the globals that JsEngine adds: everything on its global object minus what a
        /// bare Jint engine already has.
        /// </summary>
        public static string[] GetApiNames()
        {
            var osGetOwnProp = "return Object.getOwnPropertyNames(this);";
            using (var raw = new Engine())
            {
                var rawNames = raw.Evaluate(osGetOwnProp).ToObject() as object[] ?? new object[] { };
                var namesSet = rawNames.Cast<string>();
                using (var engine = new JsEngine())
                {
                    var names = engine.RunScript(osGetOwnProp).ToObject() as object[] ?? new object[] { };
                    return names
                        .Cast<string>()
                        .Except(namesSet)
                        .ToArray();
                }
            }
        }

        /// <summary>
        /// The name is embedded as a JSON string literal, so quotes in it cannot break the script.
        /// The result looks like {"type":"function"}, or {"type":"undefined"} for an unknown name.
        /// </summary>
        public static JObject GetApiInfo(string member)
        {
            var script = @"
                let objectName = " + JsonConvert.SerializeObject(member) + @"
                return JSON.stringify({
                    type: typeof this[objectName]
                })";
            using (var engine = new JsEngine())
            {
                return JObject.Parse(engine.RunScript(script).ToString());
            }
        }
    }

    [Serializable]
    public class JsException : Exception, ISerializable
    {
        private readonly string _message;
        private string _stackTrace;

        /// <summary>
        /// The exception message.
        /// </summary>
        public override string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// A stack trace indicating where in the JS this exception occurred.
        /// </summary>
        public override string StackTrace
        {
            get { return _stackTrace; }
        }

        public JsException(JavaScriptException ex)
        {
            _message = ex.Error + " (Perhaps there is more info in the log)";
            _stackTrace = ex.JavaScriptStackTrace;
        }

        [SecuritySafeCritical]
        protected JsException(SerializationInfo info, StreamingContext context)
        {
            _message = info.GetString("Message");
            _stackTrace = info.GetString("StackTrace");
        }
        #region ISerializable Members

        [SecurityCritical]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // We want to control the members of the ObjectData that we're creating,
            // to help implement Post-Link-Demand mitigation.  Therefore, we purposely
            // avoid calling the base implementation that propagates the data too.

            info.AddValue("ClassName", this.GetType().ToString(), typeof(string));
            info.AddValue("Message", this._message, typeof(string));
            info.AddValue("StackTrace", this._stackTrace, typeof(string));
        }

        #endregion
        #region Internal Functions

        public void AddToCallStack(string text)
        {
            // Appended as-is, with no separator added.
            _stackTrace += text;
        }

        #endregion
        #region Overrides

        public override string ToString()
        {
            return _message + Environment.NewLine + " CallStack: " + _stackTrace;
        }

        #endregion
    }
}
