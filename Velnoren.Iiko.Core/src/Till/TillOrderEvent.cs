using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Заказ сменил статус, открылся или ушёл.
    /// </summary>
    internal sealed class TillOrderEvent
    {
        /// <summary>Заказ.</summary>
        public Guid IikoOrderId { get; set; }

        /// <summary>Маркетплейсовый номер.</summary>
        public string ExternalNumber { get; set; } = "";

        /// <summary>Статус заказа.</summary>
        public TillOrderStatus? Status { get; set; }

        /// <summary>Начальная загрузка после запуска воркера.</summary>
        public bool Initial { get; set; }

        /// <summary>Закрылся сторнированным целиком.</summary>
        public bool Storned { get; set; }

        /// <summary>Заказ сторно.</summary>
        public Guid? StornoOrderId { get; set; }

        /// <summary>Исчез.</summary>
        public bool Removed { get; set; }
    }
}
