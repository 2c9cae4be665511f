/*
 * Holds one till receipt for the engine and merges its lines. Sum folds raw order lines into one
 * line per product and size pair, so a receipt built from it lists each item once with its total
 * quantity and money.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Чек заказа кассы для движка.</summary>
    internal sealed class TillReceipt
    {
        /// <summary>Заказ iiko.</summary>
        public Guid IikoOrderId { get; set; }

        /// <summary>Номер заказа на экране.</summary>
        public int? Number { get; set; }

        /// <summary>Телефон гостя.</summary>
        public string Phone { get; set; }

        /// <summary>Итог чека.</summary>
        public long Total { get; set; }

        /// <summary>Когда заказ закрыт.</summary>
        public string ClosedAt { get; set; } = "";

        /// <summary>Откуда чек.</summary>
        public string Source { get; set; } = "till";

        /// <summary>Чек сторно — к какому заказу.</summary>
        public Guid? StornoOf { get; set; }

        /// <summary>Кассир.</summary>
        public TillUser Cashier { get; set; }

        /// <summary>Строки чека.</summary>
        public List<TillReceiptLine> Lines { get; set; } = new List<TillReceiptLine>();

        /// <summary>Сводит строки по товару и размеру, пропуская пустые; порядок первого появления сохраняется.</summary>
        public static List<TillReceiptLine> Sum(IEnumerable<TillReceiptLine> items)
        {
            var result = new List<TillReceiptLine>();
            var index = new Dictionary<(Guid, Guid?), TillReceiptLine>();
            foreach (var line in items)
            {
                // Lines with zero or negative quantity, or with an empty product id, are dropped,
                // so a return line with a negative Amount is not netted against a sale.
                if (line.Amount <= 0 || line.ProductId == Guid.Empty)
                    continue;
                // The key is product plus size, and a null size is its own key. So one product
                // with and without a size stays as two lines. Example: cola x1 for 100, then cola
                // x2 for 200, gives one line of cola x3 for 300.
                if (index.TryGetValue((line.ProductId, line.SizeId), out var existing))
                {
                    existing.Amount += line.Amount;
                    existing.Sum += line.Sum;
                }
                else
                {
                    // A new object is built instead of keeping the input line, so the running
                    // totals never change the caller's lines.
                    var copy = new TillReceiptLine
                    {
                        ProductId = line.ProductId,
                        SizeId = line.SizeId,
                        Amount = line.Amount,
                        Sum = line.Sum,
                    };
                    index[(line.ProductId, line.SizeId)] = copy;
                    result.Add(copy);
                }
            }
            return result;
        }
    }
}
