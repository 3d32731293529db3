using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace SmartCardAdmin
{
    /// <summary>
    /// Snapshot of one reader holding a card: its name, the card's answer-to-reset bytes, and
    /// whether it is held exclusively.
    /// </summary>
    public struct ReaderWithCard
    {
        public readonly string Name;
        public readonly byte[] Atr;
        public readonly bool IsExclusive;

        /// <summary>
        /// The flag is marshalled as a one-byte boolean so it matches the native bool layout.
        /// </summary>
        public ReaderWithCard(string name, byte[] atr, [MarshalAs(UnmanagedType.U1)]bool exclusive)
        {
            Name = name;
            Atr = atr;
            IsExclusive = exclusive;
        }
    }

    /// <summary>
    /// Disposing releases the native reader-watching state behind the set.
    /// </summary>
    public interface ICurrentSmartCardSet : IDisposable
    {
        IEnumerable<ReaderWithCard> AllWithCard();

        /// <summary>
        /// The result is marshalled as a one-byte boolean to match the native return type.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        bool WaitUntilOldOrCanceled();

        void Cancel();
    }

    public sealed partial class CurrentReaders : ICurrentSmartCardSet
    {
        /// <summary>
        /// Owned native state; null once disposed.
        /// </summary>
        private unsafe CurrentReadersImpl* m_impl;

        private void __dtor()
        {
            __dtorDtr();
        }

        private unsafe void __dtorDtr()
        {
            // The null check plus the reset to null make a second dispose a no-op.
            if (m_impl != null)
            {
                // The native state is torn down before its 8-byte block is freed, never after.
                Module1.DestroyCurrentReadersImpl(m_impl);
                Module1.delete(m_impl, 8ul);
            }
            m_impl = null;
        }

        [HandleProcessCorruptedStateExceptions]
        protected unsafe void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            // Both branches free the same native memory, so the work is identical whether or not
            // dispose is explicit.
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

    public sealed class Reader
    {
        public Reader()
        {
        }
    }
}

[NativeCppClass]
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal unsafe struct CurrentReadersImpl
{
    [NativeCppClass]
    [UnsafeValueType]
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    [CLSCompliant(false)]
    public unsafe struct ReaderWithCard
    {
    }
}
