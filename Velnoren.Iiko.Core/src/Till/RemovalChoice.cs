/*
 * Picks a removal type of the wanted kind, preferring one that needs no comment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Выбор типа удаления нужного вида; типы без обязательного комментария — первыми.
    /// </summary>
    internal static class RemovalChoice
    {
        /// <summary>
        /// OrderBy is stable, so types with the same comment need keep their input order; the
        /// result is null when no type is of the wanted kind.
        /// </summary>
        public static T Pick<T>(
            IEnumerable<T> types, Func<T, bool> wantedKind, Func<T, bool> commentRequired) where T : class =>
            types.Where(wantedKind).OrderBy(t => commentRequired(t) ? 1 : 0).FirstOrDefault();
    }
}
