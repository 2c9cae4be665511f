/*
 * Holds one product and size with its quantity and money, the unit that TillReceipt.Sum merges by
 * product and size.
 */
using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Строка чека кассы — товар для таблицы кассовых чеков движка.</summary>
    internal sealed class TillReceiptLine
    {
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        public decimal Amount { get; set; }
        /// <summary>Сумма позиции.</summary>
        public long Sum { get; set; }
    }
}
