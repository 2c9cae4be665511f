/*
 * Reports guest orders that carry a valid phone to a gateway event and drops sends whose content
 * has not changed. OnOrder, Refresh and Resend all funnel into Report, which picks the state
 * (open, closed or deleted) under _gate and retracts earlier payloads when the phone goes away or
 * changes. Send compares a JSON key of the payload with the last one remembered for that order id.
 * The remembered payloads form a bounded cache, evicted in first-seen order. Nothing is published
 * while the settings leave guest orders off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Orders
{
    internal sealed class GuestOrderReporter
    {
        public const string EventName = "till.guestOrder";
        public const string Open = "open";
        public const string Closed = "closed";
        public const string Deleted = "deleted";

        /// <summary>
        /// Limit applied after invalid lines are filtered out, so up to 100 valid lines survive
        /// even if earlier lines were dropped.
        /// </summary>
        internal const int MaxLines = 100;
        private const int MaxName = 200;
        private const int MaxSize = 60;
        private const int MinPhone = 5;
        private const int MaxPhone = 32;
        private const string NoName = "Без названия";

        /// <summary>
        /// Bound on remembered orders; once an id is evicted, its next report counts as a first
        /// send, including the ClosedRecent check.
        /// </summary>
        internal const int Keep = 1000;

        /// <summary>
        /// A closed order never sent before is reported only if it closed within this window; an
        /// order already sent is reported when it closes, however late.
        /// </summary>
        internal static readonly TimeSpan ClosedRecent = TimeSpan.FromHours(3);

        private readonly Action<string, object, string> _publish;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly Func<WelcomeSettings> _settings;
        private readonly Func<IReadOnlyList<TillGuestOrder>> _current;
        private readonly Func<Guid, TillGuestOrder> _read;
        private readonly Func<DateTime> _now;
        private readonly object _gate = new object();
        /// <summary>
        /// _sent and _order are touched only from Send and Remember, which run only inside Report's
        /// lock on _gate.
        /// </summary>
        private readonly Dictionary<Guid, Sent> _sent = new Dictionary<Guid, Sent>();
        private readonly Queue<Guid> _order = new Queue<Guid>();

        private sealed class Sent
        {
            public Sent(string key, GuestOrderPayload payload)
            {
                Key = key;
                Payload = payload;
            }

            public string Key { get; }
            public GuestOrderPayload Payload { get; }
        }

        public GuestOrderReporter(Action<string, object, string> publish,
            Action<LogLevel, string, Exception> log, Func<WelcomeSettings> settings,
            Func<IReadOnlyList<TillGuestOrder>> current, Func<Guid, TillGuestOrder> read,
            Func<DateTime> now = null)
        {
            _publish = publish;
            _log = log;
            _settings = settings;
            _current = current;
            _read = read;
            // Both Recent and the ChangedAt stamp read this clock, so tests can fix time through
            // the optional argument.
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>
        /// Settings are read on every call, so a change applies at the next report; null settings
        /// count as off.
        /// </summary>
        public bool Enabled => _settings()?.GuestOrders ?? false;

        public void OnOrder(TillGuestOrder order) => Report(order, false);

        /// <summary>
        /// A read failure is logged and swallowed, and a null order is ignored.
        /// </summary>
        public void Refresh(Guid iikoOrderId)
        {
            if (!Enabled) return;

            TillGuestOrder order;
            try { order = _read(iikoOrderId); }
            catch (Exception e)
            {
                _log(LogLevel.Warning, $"guest order {iikoOrderId} not read", e);
                return;
            }

            if (order != null) Report(order, false);
        }

        /// <summary>
        /// Every order that passes the filters below goes out with force set, so it is published
        /// even when unchanged. The logged count is of orders handed to Report, which may still
        /// drop some, for example those without a phone.
        /// </summary>
        public void Resend()
        {
            if (!Enabled) return;

            IReadOnlyList<TillGuestOrder> orders;
            try { orders = _current(); }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "guest orders not read for the gateway", e);
                return;
            }

            var sent = 0;
            foreach (var order in orders)
            {
                if (order.Storned) continue;
                if (order.Status == TillOrderStatus.Deleted) continue;
                if (order.Status == TillOrderStatus.Closed && !Recent(order)) continue;
                Report(order, true);
                sent++;
            }

            if (sent > 0) _log(LogLevel.Information, $"guest orders resent: {sent}", null);
        }

        private void Report(TillGuestOrder order, bool force)
        {
            // Checked here as well because OnOrder does not check Enabled first.
            if (!Enabled || IsKiosk(order.ExternalNumber)) return;

            lock (_gate)
            {
                _sent.TryGetValue(order.IikoOrderId, out var previous);

                // A storno copy is only reported for an order that has already been sent.
                if (order.StornoCopy && previous == null) return;

                // The phone is trimmed and must be 5 to 32 characters long; for example, " 1234 "
                // trims to four characters and is rejected.
                var phone = PhoneOf(order.Phone);
                if (phone == null)
                {
                    // Without a valid phone, an order sent before is retracted by republishing its
                    // last payload as deleted. If the order was never sent, or was already
                    // retracted, nothing happens.
                    if (previous == null || previous.Payload.State == Deleted) return;
                    Send(As(previous.Payload, Deleted), force);
                    return;
                }

                // When the phone changes, the payload under the old phone is retracted first
                // without force. The new payload then follows under the new phone, with its own
                // publish key.
                if (previous != null && previous.Payload.Phone != phone && previous.Payload.State != Deleted)
                    Send(As(previous.Payload, Deleted), false);

                var state = order.Status == TillOrderStatus.Deleted || order.Storned
                    ? Deleted
                    : order.Status == TillOrderStatus.Closed
                        ? Closed
                        : Open;

                // A first sighting of a closed order that is old, or has no ClosedAt, is dropped.
                if (previous == null && state == Closed && !Recent(order)) return;

                Send(PayloadOf(order, phone, state), force);
            }
        }

        private bool Recent(TillGuestOrder order) =>
            order.ClosedAt != null && _now() - order.ClosedAt.Value <= ClosedRecent;

        /// <summary>
        /// The key leaves out ChangedAt, so a payload whose only difference is a fresh timestamp
        /// counts as unchanged. The stamp is set after the key is taken.
        /// </summary>
        private void Send(GuestOrderPayload payload, bool force)
        {
            var key = payload.Key();
            _sent.TryGetValue(payload.IikoOrderId, out var previous);

            if (!force && previous != null && previous.Key == key) return;

            payload.ChangedAt = Json.Timestamp(_now());

            Remember(payload.IikoOrderId, new Sent(key, payload));
            // The third argument combines the order id in N format (32 hex digits, no dashes) with
            // the phone.
            _publish(EventName, payload, "guestOrder:" + payload.IikoOrderId.ToString("N") + ":" + payload.Phone);

            // The log is written only on a first send or a change of state or phone; changes to
            // lines or total are published without a log entry.
            if (previous == null
                || previous.Payload.State != payload.State
                || previous.Payload.Phone != payload.Phone)
                _log(LogLevel.Information, $"guest order #{payload.Number} {payload.State}, {payload.Lines.Count} lines", null);
        }

        /// <summary>
        /// Only a new id is queued, so updating a known order keeps its place in the queue. With
        /// Keep at 1000, the 1001st distinct id evicts the first one queued. The new id sits at the
        /// tail, so it is never evicted here.
        /// </summary>
        private void Remember(Guid id, Sent sent)
        {
            if (!_sent.ContainsKey(id))
            {
                _order.Enqueue(id);
                while (_order.Count > Keep) _sent.Remove(_order.Dequeue());
            }
            _sent[id] = sent;
        }

        internal static GuestOrderPayload PayloadOf(TillGuestOrder order, string phone, string state)
        {
            // Null lines, lines with an amount of zero or less, and lines with an empty product id
            // are dropped. Names are trimmed, with blank names replaced by NoName, and clipped to
            // 200 characters. A blank size becomes null; any other size is clipped to 60
            // characters.
            var lines = (order.Lines ?? new List<TillGuestLine>())
                .Where(l => l != null && l.Amount > 0 && l.ProductId != Guid.Empty)
                .Take(MaxLines)
                .Select(l => new GuestOrderLine
                {
                    ProductId = l.ProductId,
                    SizeId = l.SizeId,
                    Name = Clip(string.IsNullOrWhiteSpace(l.Name) ? NoName : l.Name.Trim(), MaxName),
                    Size = string.IsNullOrWhiteSpace(l.Size) ? null : Clip(l.Size.Trim(), MaxSize),
                    Amount = l.Amount,
                    Sum = l.Sum
                })
                .ToList();

            return new GuestOrderPayload
            {
                IikoOrderId = order.IikoOrderId,
                Number = order.Number,
                Phone = phone,
                State = state,
                Lines = lines,
                Total = order.Total
            };
        }

        /// <summary>
        /// The copy shares the same Lines list instance as last and leaves ChangedAt empty for Send
        /// to fill.
        /// </summary>
        private static GuestOrderPayload As(GuestOrderPayload last, string state) => new GuestOrderPayload
        {
            IikoOrderId = last.IikoOrderId,
            Number = last.Number,
            Phone = last.Phone,
            State = state,
            Lines = last.Lines,
            Total = last.Total
        };

        private static string PhoneOf(string raw)
        {
            var v = raw?.Trim();
            return !string.IsNullOrEmpty(v) && v.Length >= MinPhone && v.Length <= MaxPhone ? v : null;
        }

        /// <summary>
        /// The prefix check is ordinal and case-sensitive; a null number never matches.
        /// </summary>
        private static bool IsKiosk(string externalNumber) =>
            externalNumber != null && externalNumber.StartsWith("VEY-", StringComparison.Ordinal);

        private static string Clip(string text, int max) => text.Length > max ? text.Substring(0, max) : text;
    }

    internal sealed class GuestOrderPayload
    {
        public string Phone { get; set; } = "";
        public string State { get; set; } = "open";
        public Guid IikoOrderId { get; set; }
        public int? Number { get; set; }
        public List<GuestOrderLine> Lines { get; set; } = new List<GuestOrderLine>();
        public long Total { get; set; }
        public string ChangedAt { get; set; } = "";

        /// <summary>
        /// Built from the content fields only, without ChangedAt; Send treats two payloads as the
        /// same when this text matches.
        /// </summary>
        internal string Key()
        {
            var shape = new
            {
                IikoOrderId, Number, Phone, State, Lines, Total
            };

            return Json.Serialize(shape);
        }
    }

    internal sealed class GuestOrderLine
    {
        public Guid ProductId { get; set; }
        public Guid? SizeId { get; set; }
        public string Name { get; set; } = "";
        public string Size { get; set; }
        public decimal Amount { get; set; }
        public long Sum { get; set; }
    }
}
