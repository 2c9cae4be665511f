/*
 * Keeps process-wide sets of the payment items and orders that the kiosk flow is running now.
 * KioskPaymentSystem checks them before it accepts a payment or a return. Each Expect call adds an
 * id and returns a handle, and disposing the handle removes that id again.
 */
using System;
using System.Collections.Concurrent;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Разрешения процессора платежей: какие оплаты и возвраты киоск сейчас ждёт.</summary>
    internal static class KioskPaymentGuard
    {
        private static readonly ConcurrentDictionary<Guid, byte> Payments = new ConcurrentDictionary<Guid, byte>();
        private static readonly ConcurrentDictionary<Guid, byte> Returns = new ConcurrentDictionary<Guid, byte>();

        /// <summary>Ждёт ли киоск эту оплату.</summary>
        public static bool PaymentExpected(Guid paymentItemId) => Payments.ContainsKey(paymentItemId);

        /// <summary>
        /// Any pending return at all allows every return, not just the one for that order.
        /// </summary>
        public static bool ReturnExpected => !Returns.IsEmpty;

        public static IDisposable ExpectPayment(Guid paymentItemId)
        {
            Payments[paymentItemId] = 0;
            return new Release(() => Payments.TryRemove(paymentItemId, out _));
        }

        public static IDisposable ExpectReturn(Guid orderId)
        {
            Returns[orderId] = 0;
            return new Release(() => Returns.TryRemove(orderId, out _));
        }

        private sealed class Release : IDisposable
        {
            private Action _action;
            public Release(Action action) => _action = action;
            public void Dispose()
            {
                // Clearing the action makes a second Dispose do nothing.
                _action?.Invoke();
                _action = null;
            }
        }
    }
}
