using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace std
{
    [NativeCppClass]
    [UnsafeValueType]
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    internal unsafe struct NativeRecord32A
    {
        /// <summary>
        /// A null target skips the copy; the source is passed on unchecked.
        /// </summary>
        public static unsafe void Assign(NativeRecord32A* target, NativeRecord32A* source)
        {
            if (target != null)
            {
                Module1.AssignNativeRecord32A(target, source);
            }
        }
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal unsafe struct NativeRecord24A
{
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 24)]
internal unsafe struct NativeRecord24B
{
    public static unsafe void Destroy(NativeRecord24B* record)
    {
        Module1.DestroyNativeRecord24B(record);
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 32)]
internal unsafe struct SecurePinImpl
{
}

namespace SmartCardAdmin
{
    /// <summary>
    /// Owns a 32-byte native PIN record that must be released through Dispose.
    /// </summary>
    public sealed class SecurePin : IDisposable
    {
        private unsafe SecurePinImpl* m_impl;

        private void __dtor()
        {
            __dtorDtr();
        }

        private unsafe void __dtorDtr()
        {
            if (m_impl != null)
            {
                // The record is torn down through its 24-byte view before its 32-byte block is
                // freed.
                NativeRecord24B.Destroy((NativeRecord24B*)m_impl);
                Module1.delete(m_impl, 32ul);
            }
            // Resetting to null makes repeated Dispose calls harmless.
            m_impl = null;
        }

        /// <summary>
        /// The returned pointer is only valid until this object is disposed; callers must not keep
        /// it.
        /// </summary>
        internal unsafe SecurePinImpl* GetImpl()
        {
            return m_impl;
        }

        [HandleProcessCorruptedStateExceptions]
        protected unsafe void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
            {
                __dtorDtr();
            }
            else
            {
                __dtorDtr();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
