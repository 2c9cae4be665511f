using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Нажатие на закрытый заказ в списке iiko.
    /// </summary>
    internal sealed class ClosedOrderClick
    {
        /// <summary>Нажатый заказ iiko.</summary>
        public Guid OrderId { get; set; }

        /// <summary>Маркетплейсовый номер.</summary>
        public string ExternalNumber { get; set; } = "";

        /// <summary>Имя кассира.</summary>
        public string CashierName { get; set; } = "";

        /// <summary>Экран кассы.</summary>
        public ITillUi Ui { get; set; }
    }
}
