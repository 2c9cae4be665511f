/*
 * The rule that the bonus discount on an order matches the bonuses actually spent for it: the
 * loyalty flow and the waiter confirm the sum they spent per order, and the bill check compares
 * the order's bonus discount against it. Shared by CoreRuntime, LoyaltyButton and WaiterService.
 */
using System;
using System.Collections.Concurrent;

namespace Velnoren.Iiko.Core.Orders
{
    internal sealed class BonusDiscountGuard
    {
        private readonly ConcurrentDictionary<Guid, long> _confirmed = new ConcurrentDictionary<Guid, long>();

        /// <summary>Records the bonus sum spent for the order; zero clears it.</summary>
        public void Confirm(Guid orderId, long sum)
        {
            if (sum == 0) _confirmed.TryRemove(orderId, out _);
            else _confirmed[orderId] = sum;
        }

        /// <summary>Null when the bill's bonus discount is covered by the bonuses confirmed spent, else what is wrong.</summary>
        public string? Check(Guid orderId, long discount)
        {
            _confirmed.TryGetValue(orderId, out var spent);
            return discount <= spent ? null : $"bonus discount {discount} against {spent} confirmed";
        }
    }
}
