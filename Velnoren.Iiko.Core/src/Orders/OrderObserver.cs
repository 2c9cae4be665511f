/*
 * Watches order events from the till and reports deletions and stornos of kiosk-prefixed orders as
 * cashier changes. Events arrive on the callback thread through OnEvent and go into a bounded
 * queue. A single background worker then processes them in arrival order, so the status memory and
 * the reported set are touched by that thread only. Report skips any order stamped through Mark on
 * the shared OwnOrderOperations, and any storno found finished in the journal. Start must run
 * before queued events are processed, and Dispose stops intake and lets the worker drain the
 * queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Orders
{
    // Own-operation stamps: every change this service makes on the till
    // names its order here, so the observer can tell its own steps from a
    // cashier's. TTL-bounded.
    internal sealed class OwnOrderOperations
    {
        // Longer than one queue request: a slow confirmation of our own
        // step must not come back through the till as someone else's.
        private static readonly TimeSpan Keep = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Maps an order id to the UTC time of its latest stamp. Every access locks on the map
        /// itself.
        /// </summary>
        private readonly Dictionary<Guid, DateTime> _ids = new Dictionary<Guid, DateTime>();

        public void Mark(Guid iikoOrderId)
        {
            lock (_ids)
            {
                var now = DateTime.UtcNow;
                // Expired stamps are swept only once the map holds more than 1000 ids. Below that,
                // stale entries stay but are ignored by age in Contains.
                if (_ids.Count > 1000)
                {
                    var expired = new List<Guid>();
                    foreach (var pair in _ids)
                        if (now - pair.Value > Keep) expired.Add(pair.Key);
                    foreach (var id in expired) _ids.Remove(id);
                }

                // Marking an id again refreshes its time, which restarts the ten-minute window.
                _ids[iikoOrderId] = now;
            }
        }

        public bool Contains(Guid iikoOrderId)
        {
            // A stamp counts only while it is younger than Keep. An older one reads as absent even
            // before a sweep removes it.
            lock (_ids)
                return _ids.TryGetValue(iikoOrderId, out var at) && DateTime.UtcNow - at < Keep;
        }
    }

    // Kiosk orders are named by their external number with a fixed prefix.
    // Deletions and stornos of such orders that this service did not make
    // itself are reported as cashier changes.
    internal sealed class OrderObserver : IDisposable
    {
        public const string GalraraPrefix = "VEY-";

        private readonly ITillOrders _orders;
        private readonly OwnOrderOperations _own;
        private readonly StornoJournal _stornos;
        private readonly Action<string, object> _publish;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly Thread _worker;
        /// <summary>
        /// Capped at 10000 events, so a stalled worker cannot grow memory without limit.
        /// </summary>
        private readonly BlockingCollection<TillOrderEvent> _queue = new BlockingCollection<TillOrderEvent>(10000);
        /// <summary>
        /// Holds the last known status per order. It lets a Deleted event be classed as a plain
        /// deletion or as a storno of a closed order.
        /// </summary>
        private readonly Dictionary<Guid, TillOrderStatus> _statuses = new Dictionary<Guid, TillOrderStatus>();
        /// <summary>
        /// Holds keys of the form change:id for changes already published, so each change of an
        /// order is published once.
        /// </summary>
        private readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);

        public OrderObserver(ITillOrders orders, OwnOrderOperations own, StornoJournal stornos,
            Action<string, object> publish, Action<LogLevel, string, Exception> log)
        {
            _orders = orders;
            _own = own;
            _stornos = stornos;
            _publish = publish;
            _log = log;
            _worker = new Thread(Work) { IsBackground = true, Name = "galrara-order-events" };
        }

        public void Start()
        {
            _worker.Start();
        }

        // Callback thread: only queues the event, so nothing of mine runs
        // nested inside an iiko callback.
        public void OnEvent(TillOrderEvent e)
        {
            try
            {
                // TryAdd with no timeout returns false at once when the queue is full, so the
                // callback never blocks. After CompleteAdding it throws InvalidOperationException,
                // which is swallowed, so events arriving during shutdown are dropped quietly.
                if (!_queue.TryAdd(e))
                    _log(LogLevel.Warning, "order events queue is full, event dropped", null);
            }
            catch (InvalidOperationException)
            {
            }
        }

        public void Dispose()
        {
            // CompleteAdding ends the worker's consuming loop after the already queued events are
            // handled. The join waits at most three seconds and is skipped if the thread never
            // started.
            _queue.CompleteAdding();
            if (_worker.IsAlive) _worker.Join(TimeSpan.FromSeconds(3));
        }

        private void Work()
        {
            foreach (var e in _queue.GetConsumingEnumerable())
            {
                // Catching per event keeps one failure from ending the thread and stranding every
                // later event.
                try { Process(e); }
                catch (Exception x) { _log(LogLevel.Error, "order event for " + e.IikoOrderId + " failed", x); }
            }
        }

        private void Process(TillOrderEvent e)
        {
            if (e.Status != null)
            {
                if (!IsGalrara(e.ExternalNumber)) return;
                var known = _statuses.TryGetValue(e.IikoOrderId, out var previous);
                // A snapshot entry never overwrites a status already learned from live events.
                if (e.Initial)
                {
                    // Nothing of the snapshot is reported; it only fills the memory.
                    if (!known) Remember(e.IikoOrderId, e.Status.Value);
                    return;
                }
                Remember(e.IikoOrderId, e.Status.Value);
                // Only a transition into Deleted is reported, so repeated Deleted events for the
                // same order stop here.
                if (e.Status.Value != TillOrderStatus.Deleted ||
                    (known && previous == TillOrderStatus.Deleted))
                    return;
                // A removed order is reported only if it was last seen as Open. Removal of an
                // unknown order, or of one in any other state, is ignored.
                if (e.Removed && (!known || previous != TillOrderStatus.Open))
                    return;
                // Example: an order seen Closed and then Deleted is served to the kitchen and
                // reported as storned, while one seen Open and then Deleted is reported as deleted
                // with no kitchen step. The kitchen step runs before the own-operation check in
                // Report.
                var storned = known && previous == TillOrderStatus.Closed;
                if (storned)
                    KitchenAfterStorno.Serve(_orders, e.IikoOrderId, _log);
                Report(e.IikoOrderId, e.ExternalNumber, storned ? "storned" : "deleted", null);
                return;
            }

            // Events without a status carry storno data, and only storned ones go on.
            if (!e.Storned) return;
            KitchenAfterStorno.Serve(_orders, e.IikoOrderId, _log);
            var number = e.ExternalNumber;
            // With no external number, the order is looked up on the till. If the lookup fails, it
            // is logged and the storno is still reported with an empty number.
            if (number.Length == 0)
            {
                try { number = _orders.FindById(e.IikoOrderId)?.ExternalNumber ?? ""; }
                catch (Exception x) { _log(LogLevel.Warning, "storned order " + e.IikoOrderId +
                    " not resolved, reported without external number", x); }
            }
            // An empty number cannot be shown to belong to another order source, so it is
            // reported. A known non-kiosk number is dropped.
            if (number.Length > 0 && !IsGalrara(number)) return;
            Report(e.IikoOrderId, number, "storned", e.StornoOrderId);
        }

        /// <summary>
        /// Past 20000 entries every status is forgotten at once, and orders seen before that fall
        /// back to the unknown-order rules in Process.
        /// </summary>
        private void Remember(Guid id, TillOrderStatus status)
        {
            // Bounded memory: an order is gone long before this matters.
            if (_statuses.Count > 20000) _statuses.Clear();
            _statuses[id] = status;
        }

        private void Report(Guid iikoOrderId, string externalNumber, string change, Guid? stornoOrderId)
        {
            // The own check runs before the dedupe, so this service's own changes never enter
            // _reported.
            if (Own(iikoOrderId, change)) return;
            if (!_reported.Add(change + ":" + iikoOrderId.ToString("N"))) return;
            // Emptying the whole set past 20000 keys bounds memory but forgets which changes were
            // already reported.
            if (_reported.Count > 20000) _reported.Clear();
            _log(LogLevel.Information, "order " + externalNumber + " (" + iikoOrderId + ") " + change + " on till by cashier", null);
            _publish("order.observed", new
            {
                iikoOrderId,
                externalNumber,
                change,
                stornoOrderId
            });
        }

        private bool Own(Guid iikoOrderId, string change)
        {
            if (_own.Contains(iikoOrderId)) return true;
            // Only a storno can be in the journal; it is looked up by order id.
            if (change != "storned") return false;
            // A journal entry marked done or interrupted makes the storno this service's own, so
            // it is not reported.
            var seen = _stornos.Find(Guid.Empty, iikoOrderId);
            return seen.Done || seen.Interrupted;
        }

        private static bool IsGalrara(string externalNumber)
        {
            // The check is ordinal and case-sensitive, and a null number never counts as a kiosk
            // order.
            return externalNumber != null && externalNumber.StartsWith(GalraraPrefix, StringComparison.Ordinal);
        }
    }
}
