/*
 * Defines the global helpers a Jint script sees: console logging routed to Logger with a JS|
 * prefix, conversions between Uint8Arrays and hex, base64, UTF-8 text and marshalled structs, and
 * dialog prompts backed by Commands. Byte results are built through ToUint8Array in the engine
 * held in the thread-static Current, so these helpers work only on a thread where Current has been
 * set. Dialog helpers log their arguments through LogEntry and their results through LogExit.
 * SetupJSEngine registers each helper under its C# method name and the three local enums under
 * their type names.
 */
using Helpers;
using Jint;
using Jint.Native;
using Jint.Native.TypedArray;
using Jint.Runtime.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace JsEngine
{
    public class ExtraJsFunctions
    {
        /// <summary>
        /// Registered as the global console object (the type name lowercased), so console.log and
        /// the other members each take one argument and log its string form at the matching level.
        /// </summary>
        private static class Console
        {
            public static void log(JsValue obj)
            {
                Logger.Log.Info("JS|" + obj.ToString());
            }

            public static void error(JsValue obj)
            {
                Logger.Log.Error("JS|" + obj.ToString());
            }

            public static void warn(JsValue obj)
            {
                Logger.Log.Warn("JS|" + obj.ToString());
            }

            public static void debug(JsValue obj)
            {
                Logger.Log.Debug("JS|" + obj.ToString());
            }

            public static void trace(JsValue obj)
            {
                Logger.Log.Trace("JS|" + obj.ToString());
            }
        }

        private static string BytesToHex(JsValue bytes)
        {
            return ByteConverters.BytesToHex(bytes.AsUint8Array());
        }

        private static JsValue HexToBytes(string hexString)
        {
            return ToUint8Array(ByteConverters.HexToBytes(hexString));
        }

        private static string BytesToBase64(JsValue bytes)
        {
            return Convert.ToBase64String(bytes.AsUint8Array());
        }

        private static JsValue Base64ToBytes(string base64data)
        {
            byte[] data = Convert.FromBase64String(base64data);
            return ToUint8Array(data);
        }

        private static string BytesToUTF8(JsValue bytes)
        {
            return Encoding.UTF8.GetString(bytes.AsUint8Array());
        }

        private static JsValue UTF8ToBytes(string utf8data)
        {
            return ToUint8Array(Encoding.UTF8.GetBytes(utf8data));
        }

        private static JsValue CastToBytes(object data)
        {
            return ToUint8Array(ByteConverters.CastToBytes(data));
        }

        /// <summary>
        /// Scripts pass the struct types that SetValue exposed (CONTAINER_MAP_RECORD, ...), which
        /// reach C# as Jint TypeReferences.
        /// </summary>
        private static object CastToStruct(JsValue data, TypeReference type)
        {
            return ByteConverters.CastToStruct(data.AsUint8Array(), type.ReferenceType);
        }

        private static int StructByteLength(TypeReference type)
        {
            return ByteConverters.StructByteLength(type.ReferenceType);
        }

        private static JsValue CastStructArrayToBytes(object[] data)
        {
            // Each struct is marshalled separately and the resulting byte arrays are concatenated
            // in order.
            return ToUint8Array(ByteConverters.Combine(data.Select(ByteConverters.CastToBytes).ToArray()));
        }

        private static object[] CastBytesToStructArray(JsValue data, TypeReference typeReference)
        {
            var type = typeReference.ReferenceType;
            var bytes = data.AsUint8Array();

            int len = ByteConverters.StructByteLength(type);
            // The byte length must be a whole multiple of the struct size; for a 12-byte struct,
            // 36 bytes yield three structs and 40 bytes throw.
            if (bytes.Length % len != 0)
            {
                throw new Exception("Data length " + bytes.Length + " do not mach length of struct " + type.Name + " that have length " + len);
            }

            return ByteConverters.Split(bytes, len).Select(x => ByteConverters.CastToStruct(x, type)).ToArray();
        }

        /// <summary>
        /// The engine whose script runs on this thread; JsEngine.RunScript sets it.
        /// </summary>
        [ThreadStatic]
        internal static Engine Current;

        /// <summary>
        /// Builds the Uint8Array in the engine the script runs in, so it is one of that script's
        /// Uint8Arrays.
        /// </summary>
        public static JsValue ToUint8Array(byte[] bytes)
        {
            // Current is null on a thread where no script has been started, so calling this there
            // throws a NullReferenceException.
            return Current.Intrinsics.Uint8Array.Construct(bytes);
        }

        /// <summary>
        /// These enums exist so scripts can pass and compare MessageBox arguments and results by
        /// name; MessageBox ignores the button and icon arguments, so each enum has just the member
        /// scripts pass.
        /// </summary>
        private enum MessageBoxButtons
        {
            OKCancel = 0,
        }

        private enum MessageBoxIcon
        {
            Error = 0,
        }

        private enum DialogResult
        {
            OK = 0,
            Cancel = 1,
        }

        public struct ListboxResult
        {
            public bool Accepted;
            public object Value;
        }

        private static ListboxResult Listbox(string title, string caption, JsValue values)
        {
            LogEntry(MyName(), title, caption, values?.ToString());

            // A non-array argument returns Accepted false without showing the dialog.
            if (values.IsArray() == false)
            {
                return LogExit(new ListboxResult { Accepted = false, Value = null });
            }

            List<(string text, object value)> cool = new List<(string text, object value)>();
            {
                dynamic temp = values.ToObject();

                // Each entry is either a plain string, which serves as both text and value, or an
                // object with text and value members; any other entry makes the dynamic binding
                // throw and is skipped.
                foreach (dynamic entry in temp)
                {
                    if (entry is string)
                    {
                        cool.Add(((string)entry, entry));
                        continue;
                    }
                    try
                    {
                        cool.Add(((string)entry.text, entry.value));
                    }
                    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                    {
                    }
                }
            }

            // The caption is passed as the default entry of the combo box.
            string t = Commands.GetCombobox(title, cool.Select(x => x.text).ToArray(), caption);

            // Value is the value of the entry whose text was chosen (the first, when texts repeat),
            // and an empty selection counts as not accepted.
            return LogExit(new ListboxResult { Accepted = !string.IsNullOrEmpty(t), Value = cool.FirstOrDefault(x => x.text == t).value });
        }

        private static string[] PasswordEntry(string title, string[] descriptions)
        {
            LogEntry(MyName(), title, descriptions);

            // More than three descriptions throw before any dialog appears.
            if (descriptions.Length > 3)
            {
                throw new Exception(string.Format("Can can max handle 3 input feilds. Got  {0}", descriptions.Length));
            }

            var rv = Commands.GetPasswords(title, descriptions);

            // Only the count of entered values is logged, not the values themselves; it logs null
            // when the dialog was not confirmed.
            LogExit(rv?.Length);
            return rv;
        }

        private static DialogResult MessageBox(string text, string caption, MessageBoxButtons _, MessageBoxIcon __)
        {
            LogEntry(MyName(), text, caption);
            // Only OK and Cancel are ever returned, mapped from the boolean of DisplayMessageBox.
            return LogExit(Commands.DisplayMessageBox(text, caption) ? DialogResult.OK : DialogResult.Cancel);
        }

        private static string B64encode(string utf8Input)
        {
            LogEntry(MyName());
            return Convert.ToBase64String(Net.Pkcs11Interop.Common.ConvertUtils.Utf8StringToBytes(utf8Input));
        }

        /// <summary>
        /// The argument is ignored; the result reflects this process's bitness, 64 for a 64-bit
        /// process.
        /// </summary>
        private static int DetectBinaryPlatform(string _)
        {
            return LogExit(Environment.Is64BitProcess ? 64 : 32);
        }

        private static void RunAs32b()
        {
            Logger.Log.Info("Called RunAs32b");
        }

        public static string MyName([CallerMemberName] string methodName = "")
        {
            return methodName;
        }

        /// <summary>
        /// Null prints as null and arrays recurse into bracketed lists, so an object[] holding 1
        /// and {2,3} logs as [1,[2,3]]; other values are returned for string.Join to format.
        /// </summary>
        private static object StringifyObject(object x)
        {
            return x == null
                ? "null"
                : x is Array array
                ? "[" + Stringify(array.Cast<object>()) + "]"
                : x;
        }

        private static string Stringify(IEnumerable<object> values)
        {
            return string.Join(",", values.Select(StringifyObject));
        }

        /// <summary>
        /// Callers pass MyName(), which the compiler fills with the calling method's name, giving
        /// lines such as Entering PasswordEntry(title,[a,b]).
        /// </summary>
        public static void LogEntry(string methodName, params object[] parameters)
        {
            Logger.Log.Info(new StringBuilder($"Entering {methodName}({Stringify(parameters)})").ToString());
        }

        /// <summary>
        /// Returns its argument unchanged so callers can wrap return expressions; the compiler
        /// fills methodName with the caller's name.
        /// </summary>
        public static T LogExit<T>(T rv, [CallerMemberName] string methodName = "")
        {
            Logger.Log.Info($"{methodName}() returns {StringifyObject(rv)}");
            return rv;
        }

        public static byte[] Safe64Convert(string text)
        {
            // Null passes through as null instead of reaching Convert.FromBase64String, which
            // would throw.
            if (text == null)
            {
                return null;
            }
            return Convert.FromBase64String(text);
        }

        internal static void SetupJSEngine(Engine engine)
        {
            // Each helper becomes a global under its method name, such as HexToBytes, and each
            // enum under its type name, so scripts write MessageBox(text, caption,
            // MessageBoxButtons.OKCancel, MessageBoxIcon.Error).
            engine.SetValue(typeof(Console).Name.ToLower(), typeof(Console))
                .SetMethod(new Func<string, JsValue>(HexToBytes))
                .SetMethod(new Func<JsValue, string>(BytesToHex))
                .SetMethod(new Func<JsValue, string>(BytesToBase64))
                .SetMethod(new Func<string, JsValue>(Base64ToBytes))
                .SetMethod(new Func<JsValue, string>(BytesToUTF8))
                .SetMethod(new Func<string, JsValue>(UTF8ToBytes))
                .SetMethod(new Func<object, JsValue>(CastToBytes))
                .SetMethod(new Func<JsValue, TypeReference, object>(CastToStruct))
                .SetMethod(new Func<TypeReference, int>(StructByteLength))
                .SetMethod(new Func<JsValue, TypeReference, object[]>(CastBytesToStructArray))
                .SetMethod(new Func<object[], JsValue>(CastStructArrayToBytes))
                .SetMethod(new Func<string, string>(B64encode))
                .SetMethod(new Func<string, int>(DetectBinaryPlatform))
                .SetMethod(new Action(RunAs32b))
                .SetMethod(new Func<string, string, JsValue, ListboxResult>(Listbox))
                .SetMethod(new Func<string, string[], string[]>(PasswordEntry))
                .SetMethod(new Func<string, string, MessageBoxButtons, MessageBoxIcon, DialogResult>(MessageBox))
                .SetEnum(typeof(DialogResult))
                .SetEnum(typeof(MessageBoxButtons))
                .SetEnum(typeof(MessageBoxIcon));
        }
    }
}
