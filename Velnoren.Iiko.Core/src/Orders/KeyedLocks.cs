/*
 * Each key maps to an Entry object that serves as its monitor. The entry stays in the dictionary
 * only while at least one caller holds or waits on it, tracked by Users. Acquire enters the
 * monitors one by one and hands back a Releaser, whose Dispose exits them in reverse order.
 * Because these are Monitor locks, one thread may re-enter keys it already holds. Dispose must run
 * on the thread that called Acquire, since Monitor.Exit throws on any other thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velnoren.Iiko.Core.Orders
{
    /// <summary>
    /// Named critical sections with acquisition in sorted order, so that callers taking several
    /// of them cannot deadlock one another.
    /// </summary>
    internal sealed class KeyedLocks
    {
        /// <summary>
        /// Uses the same ordinal comparison as the Distinct and OrderBy in Acquire, so sorting and
        /// lookup agree on which keys are equal.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);

        private sealed class Entry
        {
            /// <summary>
            /// The count is raised under the _entries lock before waiting on the monitor, so an
            /// entry cannot be removed while someone is still queued on it.
            /// </summary>
            public int Users;
        }

        private sealed class Releaser : IDisposable
        {
            private readonly KeyedLocks _owner;
            private List<(string Key, Entry Entry)> _held;

            public Releaser(KeyedLocks owner, List<(string, Entry)> held)
            {
                _owner = owner;
                _held = held;
            }

            public void Dispose()
            {
                // Swapped before releasing, so that an overlapping second Dispose cannot release
                // these same monitors again from its own thread.
                var held = System.Threading.Interlocked.Exchange(ref _held, null);
                if (held == null) return;
                for (var i = held.Count - 1; i >= 0; i--)
                    _owner.Release(held[i].Key, held[i].Entry, true);
            }
        }

        public IDisposable Acquire(params string[] keys)
        {
            // Null and empty keys are dropped and duplicates merged before sorting; for example,
            // ("b", null, "a", "b") becomes ["a", "b"]. With no usable keys, the returned releaser
            // holds nothing.
            var ordered = keys.Where(k => !string.IsNullOrEmpty(k)).Distinct(StringComparer.Ordinal)
                .OrderBy(k => k, StringComparer.Ordinal).ToArray();
            var held = new List<(string Key, Entry Entry)>(ordered.Length);
            try
            {
                foreach (var key in ordered)
                {
                    Entry entry;
                    lock (_entries)
                    {
                        if (!_entries.TryGetValue(key, out entry)) _entries[key] = entry = new Entry();
                        entry.Users++;
                    }

                    // If entering fails, only the Users increment is undone, because this monitor
                    // was never entered.
                    try { System.Threading.Monitor.Enter(entry); }
                    catch
                    {
                        Release(key, entry, false);
                        throw;
                    }
                    held.Add((key, entry));
                }
            }
            catch
            {
                // A thread failing while it waits for its second key must not come back from Acquire as
                // the holder of the first one.
                for (var i = held.Count - 1; i >= 0; i--) Release(held[i].Key, held[i].Entry, true);
                throw;
            }
            return new Releaser(this, held);
        }

        /// <summary>
        /// Pass entered as false when the monitor was never entered; the count still drops, and the
        /// entry is removed when no users remain.
        /// </summary>
        private void Release(string key, Entry entry, bool entered)
        {
            if (entered) System.Threading.Monitor.Exit(entry);
            lock (_entries)
                if (--entry.Users == 0) _entries.Remove(key);
        }
    }
}
