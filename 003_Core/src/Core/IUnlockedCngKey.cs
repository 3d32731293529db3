/*
 * Disposable handle exposing a CngKey, with a Delete operation. Callers are expected to dispose it
 * when finished.
 */
using System;
using System.Security.Cryptography;

namespace Core
{
    public interface IUnlockedCngKey : IDisposable
    {
        System.Security.Cryptography.CngKey Key { get; }
        void Delete();
    }
}
