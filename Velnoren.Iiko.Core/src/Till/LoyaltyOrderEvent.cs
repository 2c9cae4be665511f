/*
 * Carries one loyalty event for an order to the engine. It can be a close with purchase amount and
 * discounts, a partial return through Returned and StornoId, or a full cancellation through
 * Reverted and Removed. The properties are set on their own and nothing here checks them against
 * each other. Change starts as "deleted" until a caller sets it.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Событие лояльности по заказу: закрыт, разворот частичным возвратом,
    /// аннулирование целиком.
    /// </summary>
    internal sealed class LoyaltyOrderEvent
    {
        /// <summary>Заказ iiko.</summary>
        public Guid IikoOrderId { get; set; }

        /// <summary>Заказ с киоска.</summary>
        public bool Kiosk { get; set; }

        /// <summary>Номер заказа на экране.</summary>
        public int? Number { get; set; }

        /// <summary>Телефон гостя.</summary>
        public string Phone { get; set; }

        /// <summary>Сумма покупки.</summary>
        public long Amount { get; set; }

        /// <summary>Заказ закрыт.</summary>
        public bool Closed { get; set; }

        /// <summary>
        /// Close time is kept as text and starts empty rather than null, so a reader gets an empty
        /// string when no time was set.
        /// </summary>
        public string ClosedAt { get; set; } = "";

        /// <summary>Сработала отмена заказа целиком.</summary>
        public bool Reverted { get; set; }

        /// <summary>«added» — открыт заново, «deleted» — пропал.</summary>
        public string Change { get; set; } = "deleted";

        /// <summary>Заказ исчез.</summary>
        public bool Removed { get; set; }

        /// <summary>Заказ сторно.</summary>
        public Guid? StornoId { get; set; }

        /// <summary>Возвращённая сумма.</summary>
        public long? Returned { get; set; }

        /// <summary>Скидки заказа, по типу скидки.</summary>
        public Dictionary<Guid, long> Discounts { get; set; } = new Dictionary<Guid, long>();
    }
}
