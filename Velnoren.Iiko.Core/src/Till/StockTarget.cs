/*
 * Describes stock writes. Each StockTarget names a product and size, the new amount, and the
 * amount seen earlier in Expected, which a writer can compare with before writing. The result of a
 * batch splits into Written protocol items and Skipped entries that keep the product, size and
 * reason. Both lists start empty, and their references cannot be replaced.
 */
using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Позиция, которой ставят остаток, и остаток, наблюдённый до действия.</summary>
    internal sealed class StockTarget
    {
        /// <summary>Товар.</summary>
        public Guid ProductId { get; set; }

        /// <summary>Его размер.</summary>
        public Guid? SizeId { get; set; }

        /// <summary>Остаток.</summary>
        public decimal? Amount { get; set; }

        /// <summary>Наблюдение до.</summary>
        public StockSeen Expected { get; set; }
    }

    /// <summary>Наблюдённый остаток.</summary>
    internal sealed class StockSeen
    {
        /// <summary>Остаток в тот момент.</summary>
        public decimal Amount { get; set; }

        /// <summary>Дата последней операции.</summary>
        public string OperationAt { get; set; }
    }

    /// <summary>Позиция, которую воркер не записал, и причина.</summary>
    internal sealed class StockSkip
    {
        /// <summary>
        /// Names the skipped position by the same product and size pair as StockTarget.
        /// </summary>
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }

        /// <summary>Причина.</summary>
        public string Reason { get; set; } = "";
    }

    /// <summary>Итог записи остатков: что записано и что пропущено.</summary>
    internal sealed class StockApplyResult
    {
        /// <summary>Записанные позиции.</summary>
        public System.Collections.Generic.List<Velnoren.Iiko.Core.Protocol.StockItem> Written { get; } = new System.Collections.Generic.List<Velnoren.Iiko.Core.Protocol.StockItem>();

        /// <summary>Позиции, которые записать не вышло, и причины.</summary>
        public System.Collections.Generic.List<StockSkip> Skipped { get; } = new System.Collections.Generic.List<StockSkip>();
    }
}
