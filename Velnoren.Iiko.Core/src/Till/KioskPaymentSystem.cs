/*
 * Implements the till payment processor for the kiosk payment type. Pay and PaySilently both go to
 * Confirm, which lets a payment through only when KioskPaymentGuard holds its payment item id.
 * Otherwise Confirm logs a warning and throws, and the till rejects the payment. Every return path
 * goes to ConfirmReturn, which checks only that some kiosk return is pending. Emergency cancels
 * are logged and never refused.
 */
using System;
using Velnoren.Iiko.Hosting;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>Тип оплаты «Galrara киоск»: оплата и возврат только с киоска.</summary>
    internal sealed class KioskPaymentSystem : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Identifier reported through PaymentSystemKey; Name below is the text shown as the
        /// payment type.
        /// </summary>
        public const string Key = "veya-kiosk";

        /// <summary>Имя типа оплаты на кассе.</summary>
        public const string Name = "Galrara киоск";

        private readonly Action<LogLevel, string, Exception> _log;

        public KioskPaymentSystem(Action<LogLevel, string, Exception> log) { _log = log; }

        /// <summary>
        /// Returning null gives the remoting proxy an unlimited lease, so the object is not
        /// collected while the till still holds it across the boundary.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        public string PaymentSystemKey => Key;

        public string PaymentSystemName => Name;

        /// <summary>
        /// Nothing is asked from the cashier before paying.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
            => Confirm(sum, order, paymentItem);

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
            => Confirm(sum, order, paymentItem);

        /// <summary>
        /// Silent payment is always allowed, because the guard check in Confirm decides anyway.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context) => true;

        /// <summary>
        /// A cancel is only logged and never throws, so the till can always roll the payment back.
        /// </summary>
        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
            => Cancelled(sum, orderId);

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
            => Cancelled(sum, orderId);

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
            => ConfirmReturn(sum, orderId);

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
            => ConfirmReturn(sum, orderId);

        /// <summary>
        /// A return without an order goes through the same check, with orderId possibly null.
        /// </summary>
        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
            => ConfirmReturn(sum, orderId);

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) => false;

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context) { }

        /// <summary>Оплату принимаю, только если её ждёт киоск; ручную оплату этим типом отклоняю.</summary>
        private void Confirm(decimal sum, IOrder order, IPaymentItem paymentItem)
        {
            // The guard holds the payment item id only while it is registered, so a cashier
            // picking this type by hand finds no entry and is refused.
            if (KioskPaymentGuard.PaymentExpected(paymentItem.Id))
            {
                _log(LogLevel.Information, string.Format("kiosk payment confirmed: order {0}, {1}", order.ExternalNumber, sum), null);
                return;
            }
            // The warning logs the screen number, while the success line above logs the external
            // number.
            _log(LogLevel.Warning, string.Format("kiosk payment type used by hand: order {0}, {1} — refused", order.Number, sum), null);
            // The exception carries the text shown to the cashier, and throwing it stops the
            // payment.
            throw new PaymentActionFailedException("«Galrara киоск» — оплата только с киоска. Выберите другой тип оплаты", false);
        }

        /// <summary>Возврат принимаю, только пока его ждёт киоск.</summary>
        private void ConfirmReturn(decimal sum, Guid? orderId)
        {
            // Only the presence of some pending return is checked, not the order id or the sum, so
            // any return made while a kiosk return runs is accepted.
            if (KioskPaymentGuard.ReturnExpected)
            {
                _log(LogLevel.Information, string.Format("kiosk payment return confirmed: order {0}, {1}", orderId, sum), null);
                return;
            }
            _log(LogLevel.Warning, string.Format("manual return of kiosk payment refused: order {0}, {1}", orderId, sum), null);
            // The refusal text sends the cashier to the kiosk return button.
            throw new PaymentActionFailedException("Деньги за заказ киоска возвращаются кнопкой «Возврат киоск» — гость получит их на киоске", false);
        }

        /// <summary>Отмену кассой только пишу в лог.</summary>
        private void Cancelled(decimal sum, Guid? orderId)
        {
            _log(LogLevel.Warning, string.Format("kiosk payment cancelled by till: order {0}, {1}", orderId, sum), null);
        }
    }
}
