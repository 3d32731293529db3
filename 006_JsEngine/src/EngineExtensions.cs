using System;
using System.Linq;

namespace JsEngine
{
    public static class EngineExtensions
    {
        /// <summary>
        /// Builds a Func type when the method returns a value, with the return type as the last
        /// generic argument, and an Action type otherwise.
        /// </summary>
        public static Delegate CreateDelegate(System.Reflection.MethodInfo methodInfo, object target)
        {
            bool masterHasReturn = !methodInfo.ReturnType.Equals(typeof(void));

            Func<Type[], Type> getType;
            var types = methodInfo.GetParameters().Select(p => p.ParameterType);

            if (masterHasReturn)
            {
                getType = System.Linq.Expressions.Expression.GetFuncType;
                types = types.Concat(new[] { methodInfo.ReturnType });
            }
            else
            {
                getType = System.Linq.Expressions.Expression.GetActionType;
            }

            if (methodInfo.IsStatic)
            {
                return Delegate.CreateDelegate(getType(types.ToArray()), methodInfo);
            }

            // Instance methods bind by name on target, so an overloaded name can be ambiguous
            // here.
            return Delegate.CreateDelegate(getType(types.ToArray()), target, methodInfo.Name);
        }

        public static Jint.Engine SetMethod(this Jint.Engine engine, System.Reflection.MethodInfo me, object target)
        {
            var @delegate = CreateDelegate(me, target);
            return engine.SetMethod(@delegate);
        }
        /// <summary>
        /// Scripts see the function under its C# method name, so a lambda would get a generated
        /// name instead.
        /// </summary>
        public static Jint.Engine SetMethod(this Jint.Engine engine, Delegate func)
        {
            return engine.SetValue(func.Method.Name, func);
        }
        /// <summary>
        /// The bytes as a Uint8Array of the engine whose script is running.
        /// </summary>
        public static Jint.Native.JsValue ToUint8Array(this byte[] bytes)
        {
            return ExtraJsFunctions.ToUint8Array(bytes);
        }
        public static Jint.Engine SetEnum(this Jint.Engine engine, Type e)
        {
            return engine.SetValue(e.Name, e);
        }

        /// <summary>
        /// Each enum member becomes a global holding its value as uint, under every name it has
        /// (CKM_EC_KEY_PAIR_GEN as well as CKM_ECDSA_KEY_PAIR_GEN), whatever the enum's underlying
        /// type; a value that does not fit in uint throws on the conversion.
        /// </summary>
        public static Jint.Engine SetEnumAsFields(this Jint.Engine engine, Type e)
        {
            foreach (var name in Enum.GetNames(e))
            {
                // Members of different enums that share a name overwrite each other's global.
                engine.SetValue(name, Convert.ToUInt32(Enum.Parse(e, name)));
            }

            return engine;
        }
    }
}
