/*
 * Reduces one WaiterOrderData to the WaiterOrder a phone receives. ToOrder copies ids and sums and
 * clips every string, using Clip and User. It keeps the first 30 items and splits the discounts
 * into ours, the OFFER's and the rest. Only when an OFFER type is given does it also fill
 * OfferDiscount and the merged lines from Lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Velnoren.Iiko.Core.Waiter
{
    /// <summary>The order as the admin shows it, with an OPAQUE iiko id instead of an invented one
    /// — the number is the only handle a human dictates. v1.0.20: the order's discount
    /// display for an order the Core can act on.</summary>
    internal static class WaiterOrders
    {
        /// <summary>At most this many items go out with an order.</summary>
        public const int MaxItems = 30;

        /// <summary>At most this many merged lines go out with an order.</summary>
        public const int MaxLines = 300;

        /// <summary>
        /// Limit for both a table's Name and its Section.
        /// </summary>
        internal const int MaxTableText = 100;

        /// <summary>
        /// Limit for item names and the waiter's name. MaxPhone is the limit for the guest phone.
        /// </summary>
        internal const int MaxName = 200;
        internal const int MaxPhone = 30;

        /// <summary>The order's view (v1.0.20): our own discount type, the OFFER type and the rest
        /// summed apart, plus the lines an OFFER applier needs when an OFFER type is given.</summary>
        public static WaiterOrder ToOrder(WaiterOrderData data, Guid? ourType, Guid? offerType = null)
        {
            // A null ourType gives 0, so OtherDiscounts then counts every type except the OFFER.
            var ourDiscount = ourType is { } type ? data.DiscountOf(type) : 0;
            // A null offerType gives 0, and in that case OfferDiscount and Lines are left null
            // further down.
            var offerDiscount = offerType is { } offer ? data.DiscountOf(offer) : 0;

            // OtherDiscounts is the total of every entry minus ours and the OFFER's, so 1000 - 300
            // - 200 gives 500. Math.Max keeps it at 0 or more, for example when ourType equals
            // offerType and that sum is taken off twice. Items are cut to 30 before mapping.
            var order = new WaiterOrder
            {
                IikoOrderId = data.Id,
                Number = data.Number,
                Status = StatusOf(data.Status),
                OpenedAt = data.OpenedAt,
                Tables = data.Tables.Select(t => new WaiterTable
                {
                    Number = t.Number,
                    Name = Clip(t.Name, MaxTableText),
                    Section = Clip(t.Section, MaxTableText),
                }).ToList(),
                Waiter = User(data.Waiter),
                Guests = Math.Max(0, data.Guests),
                FullSum = data.FullSum,
                ResultSum = data.ResultSum,

                // Our own discount type apart; every other type summed, the OFFER excluded.
                OurDiscount = ourDiscount,
                OtherDiscounts = Math.Max(0, data.Discounts.Sum(d => d.Sum) - ourDiscount - offerDiscount),
                GuestPhone = Clip(data.GuestPhone, MaxPhone),
                Items = data.Items.Take(MaxItems).Select(i => new WaiterItem
                {
                    Name = Clip(i.Name, MaxName) ?? "",
                    Amount = i.Amount,
                    Sum = i.Sum,
                }).ToList(),
            };

            // Without an OFFER type both properties stay null, and the JSON keeps its earlier
            // shape.
            if (offerType is not null)
            {
                order.OfferDiscount = offerDiscount;
                order.Lines = Lines(data.Lines, ourType, offerType.Value);
            }

            return order;
        }

        /// <summary>Lines with the OFFER and bonus discounts added back to their sums. Merged on
        /// (product, size) the way the Front Api merges equal rows — the applier targets one row per
        /// pair. v1.0.22: the line key carries the size, else «Лавандовый Чай» 400 и 600 merge into
        /// one 1000.</summary>
        internal static List<WaiterLine> Lines(
            IEnumerable<WaiterLineData> lines, Guid? bonusType, Guid offerType)
        {
            // merged keeps first-seen order. seen points to the same objects, so adding through
            // seen also updates merged.
            var merged = new List<WaiterLine>();
            var seen = new Dictionary<(Guid ProductId, Guid? SizeId), WaiterLine>();
            foreach (var line in lines)
            {
                // Rows with no quantity, or no product, give no line at all.
                if (line.Amount <= 0 || line.ProductId == Guid.Empty)
                    continue;

                // What pays the line: the paid cents plus the OFFER and bonus shares; discounts of
                // other types stay out.
                long discounts = 0;
                // Only the OFFER and bonus types are added back, each clamped to 0 or more. A key
                // equal to both types is still counted once.
                foreach (var discount in line.Discounts)
                    if (discount.Key == offerType || (bonusType is { } type && discount.Key == type))
                        discounts += Math.Max(0, discount.Value);

                // Paid 900 + OFFER 300 + bonus 100 gives 1300, and another type's 50 stays out. A
                // negative total is clamped to 0.
                var sum = Math.Max(0, line.Sum + discounts);

                // Two tea rows of size 400, each amount 1 and sum 300, merge into amount 2 and sum
                // 600. A size 600 row gets its own line.
                if (seen.TryGetValue((line.ProductId, line.SizeId), out var entry))
                {
                    entry.Amount += line.Amount;
                    entry.Sum += sum;
                }
                else
                {
                    entry = new WaiterLine
                    {
                        ProductId = line.ProductId,
                        SizeId = line.SizeId,
                        Amount = line.Amount,
                        Sum = sum,
                    };
                    seen[(line.ProductId, line.SizeId)] = entry;
                    merged.Add(entry);
                }
            }

            // The cap counts merged lines, and lines past 300 are dropped whole.
            return merged.Take(MaxLines).ToList();
        }

        /// <summary>
        /// Returns a new clipped copy, or null for null.
        /// </summary>
        public static WaiterUser? User(WaiterUser? user)
            => user is null ? null : new WaiterUser { Id = user.Id, Name = Clip(user.Name, MaxName) ?? "" };

        /// <summary>
        /// Every status other than Bill, closed or deleted ones included, reads as "open".
        /// </summary>
        public static string StatusOf(WaiterOrderStatus status)
            => status == WaiterOrderStatus.Bill ? "bill" : "open";

        /// <summary>Server-side clipping: strings arrive from the iiko plane and go out to the
        /// wi-fi client at the level a phone can show.</summary>
        internal static string? Clip(string? text, int max)
            => text is not null && text.Length > max ? text.Substring(0, max) : text;
    }
}
