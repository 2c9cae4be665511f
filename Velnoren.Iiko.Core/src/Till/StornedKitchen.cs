/*
 * Keeps reversed base order ids for an hour in one process-wide concurrent dictionary shared by
 * Mark and Contains.
 */
using System;
using System.Collections.Concurrent;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Сторнированные заказы, запомненные на <c>KeepFor</c>.
    /// </summary>
    internal static class StornedKitchen
    {
        private static readonly TimeSpan KeepFor = TimeSpan.FromHours(1);
        private static readonly ConcurrentDictionary<Guid, DateTime> Orders =
            new ConcurrentDictionary<Guid, DateTime>();

        public static void Mark(Guid baseOrderId)
        {
            // Marking an id again refreshes its time.
            Orders[baseOrderId] = DateTime.UtcNow;
            // Old entries are pruned only once more than 200 are stored; ConcurrentDictionary
            // allows removal while it is being enumerated.
            if (Orders.Count <= 200) return;
            var cutoff = DateTime.UtcNow - KeepFor;
            foreach (var e in Orders)
                if (e.Value < cutoff) Orders.TryRemove(e.Key, out _);
        }

        /// <summary>
        /// The age check hides entries older than KeepFor even before they are pruned.
        /// </summary>
        public static bool Contains(Guid baseOrderId) =>
            Orders.TryGetValue(baseOrderId, out var t) && DateTime.UtcNow - t < KeepFor;
    }
}
