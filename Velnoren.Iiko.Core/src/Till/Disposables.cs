/*
 * Calls Dispose on each item in array order, catching every exception per item, so failures never
 * reach the caller and a null entry's NullReferenceException is caught like any other.
 */
using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Disposes a group of disposables as one unit.
    /// </summary>
    internal sealed class Disposables : IDisposable
    {
        private readonly IDisposable[] _items;

        public Disposables(params IDisposable[] items)
        {
            _items = items;
        }

        public void Dispose()
        {
            foreach (var item in _items)
            {
                try
                {
                    item.Dispose();
                }
                catch
                {
                    // Cleanup must not prevent the rest from being cleaned up.
                }
            }
        }
    }
}
