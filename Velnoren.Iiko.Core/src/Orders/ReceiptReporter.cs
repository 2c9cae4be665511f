/*
 * Publishes one report per closed till receipt and remembers the reported order ids so that none
 * is sent twice, even across restarts. The ids live in a memory ring of _keep entries, backed by a
 * text file of one id per line. The constructor loads that file. OnReceipt marks and appends the
 * id under _gate, then builds and publishes the report outside the lock. Settings are read per
 * receipt, both to decide whether to report at all and to choose the optional fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Orders
{
    // One report per closed order on the till, when enabled in the settings.
    //
    // Marker file, read in full at construction and appended per report,
    // keyed per iiko order: a receipt is never reported twice, also not
    // after a core restart.
    internal sealed class ReceiptReporter
    {
        /// <summary>
        /// Default ring size. The file is compacted once it reaches one and a half times this many
        /// lines.
        /// </summary>
        internal const int Keep = 5000;
        public const string FileName = "till-receipts.txt";
        // Hard caps on one report, however large the order grows.
        private const int MaxLines = 300;
        private const int MaxPhone = 30;
        private const int MaxCashierName = 200;

        private readonly string _path;
        private readonly Action<string, object> _publish;
        private readonly Action<LogLevel, string, Exception> _log;
        /// <summary>
        /// Read on each receipt, so a settings change takes effect for the next one.
        /// </summary>
        private readonly Func<WelcomeSettings> _settings;
        private readonly int _keep;
        private readonly object _gate = new object();
        /// <summary>
        /// _sent answers lookups, while _order holds the same ids oldest first so the oldest can be
        /// evicted.
        /// </summary>
        private readonly HashSet<Guid> _sent = new HashSet<Guid>();
        private readonly Queue<Guid> _order = new Queue<Guid>();
        /// <summary>
        /// Counts every line in the file, unparsable ones included, to decide when to compact.
        /// </summary>
        private int _fileLines;

        public ReceiptReporter(string directory, Action<string, object> publish,
            Action<LogLevel, string, Exception> log, Func<WelcomeSettings> settings, int keep = Keep)
        {
            _keep = keep;
            _publish = publish;
            _log = log;
            _settings = settings;
            // With no directory, _path stays null, so Load and Append do nothing and duplicates
            // are tracked in memory only.
            if (directory == null) return;
            try { Directory.CreateDirectory(directory); }
            catch (Exception x) { _log(LogLevel.Warning, "receipts directory unavailable", x); }
            _path = Path.Combine(directory, FileName);
            Load();
        }

        public void OnReceipt(TillReceipt receipt)
        {
            var settings = _settings();
            // Reporting requires Receipts to be true, so null settings or a receipt without lines
            // stop here.
            if (settings?.Receipts != true || receipt.Lines.Count == 0) return;
            lock (_gate)
            {
                // The check, the mark and the append happen under one lock, so two calls for the
                // same order cannot both get past this point.
                if (_sent.Contains(receipt.IikoOrderId)) return;   // already reported
                Remember(receipt.IikoOrderId);
                Append(receipt.IikoOrderId);
            }
            var settingsNow = _settings();
            // A blank phone, or one longer than 30 characters, is sent as null.
            var phone = string.IsNullOrWhiteSpace(receipt.Phone) || receipt.Phone.Length > MaxPhone
                ? null : receipt.Phone;
            var withSums = settingsNow?.ReceiptSums ?? false;
            // At most 300 lines are sent, while the log still gives the receipt's full line count.
            var orderlines = receipt.Lines.Take(MaxLines);
            var document = new Dictionary<string, object>
            {
                ["iikoOrderId"] = receipt.IikoOrderId,
                ["number"] = receipt.Number,
                ["closedAt"] = receipt.ClosedAt,
                ["source"] = receipt.Source,
                ["phone"] = phone
            };
            // Total, stornoOf and per-line sums are included only when ReceiptSums is on.
            if (withSums)
            {
                document["total"] = receipt.Total;
                document["stornoOf"] = receipt.StornoOf;
            }
            if (settingsNow?.ReceiptCashier == true) document["cashier"] = CashierOf(receipt.Cashier);
            document["lines"] = withSums ? orderlines
                .Select(l => (object)new { productId = l.ProductId, sizeId = l.SizeId, amount = l.Amount, sum = l.Sum }).ToList()
                : orderlines.Select(l => (object)new { productId = l.ProductId, sizeId = l.SizeId, amount = l.Amount }).ToList();
            this._publish("till.receipt", document);
            _log(LogLevel.Information, "receipt reported: order #" + receipt.Number + " (" + receipt.Source + "), " +
                receipt.Lines.Count + " lines", null);
        }

        private static object CashierOf(TillUser user)
        {
            // A missing cashier, or one with an empty id, is sent as null. The name is trimmed and
            // cut to 200 characters.
            if (user == null || Guid.Empty.Equals(user.Id)) return null;
            var name = (user.Name ?? "").Trim();
            return new { id = user.Id, name = name.Length > MaxCashierName ? name.Substring(0, MaxCashierName) : name };
        }

        // Caller holds _gate.
        private void Remember(Guid id)
        {
            // A duplicate id changes nothing. Example with keep 3: after ids a, b, c and d, the
            // ring holds b, c and d, and a can be reported again.
            if (!_sent.Add(id)) return;
            _order.Enqueue(id);
            while (_order.Count > _keep) _sent.Remove(_order.Dequeue());
        }

        private void Load()
        {
            try
            {
                if (_path == null || !File.Exists(_path)) return;
                // Every line is counted, but only lines that parse as a Guid after trimming are
                // remembered. Blank or broken lines are skipped.
                foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
                {
                    _fileLines++;
                    if (Guid.TryParse(line.Trim(), out var id)) Remember(id);
                }
            }
            catch (Exception x) { _log(LogLevel.Warning, "receipts file unreadable", x); }
        }

        // Caller holds _gate.
        private void Append(Guid id)
        {
            if (_path == null) return;
            try
            {
                // Example with keep 5000: compaction starts at 7500 lines. The file is rewritten
                // with at most 5000 ids through a temporary file, which then replaces or becomes
                // the marker file.
                if (_fileLines >= _keep + _keep / 2)
                {
                    // The file compacts down to the keep ring (which still
                    // includes the record just remembered).
                    var tmp = _path + ".tmp";
                    File.WriteAllText(tmp, string.Concat(_order.Select(g => g + "\n")), new UTF8Encoding(false));
                    if (File.Exists(_path)) File.Replace(tmp, _path, null);
                    else File.Move(tmp, _path);
                    _fileLines = _order.Count;
                    return;
                }
                File.AppendAllText(_path, id + "\n", new UTF8Encoding(false));
                _fileLines++;
            }
            catch (Exception x) { _log(LogLevel.Warning, "receipts file not written", x); }
        }
    }
}
