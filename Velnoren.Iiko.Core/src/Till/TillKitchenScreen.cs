/*
 * Turns iiko kitchen states into the progress shown on a queue screen, and detects when that
 * progress changed. FromIiko maps status names to TillKitchenStatus, and StatusOf maps item states
 * to plain strings. KitchenOrderProgress and its items are compared field by field through SameAs
 * and SameList, so a caller can skip an update when the new list equals the old one. ServedNumber
 * pairs a served order number with its age in seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Статус блюда на кухонном экране.</summary>
    internal static class TillKitchenStatuses
    {
        /// <summary>Статус по имени статуса iiko; неизвестный — готовится.</summary>
        public static TillKitchenStatus FromIiko(string name)
        {
            // Names are compared exactly, case included, and any other name, null too, falls to
            // CookingStarted. Example: "Idle" gives New, "Processed" gives CookingCompleted, and
            // "Cooking" gives CookingStarted.
            switch (name)
            {
                case "New":
                case "Idle":
                    return TillKitchenStatus.New;
                case "CookingCompleted":
                case "Processed":
                    return TillKitchenStatus.CookingCompleted;
                case "Packed":
                    return TillKitchenStatus.Packed;
                case "Served":
                    return TillKitchenStatus.Served;
                default:
                    return TillKitchenStatus.CookingStarted;
            }
        }
    }

    /// <summary>Заказ кухонного экрана и его блюда с состояниями.</summary>
    internal sealed class TillKitchenOrder
    {
        /// <summary>Заказ, к которому он относится.</summary>
        public Guid BaseOrderId { get; set; }

        /// <summary>Его номер: кухня зовёт готовый заказ им.</summary>
        public int Number { get; set; }

        /// <summary>Статус заказа на кухне.</summary>
        public TillKitchenStatus Status { get; set; }

        /// <summary>Блюда с их состояниями.</summary>
        public List<TillKitchenItem> Items { get; set; } = new List<TillKitchenItem>();
    }

    /// <summary>Блюдо заказа: состояние на кухне, размер и удалена ли позиция.</summary>
    internal sealed class TillKitchenItem
    {
        /// <summary>Товар позиции.</summary>
        public Guid? ProductId { get; set; }

        /// <summary>Состояние блюда на кухне.</summary>
        public TillKitchenItemStatus Status { get; set; }

        /// <summary>Размер позиции.</summary>
        public Guid? SizeId { get; set; }

        public decimal Amount { get; set; }

        /// <summary>Позиция удалена.</summary>
        public bool Deleted { get; set; }

        /// <summary>Когда блюдо выдано.</summary>
        public DateTime? ServedAt { get; set; }
    }

    /// <summary>Ход заказа для экрана очереди: готовится, готов или выдан.</summary>
    internal sealed class KitchenOrderProgress
    {
        /// <summary>Заказ готовится.</summary>
        public const string Cooking = "cooking";

        /// <summary>Заказ готов.</summary>
        public const string Ready = "ready";

        /// <summary>Заказ выдан.</summary>
        public const string Served = "served";

        /// <summary>Заказ iiko.</summary>
        public Guid IikoOrderId { get; set; }

        /// <summary>Номер заказа на экране.</summary>
        public int Number { get; set; }

        /// <summary>Статус заказа.</summary>
        public string Status { get; set; } = Cooking;

        /// <summary>Блюда заказа.</summary>
        public List<KitchenItemProgress> Items { get; set; } = new List<KitchenItemProgress>();

        /// <summary>Тот же заказ в том же состоянии.</summary>
        public bool SameAs(KitchenOrderProgress other)
        {
            // The cheap checks come first: id, number, status and item count must all match before
            // items are compared. other must not be null.
            if (IikoOrderId != other.IikoOrderId
                || Number != other.Number
                || Status != other.Status
                || Items.Count != other.Items.Count)
                return false;
            // Items are compared pairwise in order, so the same dishes in another order count as
            // different. Zip stops at the shorter list, which is why the counts were checked equal
            // first.
            return Items.Zip(other.Items, (a, b) => a.SameAs(b))
                .All(same => same);
        }

        /// <summary>Два списка заказов совпадают по порядку и состояниям.</summary>
        public static bool SameList(IReadOnlyList<KitchenOrderProgress> a, IReadOnlyList<KitchenOrderProgress> b)
        {
            // The count is checked first, because Zip would otherwise ignore extra orders at the
            // end of the longer list. Two empty lists are equal.
            if (a.Count != b.Count)
                return false;
            // Order matters: [A, B] and [B, A] are different lists.
            return a.Zip(b, (x, y) => x.SameAs(y))
                .All(same => same);
        }
    }

    /// <summary>Ход одного блюда заказа.</summary>
    internal sealed class KitchenItemProgress
    {
        /// <summary>Ещё не начато.</summary>
        public const string Idle = "idle";

        /// <summary>Готовится.</summary>
        public const string Cooking = "cooking";

        /// <summary>Готово.</summary>
        public const string Ready = "ready";

        /// <summary>Выдано.</summary>
        public const string Served = "served";

        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        /// <summary>
        /// SameAs compares quantity exactly as a decimal, so 1 and 1.0 match but 1 and 2 do not.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>Статус блюда.</summary>
        public string Status { get; set; } = Idle;

        /// <summary>То же блюдо в том же состоянии.</summary>
        public bool SameAs(KitchenItemProgress other)
        {
            // Status strings compare by value, and a null size equals only another null size.
            return ProductId == other.ProductId
                && SizeId == other.SizeId
                && Amount == other.Amount
                && Status == other.Status;
        }

        /// <summary>Статус блюда по состоянию iiko.</summary>
        public static string StatusOf(TillKitchenItemStatus status)
        {
            // Only Idle, Processed and Served have their own strings, and every other item state
            // shows as cooking. Processed maps to ready, in line with FromIiko, where "Processed"
            // gives CookingCompleted.
            switch (status)
            {
                case TillKitchenItemStatus.Idle:
                    return Idle;
                case TillKitchenItemStatus.Processed:
                    return Ready;
                case TillKitchenItemStatus.Served:
                    return Served;
                default:
                    return Cooking;
            }
        }
    }

    /// <summary>Выданный заказ: номер и сколько секунд назад выдан.</summary>
    internal sealed class ServedNumber
    {
        /// <summary>Номер заказа.</summary>
        public int Number { get; }

        /// <summary>Сколько секунд назад выдан.</summary>
        public int AgoSeconds { get; }

        /// <summary>
        /// Both values are fixed at construction. AgoSeconds is not checked, so a negative age is
        /// kept as given.
        /// </summary>
        public ServedNumber(int number, int agoSeconds)
        {
            Number = number;
            AgoSeconds = agoSeconds;
        }
    }
}
