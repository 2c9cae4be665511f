/*
 * Turns till kitchen orders into a board of order numbers in three columns: cooking, ready and
 * recently served. From goes through each till order and works out its stage from the order status
 * and its non-deleted items. It then puts the order number into a column, and merges orders that
 * share a base order id into per-order progress with item lines. The constructor removes
 * duplicates and overlaps between columns, so callers may pass raw lists. ServedMark decides, for
 * both the served column and the progress lists, whether a close is recent enough to show.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Показ кухни: готовим / готовы / закрыты. Без имён гостей и блюд — только
    /// номер. Готовые, но закрытые из кассы, живут окном — см. <see cref="ServedWindow"/>.
    /// </summary>
    internal sealed class KitchenBoard
    {
        /// <summary>
        /// Cap keeps at most this many progress orders.
        /// </summary>
        internal const int MaxOrders = 300;
        /// <summary>
        /// Progress copies at most this many item lines into each order, after dropping items that
        /// have no product id.
        /// </summary>
        internal const int MaxOrderItems = 100;

        /// <summary>Насколько свежим должно быть закрытие, чтобы кухня показала
        /// готовый номер.</summary>
        internal static readonly TimeSpan ServedWindow = TimeSpan.FromMinutes(15);

        /// <summary>
        /// ServedMark still accepts a close up to this far ahead of now and reports it as 0 seconds
        /// ago; any close later than that is dropped.
        /// </summary>
        private static readonly TimeSpan ServedFutureLimit = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Null served and progress lists become empty, while cooking and ready must not be null
        /// because SortedSet rejects a null source.
        /// </summary>
        public KitchenBoard(
            IEnumerable<int> cooking, IEnumerable<int> ready,
            IEnumerable<ServedNumber> served = null,
            IEnumerable<KitchenOrderProgress> orders = null,
            IEnumerable<KitchenOrderProgress> servedUnmarked = null,
            bool ordersComplete = true)
        {
            Orders = (orders ?? Enumerable.Empty<KitchenOrderProgress>()).ToArray();
            ServedUnmarked = (servedUnmarked ?? Enumerable.Empty<KitchenOrderProgress>()).ToArray();
            OrdersComplete = ordersComplete;
            // SortedSets remove duplicates and sort ascending, and a number found in both lists
            // stays only in cooking: cooking [5, 3, 5] with ready [3, 7] gives Cooking [3, 5] and
            // Ready [7].
            var c = new SortedSet<int>(cooking);
            var r = new SortedSet<int>(ready);
            r.ExceptWith(c);
            Cooking = c.ToArray();
            Ready = r.ToArray();
            // Served drops numbers still cooking or ready and keeps the freshest close per number,
            // then lists the oldest close first: (9, 120 s), (9, 30 s), (4, 600 s) give 4 and then
            // 9 at 30 s.
            Served = served == null ? new ServedNumber[0]
                : served.Where(s => !c.Contains(s.Number) && !r.Contains(s.Number))
                        .GroupBy(s => s.Number)
                        .Select(g => g.OrderBy(s => s.AgoSeconds).First())
                        .OrderByDescending(s => s.AgoSeconds)
                        .ThenBy(s => s.Number).ToArray();
        }

        /// <summary>Номера у кухни по возрастанию.</summary>
        public IReadOnlyList<int> Cooking { get; }
        public IReadOnlyList<int> Ready { get; }

        public IReadOnlyList<ServedNumber> Served { get; }

        public IReadOnlyList<KitchenOrderProgress> Orders { get; }
        public IReadOnlyList<KitchenOrderProgress> ServedUnmarked { get; }

        public bool OrdersComplete { get; }

        /// <summary>Сравнение только по составу: давность закрытий не сравнивается.</summary>
        public bool SameAs(KitchenBoard other) =>
            Cooking.SequenceEqual(other.Cooking) && Ready.SequenceEqual(other.Ready)
            && Served.Select(s => s.Number).SequenceEqual(other.Served.Select(s => s.Number));

        /// <summary>Не больше <see cref="MaxOrders"/> заказов: закрытые отбрасываются
        /// первыми, результат — по номеру.</summary>
        public static List<KitchenOrderProgress> Cap(IEnumerable<KitchenOrderProgress> orders) =>
            orders.OrderBy(o => o.Status == KitchenOrderProgress.Served ? 1 : 0).ThenBy(o => o.Number)
                .Take(MaxOrders).OrderBy(o => o.Number).ThenBy(o => o.IikoOrderId).ToList();

        /// <summary>
        /// Uses the local clock as now and marks the orders as complete.
        /// </summary>
        public static KitchenBoard From(IEnumerable<TillKitchenOrder> orders) =>
            From(orders, DateTime.Now, true);

        public static KitchenBoard From(
            IEnumerable<TillKitchenOrder> orders, DateTime now, bool ordersComplete = true)
        {
            var cook = new List<int>();
            var ready = new List<int>();
            var marks = new List<ServedNumber>();
            var progress = new Dictionary<Guid, OrderParts>();
            foreach (var o in orders)
            {
                // Orders without a positive number are skipped entirely, so they appear neither on
                // the board nor in progress.
                if (o == null || o.Number <= 0) continue;
                // Null and deleted items are ignored both for the stage and for the item lines.
                var live = (o.Items ?? new List<TillKitchenItem>())
                    .Where(i => i != null && !i.Deleted).ToList();
                var stage = StageOf(o, live);
                // Till orders with the same base order id are merged into one progress entry; an
                // empty base id keeps the order off the progress lists but still on the board.
                if (o.BaseOrderId != Guid.Empty)
                {
                    if (!progress.TryGetValue(o.BaseOrderId, out var parts))
                        progress[o.BaseOrderId] = parts = new OrderParts(o.BaseOrderId, o.Number);
                    parts.Add(stage, live);
                }
                // A served order is shown only if it has a close within ServedWindow; otherwise
                // its number leaves the board.
                if (stage == Stage.Served)
                {
                    var mark = ServedMark(o.Number, live, now);
                    if (mark != null) marks.Add(mark);
                }
                else (stage == Stage.Ready ? ready : cook).Add(o.Number);
            }
            var progressed = new List<KitchenOrderProgress>();
            var unmarked = new List<KitchenOrderProgress>();
            Progress(progress.Values, now, progressed, unmarked);
            return new KitchenBoard(cook, ready, marks, progressed, unmarked, ordersComplete);
        }

        /// <summary>Заказ считают готовым, когда всё живое в нём готово.</summary>
        private static Stage StageOf(TillKitchenOrder order, List<TillKitchenItem> live)
        {
            // Served is tested before Ready, and All is true on an empty list, so an order with no
            // live items counts as served.
            if (order.Status == TillKitchenStatus.Served
                || live.All(i => i.Status == TillKitchenItemStatus.Served)) return Stage.Served;
            // Ready when the order status says so or when every live item is processed or served;
            // any other item status keeps the order cooking.
            if (order.Status == TillKitchenStatus.CookingCompleted
                || order.Status == TillKitchenStatus.Packed
                || live.All(i => i.Status == TillKitchenItemStatus.Processed
                    || i.Status == TillKitchenItemStatus.Served)) return Stage.Ready;
            return Stage.Cooking;
        }

        /// <summary>
        /// Collects all till orders of one base order: Number comes from the first one seen, and
        /// the flags record whether any part is still cooking or ready.
        /// </summary>
        private sealed class OrderParts
        {
            public OrderParts(Guid id, int number) { Id = id; Number = number; }
            public Guid Id { get; }
            public int Number { get; }
            public List<TillKitchenItem> Live { get; } = new List<TillKitchenItem>();
            public bool AnyCooking { get; private set; }
            public bool AnyReady { get; private set; }

            public void Add(Stage stage, List<TillKitchenItem> live)
            {
                if (stage == Stage.Cooking) AnyCooking = true;
                if (stage == Stage.Ready) AnyReady = true;
                Live.AddRange(live);
            }
        }
        private enum Stage { Cooking, Ready, Served }

        private static void Progress(
            IEnumerable<OrderParts> orders, DateTime now,
            List<KitchenOrderProgress> result, List<KitchenOrderProgress> unmarked)
        {
            foreach (var o in orders)
            {
                string status; List<KitchenOrderProgress> list = result;
                // The least advanced part sets the status, so one cooking part makes the whole
                // order cooking even if its other parts are served.
                if (o.AnyCooking) status = KitchenOrderProgress.Cooking;
                else if (o.AnyReady) status = KitchenOrderProgress.Ready;
                else
                {
                    status = KitchenOrderProgress.Served;
                    // A served order with no recent close goes to the unmarked list, not the main
                    // one, judged by the same window as the board.
                    if (ServedMark(o.Number, o.Live, now) == null) list = unmarked;
                }
                list.Add(new KitchenOrderProgress
                {
                    IikoOrderId = o.Id, Number = o.Number, Status = status,
                    Items = o.Live
                        .Where(i => i.ProductId != null && i.ProductId != Guid.Empty)
                        .Take(MaxOrderItems)
                        .Select(i => new KitchenItemProgress
                        {
                            ProductId = i.ProductId.Value, SizeId = i.SizeId,
                            Amount = i.Amount,
                            Status = KitchenItemProgress.StatusOf(i.Status)
                        }).ToList()
                });
            }
            // Dictionary order is unspecified, so both lists are sorted by number and then by
            // order id, which keeps equal numbers in a fixed order.
            result.Sort(ByNumber); unmarked.Sort(ByNumber);
        }

        private static int ByNumber(KitchenOrderProgress a, KitchenOrderProgress b)
        {
            var byNumber = a.Number.CompareTo(b.Number);
            return byNumber != 0 ? byNumber : a.IikoOrderId.CompareTo(b.IikoOrderId);
        }

        private static ServedNumber ServedMark(int number, List<TillKitchenItem> live, DateTime now)
        {
            // Only the latest close counts: closes at 12:00 and 12:10 with now at 12:20 give 600
            // seconds; with now at 12:25 the 15-minute window is reached and null is returned.
            var closes = live.Where(i => i.ServedAt != null).Select(i => i.ServedAt.Value).ToList();
            if (closes.Count == 0) return null;
            var ago = now - closes.Max();
            if (ago >= ServedWindow || ago < -ServedFutureLimit) return null;
            // A close up to ServedFutureLimit ahead gives a negative span, which is shown as 0
            // seconds.
            return new ServedNumber(number, Math.Max(0, (int)ago.TotalSeconds));
        }

        public override string ToString() =>
            "cooking [" + string.Join(", ", Cooking) + "], ready [" + string.Join(", ", Ready)
            + "], served [" + string.Join(", ", Served.Select(s => s.Number)) + "]";
    }
}
