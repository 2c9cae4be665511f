/*
 * Finds tables the till knows and caps the table list for dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Столы, которые знает касса.
    /// </summary>
    internal static class TillTables
    {
        /// <summary>
        /// ForDictionaries keeps at most this many tables.
        /// </summary>
        public const int MaxSent = 500;

        /// <summary>
        /// Linear search with an id selector supplied by the caller; a missing table throws
        /// table_not_found with the number of tables searched.
        /// </summary>
        public static T Find<T>(IReadOnlyCollection<T> tables, Func<T, Guid> id, Guid wanted) where T : class
        {
            foreach (var t in tables)
                if (id(t) == wanted) return t;
            throw NotFound(wanted, tables.Count);
        }

        public static TillOperationException NotFound(Guid wanted, int seen) =>
            new TillOperationException("table_not_found", "needs_human",
                $"Стола {wanted} из настроек точки нет на кассе (столов на кассе: {seen})", false);

        /// <summary>
        /// Столы для справочников по залу, номеру и id — не больше <c>MaxSent</c>;
        /// сколько отброшено — в <paramref name="dropped"/>.
        /// </summary>
        public static List<TillTable> ForDictionaries(
            IEnumerable<TillTable> tables, out int dropped)
        {
            // Sorting first makes the kept tables the same for the same input: by section using
            // ordinal comparison with null as empty, then by number, then by id.
            var all = tables
                .OrderBy(t => t.Section ?? "", StringComparer.Ordinal)
                .ThenBy(t => t.Number).ThenBy(t => t.Id).ToList();
            // For 520 tables, dropped is 20 and the last 20 after sorting are removed; for 500 or
            // fewer, dropped is 0.
            dropped = Math.Max(0, all.Count - MaxSent);
            if (dropped > 0) all.RemoveRange(MaxSent, dropped);
            return all;
        }
    }
}
