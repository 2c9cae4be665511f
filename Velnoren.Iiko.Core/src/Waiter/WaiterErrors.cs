/*
 * Turns failures from the Waiter library into the error codes and Russian messages a phone shows.
 * Classify names the reason for a thrown exception, and IsBadPin picks out a wrong PIN. Each of
 * the other factories builds one fixed TillError from a code, a message, a kind and a retryable
 * flag. FromTill sends any other failure through TillErrors.Classify and copies its four fields
 * into a TillError.
 */
using System;
using System.Collections;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;

namespace Velnoren.Iiko.Core.Waiter
{
    /// <summary>What the admin shows for a failed Waiter call, and why. The Waiter library throws
    /// types — EntityModifiedException, EntityAlreadyInUseException (with a lockedTerminalName),
    /// PermissionDeniedException, UserPersonalSessionNotOpenedException — that a phone must hear as
    /// the same codes a human sees, told the same way.</summary>
    internal static class WaiterErrors
    {
        /// <summary>Walks the inner exceptions and classifies the first one the Waiter library is
        /// known to throw; anything else is Other.</summary>
        public static WaiterFailure Classify(Exception e)
        {
            // Walks from the outer exception inward, and the first known type wins. If nothing
            // matches, Other carries the outer exception e, not the innermost one.
            for (var current = e; current != null; current = current.InnerException)
            {
                // Matches on the simple type name only, so an exception class with one of these
                // names in any namespace is classified the same way.
                switch (current.GetType().Name)
                {
                    case "EntityModifiedException":
                        return new WaiterFailure(WaiterFailureReason.Modified, current, null);
                    case "EntityAlreadyInUseException":
                        return new WaiterFailure(WaiterFailureReason.InUse, current, LockedTerminal(current));
                    case "PermissionDeniedException":
                        return new WaiterFailure(WaiterFailureReason.NoRights, current, null);
                    case "UserPersonalSessionNotOpenedException":
                        return new WaiterFailure(WaiterFailureReason.ShiftClosed, current, null);
                    // Both names map to SessionInvalid. IsBadPin tells a wrong PIN apart, but only
                    // on the outermost exception.
                    case "UserSessionInvalidException":
                    case "AuthenticationException":
                        return new WaiterFailure(WaiterFailureReason.SessionInvalid, current, null);
                }
            }

            return new WaiterFailure(WaiterFailureReason.Other, e, null);
        }

        /// <summary>
        /// Unlike Classify, this checks only e itself, so an AuthenticationException wrapped in
        /// another exception does not count as a bad PIN.
        /// </summary>
        public static bool IsBadPin(Exception e)
            => e.GetType().Name == "AuthenticationException";

        /// <summary>The terminal that holds the order, if the exception names one.</summary>
        internal static string LockedTerminal(Exception e)
        {
            // Any exception thrown while reading Data gives null, so classifying an InUse failure
            // can never throw from here.
            try
            {
                IDictionary data = e.Data;
                var terminal = data != null && data.Contains("lockedTerminalName")
                    ? data["lockedTerminalName"] as string
                    : null;
                // A missing, non-string or blank value gives null, and "  Bar 1 " gives "Bar 1".
                // OrderInUse then picks its message by whether this is null.
                return string.IsNullOrWhiteSpace(terminal) ? null : terminal.Trim();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The arguments run in the order FromTill also passes them: code, message, kind, then the
        /// retryable flag, which is null here.
        /// </summary>
        public static TillError PinInvalid()
            => new TillError("pin_invalid", "Неверный PIN", "needs_human", null);

        public static TillError PinRequired()
            => new TillError("pin_required", "Нужно снова ввести PIN", "needs_human", null);

        public static TillError Disabled()
            => new TillError("disabled", "Veya Waiter на этой точке выключен", "needs_human", null);

        /// <summary>
        /// The message is the caller's own text, unchanged, with kind "internal".
        /// </summary>
        public static TillError BadRequest(string what)
            => new TillError("bad_request", what, "internal", null);

        public static TillError OrderClosed()
            => new TillError("order_closed", "Заказ уже закрыт или удалён", "not_found", null);

        public static TillError OrderNotFound()
            => new TillError("order_not_found", "Заказа нет среди открытых на кассе", "not_found", null);

        public static TillError BillPrinted()
            => new TillError("bill_printed", "Пречек уже напечатан", "veto", null);

        public static TillError NoRightsCancelBill()
            => new TillError("no_rights_cancel_bill", "Нет права отменять пречек", "veto", null);

        public static TillError NoRightsDiscount()
            => new TillError("no_rights_discount", "Нет права ставить скидку", "veto", null);

        /// <summary>
        /// The caller's reason is appended to a fixed prefix.
        /// </summary>
        public static TillError DiscountTypeInvalid(string why)
            => new TillError("discount_type_invalid", "Скидку бонусами не поставить: " + why, "needs_human", null);

        public static TillError ShiftClosed()
            => new TillError("shift_closed", "Личная смена официанта не открыта. Открой смену на кассе", "needs_human", null);

        /// <summary>
        /// This and OrderInUse are the only factories here with kind "lock" and retryable true.
        /// </summary>
        public static TillError OrderChanged()
            => new TillError("order_changed", "Заказ только что поменяли на кассе. Повтори", "lock", true);

        /// <summary>
        /// The terminal is quoted in «» in the message and goes out as Details { terminal } only
        /// when it is known, so a null terminal leaves Details null.
        /// </summary>
        public static TillError OrderInUse(string terminal)
            => new TillError(
                "order_in_use",
                terminal == null
                    ? "Заказ открыт на кассе. Закрой его там и повтори"
                    : "Заказ открыт на кассе «" + terminal + "». Закрой его там и повтори",
                "lock",
                true)
            {
                Details = terminal == null ? null : new { terminal },
            };

        /// <summary>
        /// The Till layer's four fields are copied as they are into a TillError.
        /// </summary>
        public static TillError FromTill(Exception e)
        {
            TillOperationException failure = TillErrors.Classify(e);
            return new TillError(failure.Code, failure.Message, failure.Kind, failure.Retryable);
        }
    }
}
