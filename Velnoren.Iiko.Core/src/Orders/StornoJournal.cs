/*
 * Records the stornos the core makes itself, by iiko order id, so that a repeated order.storno
 * does not storno twice and the order observer can tell them apart from the cashier's. Kept as a
 * JSON file under the data directory (in memory only without one), so it survives a restart: a
 * storno begun and not finished before the restart reads back as interrupted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Orders
{
    internal sealed class StornoJournal
    {
        internal sealed class Entry
        {
            public Guid RefundId { get; set; }
            public bool Done { get; set; }
            public bool Interrupted { get; set; }
            public Guid? StornoOrderId { get; set; }
        }

        private readonly object _gate = new object();
        private readonly string? _path;
        private readonly Action<LogLevel, string, Exception?> _log;
        private readonly Dictionary<Guid, Entry> _entries = new Dictionary<Guid, Entry>();

        public StornoJournal(string? dataDirectory, Action<LogLevel, string, Exception?> log)
        {
            _log = log;
            if (dataDirectory == null) return;
            _path = Path.Combine(dataDirectory, "stornos.json");
            try
            {
                if (File.Exists(_path))
                    _entries = JsonConvert.DeserializeObject<Dictionary<Guid, Entry>>(File.ReadAllText(_path)) ?? _entries;
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "storno journal not read, starting empty", e);
            }
            // A storno still begun when the journal was last written was cut off by the restart.
            foreach (var entry in _entries.Values)
                if (!entry.Done) entry.Interrupted = true;
        }

        /// <summary>The order's entry; an empty one when the core never storned it.</summary>
        public Entry Find(Guid refundId, Guid iikoOrderId)
        {
            lock (_gate)
                return _entries.TryGetValue(iikoOrderId, out var entry) ? entry : new Entry { RefundId = refundId };
        }

        public void Begin(Guid refundId, Guid iikoOrderId) => Write(iikoOrderId, new Entry { RefundId = refundId });

        public void Done(Guid refundId, Guid iikoOrderId, Guid? stornoOrderId) =>
            Write(iikoOrderId, new Entry { RefundId = refundId, Done = true, StornoOrderId = stornoOrderId });

        /// <summary>A storno the till refused or did not carry out leaves no entry, so it can be tried again.</summary>
        public void Failed(Guid refundId, Guid iikoOrderId) => Write(iikoOrderId, null);

        private void Write(Guid iikoOrderId, Entry? entry)
        {
            lock (_gate)
            {
                if (entry == null) _entries.Remove(iikoOrderId);
                else _entries[iikoOrderId] = entry;
                if (_path == null) return;
                try
                {
                    File.WriteAllText(_path + ".tmp", JsonConvert.SerializeObject(_entries));
                    File.Move(_path + ".tmp", _path, true);
                }
                catch (Exception e)
                {
                    _log(LogLevel.Warning, "storno journal not written", e);
                }
            }
        }
    }
}
