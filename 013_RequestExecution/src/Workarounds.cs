using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using SmartCardAdmin;

namespace RequestExecution;

/// <summary>
/// What the smart-card stack cannot do for a card, done on the card itself.
/// </summary>
internal static class Workarounds
{
    private const ushort Ok = 0x9000;
    private const ushort Blocked = 0x6983;

    /// <summary>
    /// Empties the first YubiKey on USB, whose driver deletes no keys: the PIV application is reset
    /// (keys and certificates gone; PIN, PUK and management key back to their defaults). The card
    /// takes the reset only once PIN and PUK are blocked, so both are blocked first with values
    /// that cannot be right.
    /// </summary>
    public static void ResetFirstUsbYubiKey()
    {
        string reader;
        using (var readers = new CurrentReaders())
        {
            // On USB a YubiKey is its own reader, named after it.
            reader = readers.AllWithCard().Select(r => r.Name).FirstOrDefault(n => n.Contains("YubiKey", StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("No YubiKey is connected over USB");
        }

        using var card = new Card(reader);
        card.Expect(Ok, 0xA4, 0x04, [0xA0, 0x00, 0x00, 0x03, 0x08]); // SELECT the PIV application
        card.Block(0x20, new byte[8]); // VERIFY the PIN
        card.Block(0x2C, new byte[16]); // RESET RETRY COUNTER with the PUK
        card.Expect(Ok, 0xFB, 0x00, []); // RESET
    }

    private sealed class Card : IDisposable
    {
        private const string WinSCard = "winscard.dll";

        private readonly IntPtr _context;
        private readonly IntPtr _card;
        private IoRequest _protocol;

        public Card(string reader)
        {
            Check(SCardEstablishContext(0 /* SCARD_SCOPE_USER */, IntPtr.Zero, IntPtr.Zero, out _context));
            Check(SCardConnectW(_context, reader, 1 /* SCARD_SHARE_EXCLUSIVE */, 3 /* T0 or T1 */, out _card, out var protocol));
            _protocol = new IoRequest { Protocol = protocol, Length = Marshal.SizeOf<IoRequest>() };
        }

        public void Expect(ushort status, byte ins, byte p1, byte[] data)
        {
            var got = Transmit(ins, p1, 0x00, data);
            if (got != status)
            {
                throw new InvalidOperationException($"The YubiKey answered 0x{got:X4} to 0x{ins:X2}");
            }
        }

        /// <summary>
        /// Repeats a wrong PIN or PUK (key reference 0x80) until the card reports it blocked.
        /// </summary>
        public void Block(byte ins, byte[] wrong)
        {
            for (var attempt = 0; attempt < 16; attempt++)
            {
                if (Transmit(ins, 0x00, 0x80, wrong) == Blocked)
                {
                    return;
                }
            }
            throw new InvalidOperationException($"The YubiKey did not block on 0x{ins:X2}");
        }

        private ushort Transmit(byte ins, byte p1, byte p2, byte[] data)
        {
            byte[] apdu = data.Length == 0 ? [0x00, ins, p1, p2] : [0x00, ins, p1, p2, (byte)data.Length, .. data];
            var response = new byte[258];
            var length = response.Length;
            Check(SCardTransmit(_card, ref _protocol, apdu, apdu.Length, IntPtr.Zero, response, ref length));
            return (ushort)(response[length - 2] << 8 | response[length - 1]);
        }

        public void Dispose()
        {
            SCardDisconnect(_card, 1 /* SCARD_RESET_CARD */);
            SCardReleaseContext(_context);
        }

        private static void Check(int status)
        {
            if (status != 0)
            {
                throw new Win32Exception(status);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IoRequest
        {
            public int Protocol;
            public int Length;
        }

        [DllImport(WinSCard)]
        private static extern int SCardEstablishContext(int scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);

        [DllImport(WinSCard, CharSet = CharSet.Unicode)]
        private static extern int SCardConnectW(IntPtr context, string reader, int shareMode, int protocols, out IntPtr card, out int activeProtocol);

        [DllImport(WinSCard)]
        private static extern int SCardTransmit(IntPtr card, ref IoRequest sendPci, byte[] send, int sendLength, IntPtr receivePci, byte[] receive, ref int receiveLength);

        [DllImport(WinSCard)]
        private static extern int SCardDisconnect(IntPtr card, int disposition);

        [DllImport(WinSCard)]
        private static extern int SCardReleaseContext(IntPtr context);
    }
}
