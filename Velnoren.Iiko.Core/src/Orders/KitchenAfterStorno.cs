/*
 * Asks the till to serve an order to the kitchen after a reversal. Any exception is logged as a
 * warning and swallowed, so the caller carries on.
 */
using System;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Orders
{
    internal static class KitchenAfterStorno
    {
        public static void Serve(ITillOrders orders, Guid iikoOrderId, Action<LogLevel, string, Exception> log)
        {
            try { orders.ServeKitchen(iikoOrderId); }
            catch (Exception e)
            {
                log(LogLevel.Warning, $"kitchen of storned order {iikoOrderId} left as is", e);
            }
        }
    }
}
