/*
 * Describes a till order with its payments, and the outcome of reversing one. TillOrder keeps the
 * payments already made, each with its type and sum, and also a set of payment ids. PastPayments
 * has no default and can be null, while PaymentIds starts as an empty set.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Заказ кассы: номер, итог, статус и оплаты.</summary>
    internal sealed class TillOrder
    {
        /// <summary>Заказ iiko.</summary>
        public Guid Id { get; set; }

        /// <summary>Номер на экране.</summary>
        public int Number { get; set; }

        /// <summary>Маркетплейсовый номер.</summary>
        public string ExternalNumber { get; set; } = "";

        /// <summary>Итог заказа.</summary>
        public long Total { get; set; }

        public TillOrderStatus Status { get; set; }

        /// <summary>Проведённые оплаты.</summary>
        public List<TillPastPayment> PastPayments { get; set; }

        /// <summary>Id оплат заказа.</summary>
        public HashSet<Guid> PaymentIds { get; set; } = new HashSet<Guid>();
    }

    /// <summary>Проведённая оплата: тип и сумма.</summary>
    internal sealed class TillPastPayment
    {
        /// <summary>
        /// The payment type may be absent, so a past payment can carry a sum with no type.
        /// </summary>
        public Guid? PaymentTypeId { get; set; }
        public long Sum { get; set; }
    }

    /// <summary>Итог сторно.</summary>
    internal sealed class TillStornoResult
    {
        /// <summary>Сторно прошло.</summary>
        public bool Storned { get; set; }

        /// <summary>Заказ сторно.</summary>
        public Guid? StornoOrderId { get; set; }
    }
}
