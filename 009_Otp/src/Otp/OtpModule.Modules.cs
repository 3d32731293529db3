/*
 * Wraps key bytes so they are zeroed after use, implements IOtpPasscode for counter-based (HOTP)
 * and time-based (TOTP) codes, and checks PINs. TotpPasscode keeps its last code and recomputes it
 * only once its time step has passed. OtpPinPolicy applies format rules in order and rejects at
 * the first failure, while OtpPinVerifier passes the PIN check on to ProtectedSecret.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using OtpNet;
using ServiceApi;

namespace Otp
{
    #region OtpTools.cs
    internal sealed class Cleartext : IDisposable
    {
        private readonly byte[] _buffer;
        public int Length => _buffer.Length;
        public Cleartext(byte[] buffer)
        {
            _buffer = buffer;
        }

        /// <summary>
        /// Returns the wrapped array itself, so anyone holding the result sees zeros once Dispose
        /// runs.
        /// </summary>
        public static implicit operator byte[](Cleartext t) => t._buffer;

        public void Dispose()
        {
            Array.Clear(_buffer, 0, _buffer.Length);
        }

        /// <summary>
        /// Zeroes the buffer even when Dispose was never called; clearing an already-cleared buffer
        /// changes nothing.
        /// </summary>
        ~Cleartext()
        {
            Dispose();
        }
    }

    internal struct OtpParameters
    {
        public OtpType Type {get;set;}
        public string User {get;set;}
        public string Issuer {get;set;}
        public OtpHashMode Algorithm {get;set;}
        public int Digits {get;set;}
        public int Period {get;set;}
        public int Counter {get;set;}
    }
    #endregion

    #region OtpCodeGenerator.cs
    internal class HotpPasscode : IOtpPasscode
    {
        private readonly string _code;
        public HotpPasscode(string code)
        {
            _code = code;
        }
        
        string IOtpPasscode.Code => _code;
        /// <summary>
        /// Counter-based codes have no time window, so callers must handle a null here.
        /// </summary>
        OtpTimeWindow IOtpPasscode.RemaningTime => null;
    }
    
    internal class TotpPasscode : IOtpPasscode
    {
        private readonly Totp _totp;
        private readonly int _period;
        private string _code;
        private DateTime _nextCodeTime;
        public TotpPasscode(Totp totp, int period)
        {
            _totp = totp;
            _period = period;
        }

        string IOtpPasscode.Code => Update(DateTime.UtcNow);

        internal string Update(DateTime timestamp)
        {
            // Recomputes when nothing is cached yet or the cached code's step has ended. Example:
            // at 12:00:10.400, if RemainingSeconds returns 20, the boundary becomes 12:00:30.400;
            // the next line trims it to 12:00:30.000, so a request at 12:00:30.000 gets a new
            // code.
            if (_code == null || timestamp >= _nextCodeTime)
            {
                _code = _totp.ComputeTotp(timestamp);
                _nextCodeTime = timestamp.AddSeconds(_totp.RemainingSeconds(timestamp));
                _nextCodeTime = _nextCodeTime.AddMilliseconds(-_nextCodeTime.Millisecond);
            }
  
            return _code;
        }

        OtpTimeWindow IOtpPasscode.RemaningTime => RemaningTimeAtTime(DateTime.UtcNow);

        internal OtpTimeWindow RemaningTimeAtTime(DateTime timestamp)
        {
            // TotalSeconds is the period given to the constructor and is not read from the Totp.
            return new OtpTimeWindow
            {
                RemainingSeconds = _totp.RemainingSeconds(timestamp),
                TotalSeconds = _period
            };
        }
    }
    #endregion

    #region OtpPinVerifier.cs
    public static class OtpPinPolicy
    {
        public static bool IsValidPin(string pin)
        {
            if (string.IsNullOrEmpty(pin))
            {
                return false;
            }

            // Rule: Must be at least 6 digits long
            if (pin.Length < 6)
            {
                return false;
            }

            // Rule: Must consist of digits only
            if (!pin.All(char.IsDigit))
            {
                return false;
            }

            // Rule: Cannot contain sequences repeated more than two times (e.g., "000", "111")
            bool hasTripleRepeat = Enumerable.Range(0, 10)
                .Select(d => $"{d}{d}{d}")
                .Any(s => pin.Contains(s));
            // For example, "112223" is rejected because it contains "222".
            if (hasTripleRepeat)
            {
                return false;
            }

            // Rule: Cannot be one ascending run of digits (e.g., "123456")
            bool ascendingSequence = pin.Zip(pin.Skip(1), (a, b) => new { a, b })
                .All(p => p.a + 1 == p.b);
            // Each character code must be one more than the one before, so "123456" fails and
            // "123457" passes. "7890" is not caught because the code after '9' is ':', not '0'.
            if (ascendingSequence)
            {
                return false;
            }

            // Rule: Cannot be one descending run of digits (e.g., "654321")
            bool descendingSequence = pin.Zip(pin.Skip(1), (a, b) => new { a, b })
                .All(p => p.a - 1 == p.b);
            if (descendingSequence)
            {
                return false;
            }

            return true;
        }
    }

    public sealed class OtpPinVerifier : IOtpPinVerifier
    {
        private readonly ProtectedSecret _secret;
        public OtpPinVerifier(ProtectedSecret secret) => _secret = secret;
        /// <summary>
        /// The result comes entirely from ProtectedSecret.VerifyPin. IsValidPin is not applied
        /// here.
        /// </summary>
        bool IOtpPinVerifier.VerifyPin(string pin) => _secret.VerifyPin(pin);
    }
    #endregion
}
