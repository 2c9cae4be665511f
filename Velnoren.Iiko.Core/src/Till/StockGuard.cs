/*
 * Decides whether a cashier changed a stock line on the till after a snapshot was taken.
 */
using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Изменил ли кассир строку склада после снимка.
    /// </summary>
    internal static class StockGuard
    {
        private const decimal Tolerance = 0.0005M;

        public static bool ChangedByCashier(
            StockTarget item, bool onTill, decimal amount, DateTime? operationAt, DateTime snapshotAt)
        {
            var expected = item.Expected;
            // Without a snapshot entry, the line counts as changed only if it is on the till and
            // its operation time, converted to UTC, is later than snapshotAt.
            if (expected == null) return onTill && operationAt.HasValue
                && operationAt.Value.ToUniversalTime() > snapshotAt;
            // A line from the snapshot that is no longer on the till counts as changed.
            if (!onTill) return true;
            var oat = operationAt.HasValue ? Protocol.Json.Timestamp(operationAt.Value) : null;
            // Otherwise, an amount difference above 0.0005 or a different formatted operation time
            // counts as a change.
            return Math.Abs(amount - expected.Amount) > Tolerance || oat != expected.OperationAt;
        }
    }
}
