/*
 * Shapes orders as a guest sees them. TillGuestOrder carries the number, state, close time and
 * total of one order, plus a list of TillGuestLine items with names for display. TillUser names
 * the cashier. The types only hold values, and nothing here fills or checks them.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Один заказ со стола, как его видит гость.</summary>
    internal sealed class TillGuestOrder
    {
        /// <summary>Заказ iiko.</summary>
        public Guid IikoOrderId { get; set; }

        /// <summary>Номер на экране — чтобы гость узнавал его у себя.</summary>
        public int? Number { get; set; }

        /// <summary>
        /// Guest phone, which may be null, unlike the string fields below that start empty.
        /// </summary>
        public string Phone { get; set; }

        /// <summary>Маркетплейсовый номер заказа.</summary>
        public string ExternalNumber { get; set; } = "";

        public TillOrderStatus Status { get; set; }

        /// <summary>Заказ сторнирован целиком.</summary>
        public bool Storned { get; set; }

        /// <summary>Копия заказа после сторно.</summary>
        public bool StornoCopy { get; set; }

        /// <summary>Когда закрыт.</summary>
        public DateTime? ClosedAt { get; set; }

        /// <summary>Итог заказа.</summary>
        public long Total { get; set; }

        public List<TillGuestLine> Lines { get; set; } = new List<TillGuestLine>();
    }

    /// <summary>Позиция заказа со стола: товар, размер, сумма.</summary>
    internal sealed class TillGuestLine
    {
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Size name, null by default, unlike Name, which starts empty.
        /// </summary>
        public string Size { get; set; }
        public decimal Amount { get; set; }
        /// <summary>
        /// Line money as a whole number, while Amount is a decimal quantity.
        /// </summary>
        public long Sum { get; set; }
    }

    /// <summary>Кассир.</summary>
    internal sealed class TillUser
    {
        public Guid Id { get; set; }

        /// <summary>Отображаемое имя.</summary>
        public string Name { get; set; } = "";
    }
}
