using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Чек пробили — заказ закрыли, деньги и скидки уже на заказе.
    /// </summary>
    internal sealed class TillBillEvent
    {
        /// <summary>Заказ iiko, по которому пробили чек.</summary>
        public Guid OrderId { get; set; }

        /// <summary>Номер заказа на экране кассы.</summary>
        public int Number { get; set; }

        /// <summary>Минусы заказа, по типу скидки: бонусы, сертификат, промокод.</summary>
        public Dictionary<Guid, long> Discounts { get; set; } = new Dictionary<Guid, long>();
    }
}
