/*
 * Carries out the till-side order requests: create, pay, delete and storno, each made safe to
 * repeat. Each request takes keyed locks, by external number or by till order id, before it looks
 * at the till. It then runs inside Guard, which turns a TillOperationException into a failed
 * HandlerResult and a returned object into a successful one. A repeated create or pay is
 * recognised from the order found on the till and its payments, a repeated storno from the storno
 * journal. Deletes and stornos made here are marked in OwnOrderOperations before the till is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velnoren.Iiko.Hosting;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;

namespace Velnoren.Iiko.Core.Orders
{
    internal sealed class OrderHandlers
    {
        private readonly ITillOrders _orders;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly StornoJournal _stornos;
        private readonly OwnOrderOperations _own;
        private readonly KeyedLocks _locks = new KeyedLocks();

        public OrderHandlers(ITillOrders orders, Action<LogLevel, string, Exception> log, StornoJournal stornos = null, OwnOrderOperations own = null)
        {
            _orders = orders;
            _log = log;
            // Without a journal or an own-operations set, fresh ones are made here, shared with
            // nothing outside these handlers.
            _stornos = stornos ?? new StornoJournal(null, log);
            _own = own ?? new OwnOrderOperations();
        }

        /// <summary>
        /// The mark is set before the till delete, so it is in place even when the delete throws.
        /// </summary>
        private void DeleteOwn(Guid iikoOrderId)
        {
            _own.Mark(iikoOrderId);
            _orders.Delete(iikoOrderId);
        }

        // The locks a request takes against a concurrent one for the same order: by its
        // external number and by its till order id.
        private static string ExternalKey(string externalNumber) { return "ext:" + externalNumber; }
        private static string IdKey(Guid iikoOrderId) { return "id:" + iikoOrderId.ToString("N"); }

        /// <summary>
        /// The external-number lock makes two creates for the same number run one after the other,
        /// so the second finds the first one's order and takes the repeat path.
        /// </summary>
        public HandlerResult Create(OrderCreateRequest req)
        {
            using (_locks.Acquire(ExternalKey(req.ExternalNumber)))
                return Guard("order.create", () =>
                {
                    var existing = _orders.FindByExternalNumber(req.ExternalNumber);
                    if (existing != null) return Repeat(req, existing);
                    var order = _orders.Create(req);
                    _log(LogLevel.Information, string.Format("order {0} created as #{1}", req.ExternalNumber, order.Number), null);
                    // The new order's own lock is held while it is checked.
                    using (_locks.Acquire(IdKey(order.Id))) return Checked(req, order);
                });
        }

        // A create repeated for an order already on the till: an open one with prepayments is
        // paid again, a closed one has to carry those prepayments.
        private object Repeat(OrderCreateRequest req, TillOrder existing)
        {
            // A deleted order is not recreated; it is handed over for a person to decide.
            if (existing.Status == TillOrderStatus.Deleted)
                throw new TillOperationException("deleted_on_till", "needs_human",
                    "Заказ " + req.ExternalNumber + " удалён на кассе", false, null);
            using (_locks.Acquire(IdKey(existing.Id)))
            {
                // prepaid is true whenever the request carries any prepayment.
                var prepaid = req.Prepayments.Count > 0;
                if (existing.Status == TillOrderStatus.Open && prepaid)
                {
                    _log(LogLevel.Information, string.Format("order {0} already on till as #{1}, paying prepayments again", req.ExternalNumber, existing.Number), null);
                    // Checked skips verification here because prepayments are present, so a total
                    // difference is only logged.
                    return Checked(req, _orders.Pay(existing.Id, req.Prepayments));
                }
                // A closed order without the requested prepayments was closed some other way.
                if (existing.Status == TillOrderStatus.Closed && prepaid && !HasPayments(existing, req.Prepayments))
                    throw ClosedOtherwise(req.ExternalNumber);
                // Every other case, such as an open order without prepayments or a closed one that
                // carries them, is answered with the order as it stands.
                _log(LogLevel.Information, string.Format("order {0} already on till as #{1}", req.ExternalNumber, existing.Number), null);
                return Checked(req, existing);
            }
        }

        private object Checked(OrderCreateRequest req, TillOrder order)
        {
            // Only an open order without prepayments is verified and can be deleted on refusal; a
            // paid or prepaid one is kept.
            var verify = order.Status == TillOrderStatus.Open && req.Prepayments.Count == 0;
            var problem = verify ? _orders.CompositionProblem(order.Id) : null;
            if (problem != null)
            {
                DeleteRefused(req, order);
                throw new TillOperationException("composition", "composition", problem, false, null);
            }
            // Example: open order without prepayments, till total 1050, expected 1000: it is
            // deleted and sum_mismatch returned. The same totals on a closed order only log a
            // warning below.
            if (order.Total != req.ExpectedTotal && verify)
            {
                DeleteRefused(req, order);
                throw new TillOperationException("sum_mismatch", "sum_mismatch",
                    string.Format("Касса посчитала {0}, гость видел {1}", order.Total, req.ExpectedTotal), false, null);
            }
            if (order.Total != req.ExpectedTotal)
                _log(LogLevel.Warning, string.Format("order {0} ({1}): till {2} != expected {3}",
                    req.ExternalNumber, order.Status, order.Total, req.ExpectedTotal), null);
            return Created(order);
        }

        // A refused order is deleted from the till, but a failed delete must not replace the
        // refusal itself.
        private void DeleteRefused(OrderCreateRequest req, TillOrder order)
        {
            // Only TillOperationException is absorbed here; any other exception from the delete
            // escapes in place of the refusal.
            try { DeleteOwn(order.Id); }
            catch (TillOperationException ex)
            { _log(LogLevel.Warning, "order " + req.ExternalNumber + " refused but not deleted: " + ex.Kind + "/" + ex.Code, ex); }
        }

        public HandlerResult Pay(OrderPayRequest req)
        {
            using (_locks.Acquire(IdKey(req.IikoOrderId)))
                return Guard("order.pay", () =>
                {
                    var order = _orders.FindById(req.IikoOrderId)
                        ?? throw new TillOperationException("order_not_found", "not_found", "Заказа нет на кассе", false, null);
                    // A closed order carrying the requested payments answers a repeated pay with
                    // success; one without them is reported as closed some other way.
                    if (order.Status == TillOrderStatus.Closed)
                    {
                        if (!HasPayments(order, req.Payments)) throw ClosedOtherwise(order.ExternalNumber);
                        return Paid(order);
                    }
                    if (order.Status == TillOrderStatus.Deleted)
                        throw new TillOperationException("deleted_on_till", "needs_human", "Заказ удалён на кассе", false, null);
                    // The result is returned even when the till left the order open; its closed
                    // flag tells the caller which.
                    var result = _orders.Pay(req.IikoOrderId, req.Payments);
                    if (result.Status == TillOrderStatus.Closed)
                        _log(LogLevel.Information, string.Format("order #{0} paid (attempt {1})", result.Number, req.Attempt), null);
                    else
                        _log(LogLevel.Warning, string.Format("order #{0} not closed after payment (attempt {1}): {2}",
                            result.Number, req.Attempt, result.Status), null);
                    return Paid(result);
                });
        }

        public HandlerResult Delete(OrderDeleteRequest req)
        {
            // With an id given both keys are taken, so a concurrent create (external key) or pay
            // or storno (id key) of the same order waits.
            using (_locks.Acquire(ExternalKey(req.ExternalNumber), req.IikoOrderId == null ? null : IdKey(req.IikoOrderId.Value)))
            return Guard("order.delete", () =>
            {
                // The id wins over the external number when both are given.
                var order = req.IikoOrderId != null
                    ? _orders.FindById(req.IikoOrderId.Value)
                    : _orders.FindByExternalNumber(req.ExternalNumber);
                // A missing or already deleted order answers deleted, so a repeated delete
                // succeeds.
                if (order == null || order.Status == TillOrderStatus.Deleted) return new { deleted = true };
                if (order.Status == TillOrderStatus.Closed)
                    throw new TillOperationException("already_paid", "needs_human", "Заказ уже оплачен", false, null);
                // When the order was found by external number its id key is not held yet, so it is
                // taken here for the delete itself.
                using (_locks.Acquire(IdKey(order.Id))) DeleteOwn(order.Id);
                _log(LogLevel.Information, string.Format("order #{0} deleted: {1}", order.Number, req.Reason), null);
                return new { deleted = true };
            });
        }

        public HandlerResult Storno(OrderStornoRequest req)
        {
            using (_locks.Acquire(IdKey(req.IikoOrderId)))
            return Guard("order.storno", () =>
            {
                // A repeated request must not storno the same order again.
                var seen = _stornos.Find(req.RefundId, req.IikoOrderId);
                if (seen.Done)
                {
                    // Already storned: only the kitchen step after the storno is run again.
                    KitchenAfterStorno.Serve(_orders, req.IikoOrderId, _log);
                    // The storno order id comes from the journal, not from the till.
                    return new { storned = true, stornoOrderId = seen.StornoOrderId };
                }
                if (seen.Interrupted)
                    throw new TillOperationException("storno_interrupted", "needs_human",
                        "Сторно этого заказа прервалось — проверьте на кассе, проведено ли оно", false, null);
                // Marked as the plugin's own operation and journaled before the storno starts.
                _own.Mark(req.IikoOrderId);
                _stornos.Begin(req.RefundId, req.IikoOrderId);
                TillStornoResult result;
                // A till exception is journaled as failed and rethrown for Guard to turn into a
                // failed result.
                try { result = _orders.Storno(req.IikoOrderId, req.Writeoff); }
                catch (TillOperationException) { _stornos.Failed(req.RefundId, req.IikoOrderId); throw; }
                // The kitchen step runs only after a storno the till carried out and that was
                // journaled as done.
                if (result.Storned) { _stornos.Done(req.RefundId, req.IikoOrderId, result.StornoOrderId); KitchenAfterStorno.Serve(_orders, req.IikoOrderId, _log); }
                else _stornos.Failed(req.RefundId, req.IikoOrderId);
                _log(LogLevel.Information, string.Format("order {0} storned for refund {1} ({2})", req.IikoOrderId, req.RefundId, req.Writeoff), null);
                // A storno the till did not carry out still returns a successful result, with
                // storned false.
                return new { storned = result.Storned, stornoOrderId = result.StornoOrderId };
            });
        }

        // True when a closed order carries the given payments: by payment id, or, when its
        // past payments are known, by type and sum, each past payment matched once.
        private static bool HasPayments(TillOrder order, IReadOnlyList<OrderPayment> payments)
        {
            // Without past payments only payment ids can be compared, and every requested id must
            // be on the order.
            if (order.PastPayments == null)
                return payments.All(delegate (OrderPayment p) { return order.PaymentIds.Contains(p.PaymentId); });
            var past = order.PastPayments.ToList();
            foreach (var p in payments)
            {
                // Example: two requested payments of type A for 500 against one past payment of
                // type A for 500: the first takes it and removes it, the second finds none, so
                // false. An empty request matches any order.
                var index = past.FindIndex(delegate (TillPastPayment x)
                { return x.PaymentTypeId == p.PaymentTypeId && x.Sum == p.Sum; });
                if (index < 0) return false;
                past.RemoveAt(index);
            }
            return true;
        }

        private static TillOperationException ClosedOtherwise(string externalNumber)
        {
            return new TillOperationException("closed_otherwise", "needs_human",
                "Заказ " + externalNumber + " закрыт на кассе без оплаты киоска — проверьте, не оплачен ли он дважды",
                false, null);
        }

        private static object Created(TillOrder o)
        {
            // closed tells the caller whether the till already holds the order as closed.
            return new { iikoOrderId = o.Id, number = o.Number, total = o.Total, closed = o.Status == TillOrderStatus.Closed };
        }

        private static object Paid(TillOrder o)
        {
            return new { closed = o.Status == TillOrderStatus.Closed, number = o.Number };
        }

        private HandlerResult Guard(string what, Func<object> action)
        {
            try
            {
                // Only TillOperationException becomes a failure; any other exception passes
                // through Guard to the caller.
                return HandlerResult.Ok(action());
            }
            catch (TillOperationException ex)
            {
                // The inner exception is logged, not the till exception itself, whose kind, code
                // and message are already in the text.
                _log(LogLevel.Warning, what + ": " + ex.Kind + "/" + ex.Code + ": " + ex.Message, ex.InnerException);
                return HandlerResult.Fail(new TillError(ex.Code, ex.Message, ex.Kind, ex.Retryable));
            }
        }

        public static T Parse<T>(JObject payload) where T : class
        {
            // Read with the shared Json.Serializer settings; a null result is turned into an
            // ArgumentException.
            var request = payload.ToObject<T>(Json.Serializer);
            if (request == null) throw new ArgumentException("пустое тело запроса");
            return request;
        }
    }
}
