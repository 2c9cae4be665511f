/*
 * Turns till order events into loyalty reports for the cloud and keeps them across a restart.
 * OnEvent, under one lock, sends a closed order either to a purchase report or, for a kiosk order,
 * to a silent journal record. It sends a reverted order to a full, partial or deleted-order
 * revert. Every report goes through Send, which queues it in the outbox file, writes its mark to
 * the journal file and publishes it with a callback that records delivery. The constructor first
 * rebuilds the in-memory sets from the journal and then republishes what the outbox still holds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Velnoren.Iiko.Hosting;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;

namespace Velnoren.Iiko.Core.Orders
{
    /// <summary>
    /// Reports loyalty purchases and their reverts to the cloud. Reported orders are kept in a
    /// journal file, so each is reported once, also across a restart. Every event is kept in
    /// an outbox until the cloud confirms its delivery, and undelivered ones are sent again
    /// after a restart.
    /// </summary>
    internal sealed class LoyaltyReporter
    {
        public const string FileName = "loyalty-purchases.txt";
        public const string OutboxFileName = "loyalty-outbox.txt";
        /// <summary>
        /// Cap on undelivered events kept at a restart; it is applied only in Resend, not while
        /// events are being queued.
        /// </summary>
        private const int MaxOutbox = 1000;
        /// <summary>
        /// Both stay null when no directory is given: then nothing is journaled, queued or
        /// reloaded, and reports are only published.
        /// </summary>
        private readonly string _path, _outbox;
        /// <summary>
        /// Publishes an event by name with its payload; the third argument is called when the cloud
        /// confirms delivery, and here it writes the delivery mark.
        /// </summary>
        private readonly Action<string, object, Action> _publish;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly Func<WelcomeSettings> _settings;
        private readonly Func<bool?> _shiftOpen;
        /// <summary>
        /// Tells whether the plugin itself storned the given order; consulted only for kiosk
        /// orders.
        /// </summary>
        private readonly Func<Guid, bool> _ownStorno;
        /// <summary>
        /// Guards all the maps and sets below and the file appends made while they change; OnEvent
        /// and Delivered both take it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Orders whose purchase was reported, with the amount reported; a later revert of such an
        /// order is measured against this amount.
        /// </summary>
        private readonly Dictionary<Guid, long> _purchases = new Dictionary<Guid, long>();
        /// <summary>
        /// Closed kiosk orders with their amount, journaled but never reported as purchases; only
        /// their storno can be reported.
        /// </summary>
        private readonly Dictionary<Guid, long> _kiosk = new Dictionary<Guid, long>();
        /// <summary>
        /// Orders whose revert is final, so no further revert of them is reported; a partial revert
        /// without storno id and the plugin's own kiosk storno also land here.
        /// </summary>
        private readonly HashSet<Guid> _reverted = new HashSet<Guid>();
        // Partial reverts already reported per order, storno id against returned amount, so a
        // repeated event for the same storno is not reported again.
        private readonly Dictionary<Guid, Dictionary<Guid, long>> _partials = new Dictionary<Guid, Dictionary<Guid, long>>();

        /// <summary>
        /// Load runs before Resend, and both only when a directory is given; with a null directory
        /// the optional lookups still work but nothing persists.
        /// </summary>
        public LoyaltyReporter(string directory, Action<string, object, Action> publish,
            Action<LogLevel, string, Exception> log, Func<WelcomeSettings> settings = null,
            Func<bool?> shiftOpen = null, Func<Guid, bool> ownStorno = null)
        {
            _publish = publish; _log = log; _settings = settings; _shiftOpen = shiftOpen;
            _ownStorno = ownStorno;
            if (directory == null) return;
            _path = Path.Combine(directory, FileName);
            _outbox = Path.Combine(directory, OutboxFileName);
            Load();
            Resend();
        }

        /// <summary>
        /// A revert event for an order in _purchases or _kiosk is handled there and returns even
        /// when Removed is set, so removing a reported purchase is never reported as a deletion.
        /// </summary>
        public void OnEvent(LoyaltyOrderEvent e)
        {
            lock (_gate)
            {
                // A closed kiosk order is only remembered; any other closed order may become a
                // purchase report.
                if (e.Closed) { if (e.Kiosk) RememberKiosk(e); else Purchase(e); return; }
                if (!e.Reverted) return;
                long paid;
                if (_purchases.TryGetValue(e.IikoOrderId, out paid)) { if (!e.Removed) Revert(e, paid, e.Change, "loyalty purchase"); return; }
                long kiosk;
                if (_kiosk.TryGetValue(e.IikoOrderId, out kiosk)) { if (!e.Removed) RevertKiosk(e, kiosk); return; }
                // A kiosk order never remembered as closed has no amount to revert against, so its
                // revert is dropped.
                if (e.Kiosk) return;
                // An order removed while the cash shift is closed is not reported.
                if (e.Removed && ShiftClosed()) return;
                // Only a deleted open order of a guest with a phone is reported, and only when
                // loyalty orders are enabled in the settings. Each is reported once.
                if (e.Change != "deleted" || string.IsNullOrWhiteSpace(e.Phone)) return;
                var welcome = _settings == null ? null : _settings();
                if (welcome == null || welcome.LoyaltyOrders != true) return;
                // Add returns false for an order already in _reverted, which also covers one fully
                // reverted earlier or before a restart.
                if (!_reverted.Add(e.IikoOrderId)) return;
                // Sent with returned 0 under an R mark, so the journal keeps the order reverted
                // after a restart.
                Send("loyalty.purchase_reverted", new { iikoOrderId = e.IikoOrderId, returned = 0L, change = "deleted" },
                    string.Format("R {0}", e.IikoOrderId));
                _log(LogLevel.Information, string.Format("loyalty open order deleted: {0}", e.IikoOrderId), null);
            }
        }

        /// <summary>
        /// The order goes into _purchases before the send, so a repeated close event is ignored at
        /// once; after a restart the P journal line restores it.
        /// </summary>
        private void Purchase(LoyaltyOrderEvent e)
        {
            if (string.IsNullOrWhiteSpace(e.Phone) || _purchases.ContainsKey(e.IikoOrderId)) return;
            // Not negative: a negative amount is a refund, not a purchase.
            if (e.Amount < 0) return;
            _purchases[e.IikoOrderId] = e.Amount;
            var payload = new Dictionary<string, object>
            {
                { "iikoOrderId", e.IikoOrderId }, { "number", e.Number }, { "phone", e.Phone },
                { "amount", e.Amount }, { "closedAt", e.ClosedAt }
            };
            var welcome = _settings == null ? null : _settings();
            // The amounts of the configured bonus and offer discount types on this order are
            // sent along when the matching setting is on.
            Guid loyaltyDiscount, offerDiscount;
            if (welcome != null)
            {
                if (welcome.LoyaltyOrders == true && welcome.LoyaltyDiscountTypeId.HasValue)
                {
                    loyaltyDiscount = welcome.LoyaltyDiscountTypeId.Value;
                    long amount;
                    // An order without the configured discount type still gets the key, with 0;
                    // the key is absent only when the setting is off.
                    payload["discount"] = e.Discounts.TryGetValue(loyaltyDiscount, out amount) ? amount : 0L;
                }
                if (welcome.LoyaltyOffers == true && welcome.LoyaltyOfferDiscountTypeId.HasValue)
                {
                    offerDiscount = welcome.LoyaltyOfferDiscountTypeId.Value;
                    long amount;
                    payload["offerDiscount"] = e.Discounts.TryGetValue(offerDiscount, out amount) ? amount : 0L;
                }
            }
            // The P mark carries the amount in invariant form, which Load parses back into
            // _purchases.
            Send("loyalty.purchase", payload, string.Format("P {0} {1}", e.IikoOrderId,
                e.Amount.ToString(CultureInfo.InvariantCulture)));
            object bonus;
            object offer;
            // The discount parts appear in the log only when the payload received them above.
            _log(LogLevel.Information, string.Format("loyalty purchase reported: order #{0}, {1}", e.Number, e.Amount)
                + (payload.TryGetValue("discount", out bonus) ? string.Format(", bonus discount {0}", bonus) : "")
                + (payload.TryGetValue("offerDiscount", out offer) ? string.Format(", offer discount {0}", offer) : ""), null);
        }

        /// <summary>
        /// Kiosk orders get a K journal line but no publish; the amount only serves as the base for
        /// a later storno report.
        /// </summary>
        private void RememberKiosk(LoyaltyOrderEvent e)
        {
            // Not negative, as for a registered order.
            if (e.Amount < 0 || _kiosk.ContainsKey(e.IikoOrderId)) return;
            _kiosk[e.IikoOrderId] = e.Amount;
            Append(string.Format("K {0} {1}", e.IikoOrderId, e.Amount.ToString(CultureInfo.InvariantCulture)));
        }

        // A kiosk order is reported as storned once, unless the plugin storned it itself.
        private void RevertKiosk(LoyaltyOrderEvent e, long paid)
        {
            if (_reverted.Contains(e.IikoOrderId)) return;
            // A storno made by the plugin itself is only marked, not reported: the cloud learns
            // of it from the refund.
            if (OwnStorno(e.IikoOrderId)) { _reverted.Add(e.IikoOrderId);
                    Append(string.Format("R {0}", e.IikoOrderId));
                    _log(LogLevel.Information, string.Format("kiosk order {0} storned by the plugin, the cloud learns it from the refund", e.IikoOrderId), null); return; }
            // Any other storno of a kiosk order is reported like a registered purchase, with the
            // change forced to storned so a partial storno can still be detected.
            Revert(e, paid, "storned", "kiosk order");
        }

        /// <summary>
        /// amount is the purchase amount remembered at close; a full revert reports it whole as
        /// returned, whatever the event itself says was returned.
        /// </summary>
        private void Revert(LoyaltyOrderEvent e, long amount, string change, string what)
        {
            // An order once reverted stays so; this also stops any partial revert after a full
            // one.
            if (_reverted.Contains(e.IikoOrderId)) return;
            if (Partial(e, amount, change, what)) return;
            // Remembered, so the revert is reported once.
            _reverted.Add(e.IikoOrderId);
            Send("loyalty.purchase_reverted", new { iikoOrderId = e.IikoOrderId, returned = amount, change = change },
                string.Format("R {0}", e.IikoOrderId));
            _log(LogLevel.Information, string.Format("{0} reverted: order {1} ({2})", what, e.IikoOrderId, change), null);
        }

        // True when a storno returned only part of the amount and was handled as a partial
        // revert. A storno with an id is reported once per storno; without one, the partial
        // revert is reported once per order.
        private bool Partial(LoyaltyOrderEvent e, long amount, string change, string what)
        {
            long returned;
            // Only a storno that states its returned amount can be partial; anything else falls
            // through to a full revert.
            if (change != "storned" || e.Returned == null) return false;
            returned = e.Returned.Value;
            Dictionary<Guid, long> known;
            _partials.TryGetValue(e.IikoOrderId, out known);
            // A storno id already recorded for this order counts as handled, so nothing is sent
            // again.
            if (e.StornoId.HasValue && known != null && known.ContainsKey(e.StornoId.Value)) return true;
            long reported = 0;
            if (known != null)
                foreach (var parted in known.Values) reported += parted;
            // Example: purchase 1000, one storno of 300 recorded. A new storno of 200 gives 500,
            // below 1000, so it is partial; one of 700 gives 1000, so false is returned and Revert
            // reports the whole 1000 and closes the order.
            if (reported + returned >= amount) return false;
            // Without a storno id repeats cannot be told apart, so the order is marked reverted
            // and its R mark shuts it to every later revert.
            if (!e.StornoId.HasValue)
            {
                _reverted.Add(e.IikoOrderId);
                Send("loyalty.purchase_reverted", new { iikoOrderId = e.IikoOrderId, returned = returned, change = change },
                    string.Format("R {0}", e.IikoOrderId));
                _log(LogLevel.Information, string.Format(
                    "{0} partly reverted: order {1}, {2} of {3}, storno unknown, once per order",
                    what, e.IikoOrderId, returned, amount), null);
                return true;
            }
            if (known == null) _partials[e.IikoOrderId] = known = new Dictionary<Guid, long>();
            // The sum over this map is what later stornos of the order are measured against.
            known[e.StornoId.Value] = returned;
            // The journal line carries the order, the storno and the returned amount, so a
            // repeated storno is recognised after a restart.
            var mark = string.Format("S {0} {1} {2}", e.IikoOrderId, e.StornoId, returned.ToString(CultureInfo.InvariantCulture));
            // The storno id is sent only when loyalty orders are enabled.
            var welcome = _settings == null ? null : _settings();
            if (welcome != null && welcome.LoyaltyOrders == true)
                Send("loyalty.purchase_reverted", new { iikoOrderId = e.IikoOrderId, returned = returned,
                        change = change, stornoId = e.StornoId.Value }, mark);
            else
                Send("loyalty.purchase_reverted", new { iikoOrderId = e.IikoOrderId, returned = returned, change = change },
                    mark);
            _log(LogLevel.Information, string.Format("{0} partly reverted: order {1}, storno {2}, {3} of {4}",
                what, e.IikoOrderId, e.StornoId.Value, returned, amount), null);
            return true;
        }

        // True only when the cash shift is reported closed; no lookup or a failed one reads
        // as open.
        private bool ShiftClosed()
        {
            try
            {
                var open = _shiftOpen == null ? null : _shiftOpen();
                // Only a non-null false counts as closed.
                return open == false;
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, "cash shift state unavailable for loyalty order", ex);
                return false;
            }
        }

        // Whether the storno journal knows of a storno the plugin made for this order. An
        // unreadable journal reads as none.
        private bool OwnStorno(Guid iikoOrderId)
        {
            try { return _ownStorno == null ? false : _ownStorno(iikoOrderId); }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, string.Format("storno journal unavailable for kiosk order {0}", iikoOrderId), ex);
                return false;
            }
        }

        // Written to the outbox and to the journal, then published under a new key; the
        // outbox marks the key delivered when the cloud confirms it.
        private void Send(string name, object payload, string mark)
        {
            // The key is 32 hex digits without dashes, and the event names and base64 text used
            // here hold no spaces, so the outbox line splits into exactly four parts in Resend.
            var key = Guid.NewGuid().ToString("N");
            // The outbox line is written first, so a restart after the journal mark or the publish
            // still finds the event queued, unless that write itself failed and was only logged.
            if (_outbox != null)
                AppendTo(_outbox, "Q " + key + " " + name + " " + Convert.ToBase64String(
                    Encoding.UTF8.GetBytes(Json.Serialize(payload))), "loyalty outbox");
            // Journal write failures are only logged, so the event is published even when its mark
            // is lost.
            Append(mark);
            Publish(key, name, payload);
        }

        private void Publish(string key, string name, object payload)
        {
            // The callback captures this key, so confirming a resent event marks the same key its
            // first queueing used.
            _publish(name, payload, delegate { this.Delivered(key); });
        }

        private void Delivered(string key)
        {
            if (_outbox == null) return;
            // Taking the lock keeps delivery marks from interleaving with the appends OnEvent
            // makes under it.
            lock (_gate) { AppendTo(_outbox, "D " + key, "loyalty outbox"); }
        }

        // What a restart left behind: each report is resent under its old key, and the
        // file is compacted to those still awaiting confirmation.
        private void Resend()
        {
            var undelivered = new List<Tuple<string, string, string>>();
            try
            {
                if (_outbox == null || !File.Exists(_outbox)) return;
                var lines = File.ReadAllLines(_outbox, Encoding.UTF8);
                var queued = new List<Tuple<string, string, string>>();
                var delivered = new HashSet<string>(StringComparer.Ordinal);
                foreach (var l in lines)
                {
                    var p = l.Split(' ');
                    // Lines of any other shape are ignored and vanish at the next compaction.
                    if (p.Length == 4 && p[0] == "Q") queued.Add(Tuple.Create(p[1], p[2], p[3]));
                    else if (p.Length == 2 && p[0] == "D") delivered.Add(p[1]);
                }
                // File order is kept, oldest first, which the cap below relies on.
                foreach (var q in queued)
                    if (!delivered.Contains(q.Item1)) undelivered.Add(q);
                // Only the newest undelivered events are kept.
                if (undelivered.Count > MaxOutbox)
                {
                    _log(LogLevel.Warning, string.Format("loyalty outbox: {0} oldest undelivered events dropped", undelivered.Count - MaxOutbox), null);
                    // Example: 1005 undelivered events keep the last 1000 and drop the first 5.
                    undelivered.RemoveRange(0, undelivered.Count - MaxOutbox);
                }
                // Example: three Q lines and two D lines leave one event; five lines differ from
                // one, so the file is rewritten to that single Q line. A file holding only
                // undelivered Q lines is left as it is.
                if (undelivered.Count != lines.Length) Rewrite(undelivered);
            }
            catch (Exception ex) { _log(LogLevel.Warning, "loyalty outbox unreadable, undelivered events not resent", ex); return; }
            var resent = 0;
            foreach (var q in undelivered)
            {
                JObject payload;
                // Dates are not parsed, so date strings go out again as the text that was stored.
                try { using (var reader = new JsonTextReader(new StringReader(Encoding.UTF8.GetString(Convert.FromBase64String(q.Item3))))
                { DateParseHandling = DateParseHandling.None }) payload = JObject.Load(reader); }
                catch (Exception ex) { _log(LogLevel.Warning, "loyalty outbox: event " + q.Item1 + " unreadable, skipped", ex); continue; }
                // Republished under its old key, so its confirmation writes a D line matching the
                // Q line kept in the file.
                Publish(q.Item1, q.Item2, payload);
                resent++;
            }
            if (resent > 0)
                _log(LogLevel.Information, string.Format("loyalty events not delivered before restart sent again: {0}", resent), null);
        }

        private void Rewrite(List<Tuple<string, string, string>> pending)
        {
            if (_outbox == null) return;
            // The new content goes to a side file and is then swapped in, so a failure leaves the
            // old outbox in place.
            var tmp = _outbox + ".tmp";
            try
            {
                File.WriteAllLines(tmp, pending.Select(delegate (Tuple<string, string, string> p)
                { return "Q " + p.Item1 + " " + p.Item2 + " " + p.Item3; }), new UTF8Encoding(false));
                if (File.Exists(_outbox)) File.Replace(tmp, _outbox, null);
                else File.Move(tmp, _outbox);
            }
            catch (Exception ex) { _log(LogLevel.Warning, "loyalty outbox not compacted", ex); }
        }

        // Journal lines: P order amount, K order amount, R order, S order storno amount.
        private void Load()
        {
            try
            {
                if (_path == null || !File.Exists(_path)) return;
                foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    var p = line.Split(' ');
                    Guid id;
                    // Lines whose second field is not a GUID, or whose shape fits no kind, are
                    // skipped.
                    if (p.Length < 2 || !Guid.TryParse(p[1], out id)) continue;
                    long amount;
                    // A repeated P or K line for an order overwrites the amount; the last one
                    // wins.
                    if (p[0] == "P" && p.Length == 3 && long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) _purchases[id] = amount;
                    else if (p[0] == "K" && p.Length == 3 && long.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount)) _kiosk[id] = amount;
                    else if (p[0] == "R") _reverted.Add(id);
                    else { Guid storno; if (p[0] == "S" && p.Length == 4 && Guid.TryParse(p[2], out storno) && long.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                    {
                        // Rebuilds the per-storno map, so Partial still recognises a repeated
                        // storno and sums earlier ones after a restart.
                        Dictionary<Guid, long> known;
                        if (!_partials.TryGetValue(id, out known)) _partials[id] = known = new Dictionary<Guid, long>();
                        known[storno] = amount;
                    } }
                }
            }
            catch (Exception ex) { _log(LogLevel.Warning, "loyalty purchases file unreadable", ex); }
        }

        private void Append(string line)
        {
            if (_path != null) AppendTo(_path, line, "loyalty purchases");
        }

        private void AppendTo(string path, string line, string what)
        {
            // Write failures are logged and swallowed, so callers carry on as if the line were
            // written.
            try { File.AppendAllText(path, line + "\n", Encoding.UTF8); }
            catch (Exception ex) { _log(LogLevel.Warning, what + " file not written", ex); }
        }
    }
}
