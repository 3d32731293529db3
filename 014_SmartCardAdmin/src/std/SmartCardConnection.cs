/*
 * Two parts: helpers that keep an unmanaged copy of a string alive until a context is disposed,
 * and the PC/SC connection that the minidriver code runs over. UnicodeStringMarshaler copies a
 * string to HGlobal memory and writes the pointer into a caller-given slot; marshal_context keeps
 * such helpers in a list and disposes each one when it is disposed. SmartCardConnection
 * establishes a user-scope context, connects shared to one reader over T=0 or T=1, hands its raw
 * handles to the card layer, and brackets minidriver calls in transactions that end on Dispose.
 */
using msclr.interop;
using System;
using System.Runtime.InteropServices;
using static SmartCardAdmin.CSC_NativeMethods;

namespace msclr.interop
{
    internal class context_node_base
    {
        public static bool _Needs_Context = true;
    }

    internal class UnicodeStringMarshaler : context_node_base, IDisposable
    {
        private unsafe void* _ip;
        public unsafe UnicodeStringMarshaler(char** _to_object, string _from_object)
        {
            // Copies the string to unmanaged memory as NUL-terminated UTF-16 and stores the
            // pointer through _to_object, so the field it points at, such as CARD_DATA's card
            // name, refers to memory this object owns.
            _ip = (void*)Marshal.StringToHGlobalUni(_from_object);
            *(sbyte**)_to_object = (sbyte*)_ip;
            GC.KeepAlive(this);
        }

        private void __dtor()
        {
            __dtorDtr();
        }

        private unsafe void __dtorDtr()
        {
            if (this._ip != (void*)IntPtr.Zero)
            {
                // After this the slot that received the pointer must no longer be read.
                Marshal.FreeHGlobal(new IntPtr(_ip));
            }
            GC.KeepAlive(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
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

    internal class marshal_context : IDisposable
    {
        internal readonly System.Collections.Generic.LinkedList<object> _clean_up_list = new System.Collections.Generic.LinkedList<object>();

        public marshal_context()
        {
        }

        private void __dtorDtr()
        {
            // Entries are disposed in the order they were added; entries that are not IDisposable
            // are skipped.
            System.Collections.Generic.LinkedList<object>.Enumerator enumerator = this._clean_up_list.GetEnumerator();
            if (enumerator.MoveNext())
            {
                do
                {
                    IDisposable disposable = enumerator.Current as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
                while (enumerator.MoveNext());
            }
            GC.KeepAlive(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            if (disposing)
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


namespace SmartCardAdmin
{
    /// <summary>
    /// A shared PC/SC connection to the card in one reader.
    /// </summary>
    public sealed partial class SmartCardConnection : IDisposable
    {
        /// <summary>
        /// PC/SC context and card handle owned by this object; they are unusable after Dispose.
        /// </summary>
        private IntPtr m_context;
        private IntPtr m_card;

        private SmartCardConnection(string reader)
        {
            Check(SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out m_context), "SCardEstablishContext");
            try
            {
                // Shared mode leaves the card usable by other applications; the negotiated
                // protocol is not kept.
                Check(SCardConnectW(m_context, reader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0_OR_T1, out m_card, out _), "SCardConnect");
            }
            catch
            {
                // A failed connect releases the context just established, since no object is
                // returned that could dispose it.
                __dtorDtr();
                throw;
            }
        }

        public static SmartCardConnection Connect(string reader) => new(reader);

        /// <summary>
        /// The handles stay owned here; SmartCard copies them into the minidriver's CARD_DATA, so
        /// the connection must outlive every SmartCard built on it.
        /// </summary>
        internal IntPtr Context => m_context;

        internal IntPtr Card => m_card;

        /// <summary>
        /// The card's answer to reset.
        /// </summary>
        internal byte[] GetAtr()
        {
            // 36 bytes matches the ATR buffers used elsewhere here; SCardGetAttrib writes back the
            // real length, so a 19-byte ATR returns atr[..19].
            var length = 36;
            var atr = new byte[length];
            Check(SCardGetAttrib(m_card, SCARD_ATTR_ATR_STRING, atr, ref length), "SCardGetAttrib(ATR)");
            return atr[..length];
        }

        /// <summary>
        /// Starts a card transaction, as the callers of a card minidriver must; Dispose ends it.
        /// </summary>
        internal Transaction BeginTransaction()
        {
            // If the transaction cannot start this throws, and no Transaction exists to end.
            Check(SCardBeginTransaction(m_card), "SCardBeginTransaction");
            return new Transaction(m_card);
        }

        internal readonly struct Transaction(IntPtr card) : IDisposable
        {
            /// <summary>
            /// SCARD_LEAVE_CARD ends the transaction without resetting or powering down the card.
            /// </summary>
            public void Dispose() => SCardEndTransaction(card, SCARD_LEAVE_CARD);
        }

        private void __dtorDtr()
        {
            // The card is released before its context, and the handles are cleared so a second
            // Dispose does nothing.
            if (m_card != IntPtr.Zero)
            {
                SCardDisconnect(m_card, SCARD_LEAVE_CARD);
            }
            if (m_context != IntPtr.Zero)
            {
                SCardReleaseContext(m_context);
            }
            m_card = m_context = IntPtr.Zero;
        }

        public void Dispose()
        {
            __dtorDtr();
            GC.KeepAlive(this);
        }
    }
}
