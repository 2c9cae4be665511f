/*
 * Turns any exception from a till call into a TillOperationException with a code, a kind and a
 * readable message. Classify returns an existing TillOperationException unchanged. Otherwise it
 * tries ByType on the exception and then on each inner exception, outermost first, and falls back
 * to an internal error. ByType matches on the simple type name only, so namespace and assembly
 * make no difference.
 */
using System;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Перевод исключений кассы в <c>TillOperationException</c> с кодом, видом и
    /// текстом; типы кассы узнаются по имени.
    /// </summary>
    internal static class TillErrors
    {
        public static TillOperationException Classify(Exception e)
        {
            if (e is TillOperationException typed) return typed;
            // The first recognized exception in the chain wins, so a known outer exception hides a
            // more specific inner cause.
            for (var cur = e; cur != null; cur = cur.InnerException)
            {
                var classified = ByType(cur);
                if (classified != null) return classified;
            }
            // An unrecognized error keeps the outer type name and message.
            return new TillOperationException(
                "internal", "internal", e.GetType().Name + ": " + e.Message, true, e);
        }

        private static TillOperationException ByType(Exception e)
        {
            string Msg(string prefix) => prefix + ": " + e.Message;
            // Each case gives a code, a kind, a prefix placed before the original message, a flag
            // and the original exception as inner.
            switch (e.GetType().Name)
            {
                case "BeforeProceedOrderPaymentOperationException":
                    return new TillOperationException(
                        "payment_vetoed", "veto",
                        Msg("Оплату запретил другой плагин"), true, e);
                // This guarded case must stay above the plain EntityUsingException case, which
                // would otherwise report these errors as order locks; the message text is matched
                // case-insensitively.
                case "EntityUsingException" when e.Message.IndexOf("must have store",
                    StringComparison.OrdinalIgnoreCase) >= 0:
                    return new TillOperationException(
                        "section_without_store", "transient",
                        Msg("У зала не задан склад в iikoOffice (Зал → склад) — после настройки повторится"), true, e);
                case "EntityUsingException":
                case "EntityModifiedException":
                case "EntityAlreadyInUseException":
                case "PreliminaryOrderEditTemporaryUnavailableException":
                    return new TillOperationException(
                        "order_locked", "lock", Msg("Заказ сейчас правят на кассе"), true, e);
                case "ServerConnectionException":
                case "AgentOperationFailedException":
                    return new TillOperationException(
                        "server_unavailable", "transient", Msg("Нет связи с сервером iiko"), true, e);
                case "OrderWithoutTypeException":
                case "ConstraintViolationException":
                case "CannotAddInactiveProductException":
                case "CannotUseInactiveEntityException":
                    return new TillOperationException(
                        "composition", "composition", Msg("Касса не принимает состав заказа"), false, e);
                case "EntityNotFoundException":
                    return new TillOperationException(
                        "not_found", "not_found", Msg("Касса не знает позицию или справочник"), false, e);
                case "DuplicatedIdException":
                    return new TillOperationException(
                        "duplicated_id", "internal", Msg("Id позиции или оплаты уже есть на кассе"), false, e);
                case "CafeSessionException":
                case "AuthenticationException":
                case "LicenseRestrictionException":
                case "PermissionDeniedException":
                case "InsufficientLicenseException":
                case "PaymentTypeConfigurationException":
                case "UserPersonalSessionNotOpenedException":
                    return new TillOperationException(
                        "till_setup", "needs_human", Msg("Касса не готова: права, смена или настройки"), false, e);
                case "DeviceNotStartedException":
                case "PaymentActionFailedException":
                case "PaymentActionCancelledException":
                case "DeviceException":
                    return new TillOperationException(
                        "payment_failed", "transient", Msg("Касса не провела оплату"), true, e);
                // These are .NET runtime binding errors, raised when a type or member being called
                // does not exist in the loaded assemblies.
                case "MissingFieldException":
                case "MissingMethodException":
                case "MissingMemberException":
                case "TypeLoadException":
                    return new TillOperationException(
                        "api_missing", "unsupported", Msg("На этой версии iikoFront нет нужного метода API"), false, e);
                // Null lets Classify move on to the inner exception.
                default:
                    return null;
            }
        }
    }
}
