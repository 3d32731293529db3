/*
 * Wraps a PKCS#11 library loaded through Pkcs11Interop and also opens the same library file as a
 * raw native library, so that extra exports can be bound by name. The constructor looks up each
 * extra export once and stores it in a readonly delegate field, leaving the field null when the
 * export cannot be loaded. Each public method checks its delegate first and throws Pkcs11Exception
 * with CKR_FUNCTION_NOT_SUPPORTED when it is null. Otherwise it passes a slot or session id
 * narrowed to uint, plus byte arrays with their lengths, and throws if the returned code is not
 * CKR_OK. Dispose releases both handles.
 */
using System;
using System.Runtime.InteropServices;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using NativeLibraryLoader;
using Logger;

namespace Pkcs11
{
    public sealed class Pkcs11Extended : IDisposable
    {
        /// <summary>
        /// Second handle on the same library file, used only to resolve exports; the delegate
        /// fields point into it and stop being usable once it is disposed.
        /// </summary>
        private readonly NativeLibrary pkcs11Dll;
        /// <summary>
        /// Exposed for standard operations; the ISession and ISlot arguments below are read only
        /// for their numeric ids.
        /// </summary>
        public readonly IPkcs11Library StandardPkcs11;

        public Pkcs11Extended(string libname)
        {
            Pkcs11InteropFactories factories = new Pkcs11InteropFactories();
            // The standard wrapper is loaded first, in multi-threaded mode, before the raw handle
            // is opened on the same name.
            StandardPkcs11 = factories.Pkcs11LibraryFactory.LoadPkcs11Library(factories, libname, AppType.MultiThreaded);
            pkcs11Dll = new NativeLibrary(libname);

            // Each lookup is independent, so an absent export leaves only its own field null and
            // does not stop construction or the other lookups.
            C_UnblockPIN = TryLoadFunction<C_UnblockPINDelegate>(pkcs11Dll, "C_UnblockPIN");
            C_GetProperty = TryLoadFunction<C_GetPropertyDelegate>(pkcs11Dll, "C_GetProperty");
            C_GetSlotProperty = TryLoadFunction<C_GetSlotPropertyDelegate>(pkcs11Dll, "C_GetSlotProperty");
            C_InitTokenPPA = TryLoadFunction<C_InitTokenPPADelegate>(pkcs11Dll, "C_InitTokenPPA");
            C_ResetPIN = TryLoadFunction<C_ResetPINDelegate>(pkcs11Dll, "C_ResetPIN");
            C_ResetPINCR = TryLoadFunction<C_ResetPINCRDelegate>(pkcs11Dll, "C_ResetPINCR");
            C_ChangeCRKey = TryLoadFunction<C_ChangeCRKeyDelegate>(pkcs11Dll, "C_ChangeCRKey");
        }

        /// <summary>
        /// Any exception from LoadFunction is swallowed, so a failed lookup ends up at the warning
        /// log and the null return rather than propagating; a success is logged and returned
        /// straight away.
        /// </summary>
        private static T TryLoadFunction<T>(NativeLibrary pkcs11Dll, string functionName) where T : Delegate
        {
            try
            {
                T ret = pkcs11Dll.LoadFunction<T>(functionName);
                Log.Info($"Load pass: {functionName}");
                return ret;
            }
            catch { }
            Log.Warn($"Load fail: {functionName}");
            return null;
        }

        public void Dispose()
        {
            // The standard wrapper is released before the raw handle; after this, calls through
            // the delegate fields are no longer valid.
            StandardPkcs11.Dispose();
            pkcs11Dll.Dispose();
        }

        /// <summary>
        /// A null array becomes length 0, and the null array itself reaches native code as a null
        /// pointer, so optional byte arguments need no special casing.
        /// </summary>
        static private uint LengthNullSafe(byte[] variables)
        {
            return variables == null ? 0 : (uint)variables.Length;
        }

