/*
 * Reads whether the cash shift is open on a background thread. It publishes opened or closed when
 * the reading changes, when Resend asks, and each period. Resend and Dispose reach the worker
 * through an atomic flag and two wait handles. Each publish carries the coalesce key. Start
 * launches the worker, and Dispose may be called more than once.
 */
using System;
using System.Threading;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Orders
{
    // Whether the cash shift is open, reported on change, on request and
    // periodically.
    internal sealed class ShiftReporter : IDisposable
    {
        public const string EventName = "shift.changed";
        // A newer reading replaces an unsent one.
        public const string CoalesceKey = "shift";
        private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(2);

        private readonly Func<bool?> _read;
        private readonly Action<string, object, string> _publish;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly TimeSpan _every;
        private readonly Thread _worker;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);
        /// <summary>
        /// Lets Dispose skip joining a thread that was never started.
        /// </summary>
        private bool _started;
        /// <summary>
        /// Set to 1 atomically, so the body of Dispose runs once.
        /// </summary>
        private int _disposed;
        /// <summary>
        /// Holds 1 while a resend is pending. Callers and the worker swap it atomically.
        /// </summary>
        private int _resend;
        // Caller: the worker only. The last state reported; null before
        // the first one.
        private string _sent;

        public ShiftReporter(Func<bool?> read, Action<string, object, string> publish,
            Action<LogLevel, string, Exception> log, TimeSpan every)
        {
            _read = read;
            _publish = publish;
            _log = log;
            _every = every;
            _worker = new Thread(Loop) { IsBackground = true, Name = "galrara-shift" };
        }

        public void Start()
        {
            _started = true;
            _worker.Start();
        }

        // Whoever needs the current reading without waiting for the next
        // change or the periodic one.
        public void Resend()
        {
            Interlocked.Exchange(ref _resend, 1);
            _wake.Set();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            _stop.Cancel();
            _wake.Set();
            // Never wait on the worker past one bounded wait.
            if (_started && !_worker.Join(StopWait))
                _log(LogLevel.Warning, "shift read still running at stop", null);
        }

        private void Loop()
        {
            // The stop handle comes first because WaitAny returns the lowest signalled index, so
            // shutdown wins over a simultaneous wake.
            var wait = new[] { _stop.Token.WaitHandle, _wake };
            while (!_stop.IsCancellationRequested)
            {
                try { Tick(); }
                catch (Exception x) { _log(LogLevel.Error, "shift tick failed", x); }
                // Index 0 means stop. A wake, or a timeout after _every, runs the next tick.
                if (WaitHandle.WaitAny(wait, _every) == 0) return;
            }
        }

        internal void Tick()
        {
            // The flag is taken before reading, so a Resend that arrives during a slow read stays
            // pending for the next tick.
            var resend = Interlocked.Exchange(ref _resend, 0) == 1;
            bool? open;
            // A read that throws puts a taken resend back too.
            try { open = _read(); }
            catch
            {
                if (resend) Interlocked.Exchange(ref _resend, 1);
                throw;
            }
            // A null reading means unknown, so nothing is published and a taken resend is put
            // back. A stop requested during the read also publishes nothing.
            if (open == null || _stop.IsCancellationRequested)
            {
                if (resend) Interlocked.Exchange(ref _resend, 1);
                return;
            }
            var state = open.Value ? "opened" : "closed";
            // Example: if opened was last sent and the reading is opened, nothing is published
            // unless a resend is pending.
            if (state == _sent && !resend) return;
            try { _publish(EventName, new { state }, CoalesceKey); }
            catch
            {
                // Put a requested resend back: a failed send must not
                // leave the service without any shift reading until the
                // next change.
                if (resend) Interlocked.Exchange(ref _resend, 1);
                throw;
            }
            if (state != _sent) _log(LogLevel.Information, "cash shift: " + state, null);
            // _sent changes only after a successful publish, so a change whose publish failed is
            // tried again on the next tick.
            _sent = state;
        }
    }
}
