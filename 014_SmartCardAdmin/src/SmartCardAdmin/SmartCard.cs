using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct SmartCardImpl
{
    [NativeCppClass]
    [CLSCompliant(false)]
    [StructLayout(LayoutKind.Sequential, Size = 12)]
    public unsafe struct PinResult
    {
    }

    [NativeCppClass]
    [CLSCompliant(false)]
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    public unsafe struct PinPermissions
    {
    }
}

namespace SmartCardAdmin
{
    public sealed class SmartCard : IDisposable
    {
        /// <summary>
        /// Owned native card state; null after disposal.
        /// </summary>
        private unsafe SmartCardImpl* m_impl;

        private void __dtor()
        {
            __dtorDtr();
        }

        private unsafe void __dtorDtr()
        {
            // The null check makes Dispose idempotent.
            if (m_impl != null)
            {
                // The native state is destroyed before its 8-byte block is deleted.
                Module1.DestroySmartCardImpl(m_impl);
                Module1.delete(m_impl, 8ul);
            }
            m_impl = null;
        }

        [HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // Both paths free the native state the same way.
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
            // Native memory is released before finalization is suppressed, so the finalizer never
            // runs it again.
            Dispose(true);
            GC.SuppressFinalize(this);
            GC.KeepAlive(this);
        }
    }
}