        public void UnblockPin(ISession session, byte[] newPin, byte[] puk)
        {
            if (C_UnblockPIN == null)
                throw new Pkcs11Exception("C_UnblockPIN", CKR.CKR_FUNCTION_NOT_SUPPORTED);
            uint newPinLen = LengthNullSafe(newPin);
            uint pukLen = LengthNullSafe(puk);
            // The newPin pair comes before the puk pair here, whereas ResetPin takes puk first.
            var rv = (CKR)C_UnblockPIN((uint)session.SessionId, newPin, newPinLen, puk, pukLen);
            if (rv != CKR.CKR_OK)
                throw new Pkcs11Exception("C_UnblockPIN", rv);
        }

        /// <summary>
        /// Uses a two-call pattern: the first call passes a null buffer to learn the size, and the
        /// second fills a buffer of that size. Both CKR_OK and CKR_BUFFER_TOO_SMALL are accepted
        /// from the size query; any other code throws.
        /// </summary>
        public byte[] GetSessionProperty(ISession session, string property)
        {
            if (C_GetProperty == null)
                throw new Pkcs11Exception("C_GetProperty", CKR.CKR_FUNCTION_NOT_SUPPORTED);
            if (property == null)
                throw new ArgumentNullException(nameof(property));
            byte[] propertyBytes = ConvertUtils.Utf8StringToBytes(property);

            uint valueLen = 0;
            CKR rv = (CKR)C_GetProperty((uint)session.SessionId, propertyBytes, null, ref valueLen);
            switch (rv)
            {
                case CKR.CKR_BUFFER_TOO_SMALL:
                case CKR.CKR_OK:
                    byte[] value = new byte[valueLen];
                    rv = (CKR)C_GetProperty((uint)session.SessionId, propertyBytes, value, ref valueLen);
                    if (rv != CKR.CKR_OK)
                        throw new Pkcs11Exception("C_GetProperty", rv);
                    // The second call may rewrite valueLen, and the array is resized to match. For
                    // example, a size query of 16 followed by a write of 10 trims the array to 10
                    // bytes, while a larger reported length grows it with zero bytes.
                    // Convert.ToInt32 throws OverflowException above int.MaxValue.
                    if (value.Length != valueLen)
                        Array.Resize(ref value, Convert.ToInt32(valueLen));
                    return value;
                default:
                    throw new Pkcs11Exception("C_GetProperty", rv);
            }
        }

        /// <summary>
        /// Same two-call pattern as GetSessionProperty, except that only CKR_OK is accepted from
        /// the size query, so CKR_BUFFER_TOO_SMALL throws here. There is no explicit null check on
        /// property.
        /// </summary>
        public byte[] GetSlotProperty(ISlot slot, string property)
        {
            if (C_GetSlotProperty == null)
                throw new Pkcs11Exception("C_GetSlotProperty", CKR.CKR_FUNCTION_NOT_SUPPORTED);

            byte[] propertyBytes = ConvertUtils.Utf8StringToBytes(property);

            uint valueLen = 0;
            CKR rv = (CKR)C_GetSlotProperty((uint)slot.SlotId, propertyBytes, null, ref valueLen);
            if (rv != CKR.CKR_OK)
                throw new Pkcs11Exception("C_GetSlotProperty", rv);
            byte[] value = new byte[valueLen];
            rv = (CKR)C_GetSlotProperty((uint)slot.SlotId, propertyBytes, value, ref valueLen);
            if (rv != CKR.CKR_OK)
                throw new Pkcs11Exception("C_GetSlotProperty", rv);
            if (value.Length != valueLen)
                Array.Resize(ref value, Convert.ToInt32(valueLen));

            return value;
        }

        public void InitTokenPPA(ISlot slot, byte[] script, byte[] variables)
        {
            if (C_InitTokenPPA == null)
                throw new Pkcs11Exception("C_InitTokenPPA", CKR.CKR_FUNCTION_NOT_SUPPORTED);
            uint variableLen = LengthNullSafe(variables);
            // script.Length is read directly, so script must not be null, while variables may be
            // null and is then sent with length 0.
            CKR rv = (CKR)C_InitTokenPPA((uint)slot.SlotId, script, (uint)script.Length, variables, variableLen);
            if (rv != CKR.CKR_OK)
                throw new Pkcs11Exception("C_InitTokenPPA", rv);
        }

