using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Нажатие на кнопку воркера в редактировании заказа на кассе.
    /// </summary>
    internal sealed class OrderEditClick
    {
        /// <summary>Заказ с кассы.</summary>
        public Guid OrderId { get; set; }

        /// <summary>Его номер.</summary>
        public int? Number { get; set; }

        /// <summary>Заказ закрыт.</summary>
        public bool Closed { get; set; }

        /// <summary>Экран кассы.</summary>
        public ITillUi Ui { get; set; }

        /// <summary>Отцепляет обработчики и вернёт следующее нажатие.</summary>
        public Func<OrderEditClick> Detach { get; set; }

        /// <summary>Маркетплейсовый номер заказа.</summary>
        public string ExternalNumber { get; set; } = "";

        /// <summary>Текущий телефон открытого заказа.</summary>
        public Func<string> CurrentPhone { get; set; } = () => null;

        /// <summary>Записать телефон в заказ.</summary>
        public Action<string> SavePhone { get; set; } = _ => { };

        /// <summary>Снять телефон (гость убрал сам).</summary>
        public Action ClearPhone { get; set; } = () => { };

        /// <summary>Сумма заказа без бонусной скидки.</summary>
        public Func<Guid?, long> SumWithoutBonus { get; set; } = _ => 0;

        /// <summary>Бонусная скидка, уже стоящая на заказе.</summary>
        public Func<Guid, long> BonusDiscount { get; set; } = _ => 0;

        /// <summary>Поставить скидку бонусами; вернёт текст ошибки или null.</summary>
        public Func<Guid, long, string> ApplyBonusDiscount { get; set; } = (_, _) => "касса не умеет";

        /// <summary>Снять свою скидку этого заказа; вернёт текст ошибки или null.</summary>
        public Func<Guid, string> RemoveBonusDiscount { get; set; } = _ => null;

        /// <summary>Позиции заказа.</summary>
        public Func<List<TillReceiptLine>> Lines { get; set; } = () => new List<TillReceiptLine>();

        /// <summary>Заказ всё ещё открыт на кассе.</summary>
        public Func<bool> StillOpen { get; set; } = () => true;
    }
}
