/*
 * Gathers the till's lookup lists in one object: payment types, order types, removal types and
 * hall tables. Three lists start empty, but Tables starts null. The JsonProperty attribute makes
 * Newtonsoft.Json leave the Tables key out while it is null, though an empty list is still
 * written.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Справочники кассы: типы оплаты, типы заказов, типы списаний и столы.</summary>
    internal sealed class TillDictionaries
    {
        /// <summary>Типы оплат.</summary>
        public List<TillPaymentType> PaymentTypes { get; set; } = new List<TillPaymentType>();

        /// <summary>Типы заказов.</summary>
        public List<TillOrderType> OrderTypes { get; set; } = new List<TillOrderType>();

        /// <summary>Типы списаний.</summary>
        public List<TillRemovalType> RemovalTypes { get; set; } = new List<TillRemovalType>();

        /// <summary>Столы и секции залов.</summary>
        [Newtonsoft.Json.JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public List<TillTable> Tables { get; set; }
    }

    /// <summary>Стол зала.</summary>
    internal sealed class TillTable
    {
        public Guid Id { get; set; }
        public int Number { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Section name and id describe the hall section together, and both are nullable for a
        /// table with no section.
        /// </summary>
        public string Section { get; set; }
        public Guid? SectionId { get; set; }
    }

    /// <summary>Тип оплаты.</summary>
    internal sealed class TillPaymentType
    {
        /// <summary>Тип оплаты.</summary>
        public Guid Id { get; set; }

        /// <summary>Имя типа оплаты.</summary>
        public string Name { get; set; } = "";

        /// <summary>Вид типа оплаты.</summary>
        public string Kind { get; set; } = "";

        /// <summary>
        /// Whether this payment type is switched on. It defaults to false, so an entry built
        /// without setting it reads as off.
        /// </summary>
        public bool Enabled { get; set; }
    }

    /// <summary>Тип заказа.</summary>
    internal sealed class TillOrderType
    {
        /// <summary>Тип заказа.</summary>
        public Guid Id { get; set; }

        /// <summary>Имя типа заказа.</summary>
        public string Name { get; set; } = "";

        /// <summary>Тип сервиса.</summary>
        public string ServiceType { get; set; } = "";

        /// <summary>
        /// Active flag for the order type, false by default like Enabled above.
        /// </summary>
        public bool Active { get; set; }
    }

    /// <summary>Тип списания.</summary>
    internal sealed class TillRemovalType
    {
        /// <summary>Тип списания.</summary>
        public Guid Id { get; set; }

        /// <summary>Имя типа списания.</summary>
        public string Name { get; set; } = "";

        /// <summary>Вид списания.</summary>
        public string Writeoff { get; set; } = "";
    }
}