        public void ResetPin(ISession session, CKU userType, byte[] puk, byte[] newPin)
        {
            if (C_ResetPIN == null)
                throw new Pkcs11Exception("C_ResetPIN", CKR.CKR_FUNCTION_NOT_SUPPORTED);

            uint pukLen = LengthNullSafe(puk);
            uint newPinLen = LengthNullSafe(newPin);
            // The CKU user type is passed as its numeric value, and the puk pair precedes the new
            // PIN.
            CKR rv = (CKR)C_ResetPIN((uint)session.SessionId, (uint)userType, puk, pukLen, newPin, newPinLen);
            if (rv != CKR.CKR_OK)
                throw new Pkcs11Exception("C_ResetPIN", rv);
        }

        public void ResetPinCR(ISession session, byte[] crKey, byte[] newPin)
        {
            if (C_ResetPINCR == null)
                throw new Pkcs11Exception("C_ResetPINCR", CKR.CKR_FUNCTION_NOT_SUPPORTED);

            uint crKeyLen = LengthNullSafe(crKey);
            uint newPinLen = LengthNullSafe(newPin);
            // Either array may be null; it is then sent as a null pointer with length 0.
            CKR rv = (CKR)C_ResetPINCR((uint)session.SessionId, crKey, crKeyLen, newPin, newPinLen);
            if (rv != CKR.CKR_OK)
                throw new Pkcs11Exception("C_ResetPINCR", rv);
        }

        public void ChangeCRKey(ISession session, byte[] oldKey, byte[] newKey)
        {
            if (C_ChangeCRKey == null)
                throw new Pkcs11Exception("C_ChangeCRKey", CKR.CKR_FUNCTION_NOT_SUPPORTED);

            uint oldKeyLen = LengthNullSafe(oldKey);
            uint newKeyLen = LengthNullSafe(newKey);
            // The old key is passed before the new one, and each gets its own null-safe length.
            CKR rv = (CKR)C_ChangeCRKey((uint)session.SessionId, oldKey, oldKeyLen, newKey, newKeyLen);
            if (rv != CKR.CKR_OK)
                throw new Pkcs11Exception("C_ChangeCRKey", rv);
        }

        /// <summary>
        /// All of the delegates use the Cdecl convention and return a raw uint that callers cast to
        /// CKR. Each one takes 32-bit ids and a separate length for each byte array.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_UnblockPINDelegate(uint session, byte[] newPin, uint newPinLen, byte[] puk, uint pukLen);

        private readonly C_UnblockPINDelegate C_UnblockPIN;

        /// <summary>
        /// valueLen is passed by ref so that native code can report the needed or written size back
        /// to GetSessionProperty.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_GetPropertyDelegate(uint session, byte[] property, byte[] value, ref uint valueLen);

        private readonly C_GetPropertyDelegate C_GetProperty;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_GetSlotPropertyDelegate(uint slotId, byte[] property, byte[] value, ref uint valueLen);

        private readonly C_GetSlotPropertyDelegate C_GetSlotProperty;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_InitTokenPPADelegate(uint slotId, byte[] script, uint scriptLen, byte[] variables, uint variablesLen);

        private readonly C_InitTokenPPADelegate C_InitTokenPPA;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_ResetPINDelegate(uint session, uint userType, byte[] puk, uint pukLen, byte[] newPin, uint newPinLen);

        private readonly C_ResetPINDelegate C_ResetPIN;


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_ResetPINCRDelegate(uint session, byte[] crKey, uint crKeyLen, byte[] newPin, uint newPinLen);

        private readonly C_ResetPINCRDelegate C_ResetPINCR;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate uint C_ChangeCRKeyDelegate(uint session, byte[] crKey, uint crKeyLen, byte[] newCRKey, uint newCRKeyLen);

        private readonly C_ChangeCRKeyDelegate C_ChangeCRKey;
    }
}
