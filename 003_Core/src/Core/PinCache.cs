/*
 * Keeps key/value pins only while at least one caller holds an enable scope, with every access
 * serialized under one lock. Enable counts callers and creates the dictionary on the first one.
 * Disposing or finalizing a scope counts down, and the last one clears and drops the dictionary.
 * While it is disabled, Set does nothing and TryGet reports a miss.
 */
using System;
using System.Collections.Generic;

namespace Core
{
    internal class PinCache<TKey, TValue> where TValue : class
    {
        private readonly object _lock = new object();
        private Dictionary<TKey, TValue>? _pins;
        private int _refCount;

        public void Set(TKey key, TValue pin)
        {
            lock (_lock)
            {
                // When _pins is null the assignment is skipped, so pins set while disabled are
                // lost.
                _pins?[key] = pin;
            }
        }

        public bool TryGet(TKey key, out TValue? pin)
        {
            lock (_lock)
            {
                pin = _pins != null && _pins.TryGetValue(key, out var p) ? p : null;
                return pin != null;
            }
        }

        public IDisposable Enable()
        {
            lock (_lock)
            {
                // Only the first enabler allocates; later ones share the same dictionary.
                if (_refCount == 0) _pins = new Dictionary<TKey, TValue>();
                _refCount++;

                return new EnabledScope(this);
            }
        }

        private void Disable()
        {
            lock (_lock)
            {
                _refCount--;
                if (_refCount != 0) return;

                _pins!.Clear();
                _pins = null;
            }
        }

        /// <summary>
        /// Nulling _cache after the first Disable means disposal followed by finalization, or a
        /// repeated Dispose, decrements the count only once.
        /// </summary>
        private sealed class EnabledScope(PinCache<TKey, TValue> cache) : IDisposable
        {
            private PinCache<TKey, TValue>? _cache = cache;

            private void Disable()
            {
                _cache?.Disable();
                _cache = null;
            }

            /// <summary>
            /// Runs on the finalizer thread if the scope was never disposed, so an abandoned scope
            /// still releases its count eventually.
            /// </summary>
            ~EnabledScope()
            {
                Disable();
            }

            public void Dispose()
            {
                Disable();
                GC.SuppressFinalize(this);
            }
        }
    }
}
