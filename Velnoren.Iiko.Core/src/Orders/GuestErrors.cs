/*
 * Turns a till exception into one short message for the cashier. Describe walks the exception and
 * its InnerException chain and returns the first message that Known recognises. If no link is
 * recognised, it falls back to the exception's own text, then to a fixed default. IsKnown walks
 * the chain the same way and only reports whether any link matched.
 */
using System;
using Velnoren.Iiko.Core.Waiter;

namespace Velnoren.Iiko.Core.Orders
{
    internal static class GuestErrors
    {
        public static string Describe(Exception e)
        {
            // The outermost exception is checked first, so a recognised wrapper wins over what it
            // wraps. For example, a TimeoutException wrapping an EntityModifiedException yields
            // the busy message.
            for (var cur = e; cur != null; cur = cur.InnerException)
            {
                var known = Known(cur);
                if (known != null) return known;
            }

            // Only one level of AggregateException is unwrapped; any other exception uses its own
            // message. TrimEnd removes every trailing dot, so "Order locked..." becomes "Order
            // locked".
            var deep = (e as AggregateException)?.InnerException ?? e;
            var text = deep.Message;
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim().TrimEnd('.');

            return "касса не ответила";
        }

        public static bool IsKnown(Exception e)
        {
            for (var cur = e; cur != null; cur = cur.InnerException)
                if (Known(cur) != null) return true;
            return false;
        }

        private static string Known(Exception e)
        {
            if (e is TimeoutException) return "касса занята, повторите через пару секунд";

            // Matching is on the bare type name, exact and without namespace, so a subclass with
            // another name falls through to null; TimeoutException above is matched with is, so
            // its subclasses count too.
            switch (e.GetType().Name)
            {
                case "EntityAlreadyInUseException":
                    // LockedTerminal can return null, and both branches still give a message, so
                    // this case never yields null.
                    var terminal = WaiterErrors.LockedTerminal(e);
                    return terminal != null
                        ? "заказ открыт на кассе «" + terminal + "» — закройте его там и повторите"
                        : "заказ открыт на другой кассе — закройте его там и повторите";
                case "EntityModifiedException":
                    return "заказ только что изменили — повторите";
                case "EntityUsingException":
                case "PreliminaryOrderEditTemporaryUnavailableException":
                    return "заказ сейчас правят — повторите";
                case "PermissionDeniedException":
                    return "у пользователя плагина нет права менять заказ";
                case "ServerConnectionException":
                case "AgentOperationFailedException":
                    return "нет связи с сервером iiko";
                case "MissingMethodException":
                case "MissingMemberException":
                case "TypeLoadException":
                    return "эта версия iikoFront так не умеет";
            }

            return null;
        }
    }
}
