using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using static SmartCardAdmin.CSC_NativeMethods;

namespace SmartCardAdmin
{
    /// <summary>
    /// A PIN held as one byte per character in a buffer the garbage collector never moves; it is
    /// wiped on Dispose. The With* members build a new PIN and leave this one as it is.
    /// </summary>
    public sealed class SecurePin : IDisposable
    {
        private byte[] m_impl;

        public SecurePin() : this(0)
        {
        }

        private SecurePin(int length)
        {
            m_impl = GC.AllocateArray<byte>(length, pinned: true);
        }

        ~SecurePin()
        {
            Dispose(false);
        }

        public int Length => m_impl.Length;

        public SecurePin WithCharAppended(byte c)
        {
            var pin = new SecurePin(Length + 1);
            m_impl.CopyTo(pin.m_impl, 0);
            pin.m_impl[Length] = c;
            return pin;
        }

        /// <summary>
        /// An empty PIN stays empty.
        /// </summary>
        public SecurePin WithLastRemoved()
        {
            var pin = new SecurePin(Math.Max(Length - 1, 0));
            m_impl.AsSpan(0, pin.Length).CopyTo(pin.m_impl);
            return pin;
        }

        public static bool IsNullOrEmpty(SecurePin? pin) => pin == null || pin.Length == 0;

        /// <summary>
        /// Two nulls are equal, a null and a PIN are not; contents compare in constant time.
        /// </summary>
        public static bool AreEqualPins(SecurePin? a, SecurePin? b) =>
            a == null || b == null ? a == b : CryptographicOperations.FixedTimeEquals(a.m_impl, b.m_impl);

        /// <summary>
        /// Each byte becomes the character of the same code (0-255).
        /// </summary>
        public SecureString ToSecureString()
        {
            var s = new SecureString();
            foreach (var b in m_impl)
            {
                s.AppendChar((char)b);
            }
            s.MakeReadOnly();
            return s;
        }

        /// <summary>
        /// The returned pointer is only valid until this object is disposed; callers must not keep
        /// it.
        /// </summary>
        internal byte[] GetImpl()
        {
            return m_impl;
        }

        /// <summary>
        /// The PIN as characters in a pinned array, optionally NUL-terminated; the caller clears it.
        /// </summary>
        internal char[] ToPinnedChars(bool terminated)
        {
            var chars = GC.AllocateArray<char>(Length + (terminated ? 1 : 0), pinned: true);
            for (var i = 0; i < Length; i++)
            {
                chars[i] = (char)m_impl[i];
            }
            return chars;
        }

        /// <summary>
        /// Hands the PIN to the smart-card key storage provider for this key handle, so the next
        /// key operation runs without a PIN prompt.
        /// </summary>
        public static unsafe void UnlockCngKey(SafeHandle key, SecurePin pin)
        {
            var chars = pin.ToPinnedChars(terminated: true);
            try
            {
                fixed (char* p = chars)
                {
                    Check(NCryptSetProperty(key, "SmartCardPin", p, chars.Length * sizeof(char), 0), "NCryptSetProperty(SmartCardPin)");
                }
            }
            finally
            {
                Array.Clear(chars);
            }
        }

        /// <summary>
        /// Clears the PIN that UnlockCngKey set on this key handle.
        /// </summary>
        public static unsafe void LockCngKey(SafeHandle key)
        {
            Check(NCryptSetProperty(key, "SmartCardPin", null, 0, 0), "NCryptSetProperty(SmartCardPin)");
        }

        private void __dtorDtr()
        {
            CryptographicOperations.ZeroMemory(m_impl);
            // An empty buffer makes repeated Dispose calls harmless.
            m_impl = Array.Empty<byte>();
        }

        private void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            __dtorDtr();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
