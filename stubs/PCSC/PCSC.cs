// Stand-in for pcsc-sharp (namespace PCSC), which no registry serves: only the members 007's
// MiniDriverWrapper calls, over the platform's PC/SC library (winscard.dll on Windows,
// libpcsclite.so.1 elsewhere), loaded through NativeLibraryLoader. A DWORD is passed as a
// pointer-sized value: 32 bits on Windows, unsigned long in pcsclite, and little-endian either way.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using NativeLibraryLoader;
using PCSC.Exceptions;

namespace PCSC
{
    /// <summary>
    /// Each enum holds only the one value used here. pcsc-sharp's enums also offer the other
    /// scopes, share modes and protocols.
    /// </summary>
    public enum SCardScope { System = 2 }
    public enum SCardShareMode { Shared = 2 }
    public enum SCardProtocol { Any = 3 }

    public interface ISCardContext : IDisposable
    {
        IntPtr Handle { get; }
        void Establish(SCardScope scope);
        string[] GetReaders();
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol);
    }

    public interface ICardReader : IDisposable
    {
        CardHandle CardHandle { get; }
        ReaderStatus GetStatus();
        int Transmit(byte[] sendBuffer, byte[] receiveBuffer);
    }

    public class CardHandle
    {
        public IntPtr Handle { get; internal set; }
    }

    /// <summary>
    /// Only the ATR is kept. pcsc-sharp's ReaderStatus also carries the reader names, state and
    /// protocol, which this stub neither asks for nor returns.
    /// </summary>
    public class ReaderStatus
    {
        private readonly byte[] atr;
        internal ReaderStatus(byte[] atr) { this.atr = atr; }
        public byte[] GetAtr() => atr;
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            var context = new SCardContext();
            context.Establish(scope);
            return context;
        }
    }

    public class SCardContext : ISCardContext
    {
        public IntPtr Handle { get; private set; }

        public void Establish(SCardScope scope)
        {
            WinSCard.Check(WinSCard.EstablishContext((IntPtr)scope, IntPtr.Zero, IntPtr.Zero, out var handle), "SCardEstablishContext");
            Handle = handle;
        }

        public string[] GetReaders()
        {
            var length = IntPtr.Zero;
            var rv = WinSCard.ListReaders(Handle, IntPtr.Zero, null, ref length);
            if ((uint)rv == WinSCard.NoReadersAvailable) return new string[0];
            WinSCard.Check(rv, "SCardListReaders");
            var names = new byte[(long)length];
            WinSCard.Check(WinSCard.ListReaders(Handle, IntPtr.Zero, names, ref length), "SCardListReaders");
            // A multi-string: names separated by NUL, ended by an empty one.
            return Encoding.UTF8.GetString(names, 0, (int)(long)length).Split('\0').Where(n => n.Length > 0).ToArray();
        }

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocol)
        {
            IntPtr protocol = IntPtr.Zero;
            WinSCard.Check(WinSCard.Connect(Handle, readerName, (IntPtr)mode, (IntPtr)preferredProtocol, out var card, ref protocol), "SCardConnect");
            return new CardReader(card, (long)protocol);
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero) WinSCard.ReleaseContext(Handle);
            Handle = IntPtr.Zero;
        }
    }

    internal class CardReader : ICardReader
    {
        private readonly long protocol;
        public CardHandle CardHandle { get; } = new CardHandle();

        internal CardReader(IntPtr card, long protocol)
        {
            CardHandle.Handle = card;
            this.protocol = protocol;
        }

        public ReaderStatus GetStatus()
        {
            IntPtr nameLength = IntPtr.Zero, state = IntPtr.Zero, activeProtocol = IntPtr.Zero;
            var atr = new byte[36];
            var atrLength = (IntPtr)atr.Length;
            WinSCard.Check(WinSCard.Status(CardHandle.Handle, IntPtr.Zero, ref nameLength, ref state, ref activeProtocol, atr, ref atrLength), "SCardStatus");
            return new ReaderStatus(atr.Take((int)(long)atrLength).ToArray());
        }

        public int Transmit(byte[] sendBuffer, byte[] receiveBuffer)
        {
            // SCARD_IO_REQUEST { DWORD dwProtocol; DWORD cbPciLength; }
            int dword = WinSCard.IsWindows ? 4 : IntPtr.Size;
            var pci = new byte[2 * dword];
            pci[0] = (byte)protocol;
            pci[dword] = (byte)pci.Length;
            var received = (IntPtr)receiveBuffer.Length;
            WinSCard.Check(WinSCard.Transmit(CardHandle.Handle, pci, sendBuffer, (IntPtr)sendBuffer.Length, IntPtr.Zero, receiveBuffer, ref received), "SCardTransmit");
            return (int)(long)received;
        }

        public void Dispose()
        {
            if (CardHandle.Handle != IntPtr.Zero) WinSCard.Disconnect(CardHandle.Handle, IntPtr.Zero /* SCARD_LEAVE_CARD */);
            CardHandle.Handle = IntPtr.Zero;
        }
    }

    internal static class WinSCard
    {
        internal const uint NoReadersAvailable = 0x8010002E;
        internal static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private static readonly NativeLibrary library = new NativeLibrary(IsWindows ? "winscard.dll" : "libpcsclite.so.1");
        // The ANSI entry points on Windows; pcsclite's take UTF-8 under the plain names.
        private static readonly string A = IsWindows ? "A" : "";

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int EstablishContextFunc(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int ReleaseContextFunc(IntPtr context);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int ListReadersFunc(IntPtr context, IntPtr groups, byte[] readers, ref IntPtr length);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int ConnectFunc(IntPtr context, [MarshalAs(UnmanagedType.LPStr)] string reader, IntPtr shareMode, IntPtr protocols, out IntPtr card, ref IntPtr activeProtocol);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int DisconnectFunc(IntPtr card, IntPtr disposition);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int StatusFunc(IntPtr card, IntPtr readerName, ref IntPtr readerLength, ref IntPtr state, ref IntPtr protocol, byte[] atr, ref IntPtr atrLength);
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate int TransmitFunc(IntPtr card, byte[] sendPci, byte[] send, IntPtr sendLength, IntPtr receivePci, byte[] receive, ref IntPtr receiveLength);

        internal static readonly EstablishContextFunc EstablishContext = library.LoadFunction<EstablishContextFunc>("SCardEstablishContext");
        internal static readonly ReleaseContextFunc ReleaseContext = library.LoadFunction<ReleaseContextFunc>("SCardReleaseContext");
        internal static readonly ListReadersFunc ListReaders = library.LoadFunction<ListReadersFunc>("SCardListReaders" + A);
        internal static readonly ConnectFunc Connect = library.LoadFunction<ConnectFunc>("SCardConnect" + A);
        internal static readonly DisconnectFunc Disconnect = library.LoadFunction<DisconnectFunc>("SCardDisconnect");
        internal static readonly StatusFunc Status = library.LoadFunction<StatusFunc>("SCardStatus" + A);
        internal static readonly TransmitFunc Transmit = library.LoadFunction<TransmitFunc>("SCardTransmit");

        internal static void Check(int rv, string function)
        {
            // Every failing code gives a plain PCSCException with the code only in its message.
            // pcsc-sharp's exception carries the code as an SCardError value.
            if (rv != 0) throw new PCSCException($"{function} failed: 0x{rv:X8}");
        }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        public PCSCException(string message) : base(message) { }
    }
}
