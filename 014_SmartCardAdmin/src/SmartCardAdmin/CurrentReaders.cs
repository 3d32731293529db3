using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using static SmartCardAdmin.CSC_NativeMethods;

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

    /// <summary>
    /// The readers and their cards as PC/SC reports them when the set is made; the set gets old
    /// when a reader or card changes, or a reader arrives (the PnP notification pseudo-reader).
    /// </summary>
    public sealed partial class CurrentReaders : ICurrentSmartCardSet
    {
        /// <summary>
        /// The longest a single wait blocks before it checks for a Cancel that came too early to
        /// be woken by SCardCancel.
        /// </summary>
        private const int PollMilliseconds = 1000;

        /// <summary>
        /// Owned PC/SC context; zero once disposed, or when the smart-card service is not running
        /// (Windows stops it while no reader is attached).
        /// </summary>
        private IntPtr m_impl;
        private readonly ReaderState[] m_states = Array.Empty<ReaderState>();
        private readonly ManualResetEventSlim m_canceled = new();

        public CurrentReaders()
        {
            if (SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out m_impl) != 0)
            {
                m_impl = IntPtr.Zero;
                return;
            }
            try
            {
                var context = m_impl;
                var names = GetStrings((char[]? b, ref int n) =>
                {
                    var rc = SCardListReadersW(context, null, b, ref n);
                    return rc == SCARD_E_NO_READERS_AVAILABLE ? 0 : rc;
                }, "SCardListReaders");
                m_states = names.Append(PnPNotification)
                    .Select(name => new ReaderState { szReader = name, rgbAtr = new byte[36] }).ToArray();
                if (names.Length > 0)
                {
                    Check(SCardGetStatusChangeW(m_impl, 0, m_states, names.Length), "SCardGetStatusChange");
                }
            }
            catch
            {
                __dtorDtr();
                throw;
            }
        }

        /// <summary>
        /// The names of the readers of one device, such as a virtual smart card, by its device
        /// instance id.
        /// </summary>
        public static string[] ReadersOfDevice(string deviceInstanceId)
        {
            Check(SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out var context), "SCardEstablishContext");
            try
            {
                return GetStrings((char[]? b, ref int n) => SCardListReadersWithDeviceInstanceIdW(context, deviceInstanceId, b, ref n), "SCardListReadersWithDeviceInstanceId");
            }
            finally
            {
                SCardReleaseContext(context);
            }
        }

        public IEnumerable<ReaderWithCard> AllWithCard() => m_states
            .Where(s => s.szReader != PnPNotification && (s.dwEventState & SCARD_STATE_PRESENT) != 0)
            .Select(s => new ReaderWithCard(s.szReader, s.rgbAtr[..(int)s.cbAtr], (s.dwEventState & SCARD_STATE_EXCLUSIVE) != 0))
            .ToList();

        /// <summary>
        /// True once the set is old, false when canceled.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool WaitUntilOldOrCanceled()
        {
            if (m_impl == IntPtr.Zero)
            {
                // Without the service a reader's arrival cannot be awaited, so the set counts as
                // old after a poll interval.
                return !m_canceled.Wait(PollMilliseconds);
            }
            // Each reader waits for a change from what the set saw; the PnP entry counts readers
            // in its high word.
            for (var i = 0; i < m_states.Length - 1; i++)
            {
                m_states[i].dwCurrentState = m_states[i].dwEventState & ~SCARD_STATE_CHANGED;
            }
            m_states[^1].dwCurrentState = (uint)(m_states.Length - 1) << 16;
            while (!m_canceled.IsSet)
            {
                switch (SCardGetStatusChangeW(m_impl, PollMilliseconds, m_states, m_states.Length))
                {
                    case SCARD_E_TIMEOUT:
                        continue;
                    case SCARD_E_CANCELLED:
                        return false;
                    case 0:
                    case SCARD_E_SERVICE_STOPPED:
                        return true;
                    case var rc:
                        Check(rc, "SCardGetStatusChange");
                        break;
                }
            }
            return false;
        }

        public void Cancel()
        {
            m_canceled.Set();
            if (m_impl != IntPtr.Zero)
            {
                SCardCancel(m_impl);
            }
        }

        private void __dtorDtr()
        {
            // The reset to zero makes a second dispose a no-op.
            if (m_impl != IntPtr.Zero)
            {
                SCardReleaseContext(m_impl);
            }
            m_impl = IntPtr.Zero;
        }

        public void Dispose()
        {
            __dtorDtr();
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
