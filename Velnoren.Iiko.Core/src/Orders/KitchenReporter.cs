/*
 * Reads the kitchen board on a background thread at a fixed interval and hands a snapshot to an
 * injected publisher when the board or order list differs from what was last sent, when a resend
 * is pending, or when the keepalive has passed. Start launches the thread only on a supported
 * till. Resend and Dispose wake the waiting loop early. Track keeps two memories between reads,
 * the previous read's unfinished ids and when each finished order was first seen, so just-finished
 * orders stay listed for a window. A missing till API turns reading off for good, and other read
 * failures are logged at most once per ten minutes per distinct error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json;

namespace Velnoren.Iiko.Core.Orders
{
    /// <summary>
    /// Sends the pickup board to the cloud: the numbers being made, ready,
    /// and optionally the ones served a moment ago and the whole orders.
    ///
    /// The board is read every tick and published when it changed, when a
    /// resend was asked for, or once the keepalive has passed. A read that
    /// failed is logged and tried again on the next tick.
    /// </summary>
    internal sealed class KitchenReporter : IDisposable
    {
        /// <summary>
        /// Passed to the publisher as the event name of every snapshot.
        /// </summary>
        public const string EventName = "kitchen.snapshot";

        /// <summary>
        /// Passed to the publisher as the third argument of every snapshot.
        /// </summary>
        public const string CoalesceKey = "kitchen";

        /// <summary>
        /// An identical read failure is logged again only after this much time.
        /// </summary>
        private static readonly TimeSpan FailureLogEvery = TimeSpan.FromMinutes(10);
        /// <summary>
        /// How long Dispose waits for the worker before it logs a warning and returns anyway.
        /// </summary>
        private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(2);

        private readonly bool _supported;
        private readonly Func<KitchenBoard> _read;
        private readonly Func<bool> _sendServed;
        private readonly Func<bool> _sendOrders;
        private readonly Action<string, object, string> _publish;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly TimeSpan _every;
        private readonly TimeSpan _keepalive;
        private readonly Thread _worker;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        /// <summary>
        /// Set by Resend and Dispose so the loop's wait ends at once instead of running out the
        /// whole interval.
        /// </summary>
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        private bool _started;
        /// <summary>
        /// Swapped from 0 to 1 atomically, so the body of Dispose runs once however many times it
        /// is called.
        /// </summary>
        private int _disposed;

        // Orders that were not yet served at the previous read.
        private HashSet<Guid> _live = new HashSet<Guid>();

        // When each finished order first showed, by its iiko id. Told apart
        // by id: automatic numbering restarts.
        private readonly Dictionary<Guid, DateTime> _servedSeen = new Dictionary<Guid, DateTime>();

        /// <summary>
        /// Volatile because Tick sets it on the worker while Disabled may be read on other threads;
        /// once true it is never reset.
        /// </summary>
        private volatile bool _disabled;
        /// <summary>
        /// 1 while a resend is pending. Interlocked because Resend runs on other threads while Tick
        /// takes the flag.
        /// </summary>
        private int _resend;
        /// <summary>
        /// Null until the first publish, which makes the first successful read dirty.
        /// </summary>
        private KitchenBoard _sent;
        private IReadOnlyList<KitchenOrderProgress> _sentOrders;
        private DateTime _sentAt;
        /// <summary>
        /// Type and message of the last logged read failure; null while reads succeed.
        /// </summary>
        private string _failure;
        private DateTime _failureLogged;

        public KitchenReporter(
            bool supported,
            Func<KitchenBoard> read,
            Action<string, object, string> publish,
            Action<LogLevel, string, Exception> log,
            TimeSpan every,
            TimeSpan keepalive,
            Func<bool> sendServed = null,
            Func<bool> sendOrders = null)
        {
            _supported = supported;
            _read = read;
            _publish = publish;
            _log = log;
            _every = every;
            _keepalive = keepalive;
            _sendServed = sendServed ?? (() => false);
            _sendOrders = sendOrders ?? (() => false);
            // Built here but started only by Start. A background thread does not keep the process
            // alive.
            _worker = new Thread(Loop) { IsBackground = true, Name = "veya-kitchen" };
        }

        /// <summary>
        /// True from construction on an unsupported till, or once Tick has met a missing till API.
        /// </summary>
        public bool Disabled => _disabled || !_supported;

        /// <summary>
        /// The cooking and ready keys are always present. The served key is added only when asked,
        /// and the orders key only when a list is given, so a missing key tells a feature that is
        /// off from one with nothing in it. The board must not be null.
        /// </summary>
        public static object Payload(KitchenBoard board, bool served = false, IReadOnlyList<KitchenOrderProgress> orders = null)
        {
            var payload = new Dictionary<string, object>
            {
                ["cooking"] = board.Cooking,
                ["ready"] = board.Ready,
            };

            if (served)
            {
                payload["served"] = board.Served.Select(s => new { number = s.Number, agoSeconds = s.AgoSeconds }).ToArray();
            }

            if (orders != null)
            {
                payload["orders"] = orders.Select(o => new
                {
                    iikoOrderId = o.IikoOrderId,
                    number = o.Number,
                    status = o.Status,
                    items = o.Items.Select(i => new { productId = i.ProductId, sizeId = i.SizeId, amount = i.Amount, status = i.Status }).ToArray(),
                }).ToArray();
            }

            return payload;
        }

        public void Start()
        {
            if (!_supported)
            {
                // Said once: it is a permanent limitation of this iikoFront,
                // not something a later tick could change.
                _log(LogLevel.Warning, "kitchen orders are not available on this iikoFront — no numbers for the pickup screen", null);
                return;
            }

            // Recorded so Dispose joins only a thread that was started; Join on an unstarted
            // thread throws.
            _started = true;
            _worker.Start();
        }

        /// <summary>
        /// Sends the current board again next tick. For after the cloud
        /// restarted and its board is back how it came up.
        /// </summary>
        public void Resend()
        {
            // Several calls before the next tick collapse into one resend.
            Interlocked.Exchange(ref _resend, 1);
            _wake.Set();
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            _stop.Cancel();
            _wake.Set();
            // The wait is bounded: a read still running after StopWait is only logged, not
            // aborted.
            if (_started && !_worker.Join(StopWait))
            {
                _log(LogLevel.Warning, "kitchen read still running at stop", null);
            }
        }

        private void Loop()
        {
            // WaitAny returns 0 for the stop token, 1 for a wake and WaitTimeout when the interval
            // runs out.
            var waits = new WaitHandle[] { _stop.Token.WaitHandle, _wake };
            while (!_stop.IsCancellationRequested && !_disabled)
            {
                try
                {
                    // Exceptions from Tick, including a rethrown publish failure, are logged and
                    // the loop keeps ticking.
                    Tick(DateTime.UtcNow);
                }
                catch (Exception e)
                {
                    _log(LogLevel.Error, "kitchen tick failed", e);
                }

                // Only a stop or disabling ends the loop. A wake or a timeout goes round again.
                if (_disabled || WaitHandle.WaitAny(waits, _every) == 0)
                {
                    return;
                }
            }
        }

        internal void Tick(DateTime now)
        {
            if (_disabled || _stop.IsCancellationRequested)
            {
                return;
            }

            // The flag is taken and cleared up front. Each failure path below puts it back so the
            // resend is not lost.
            var resend = Interlocked.Exchange(ref _resend, 0) == 1;

            KitchenBoard board;
            try
            {
                board = _read();
            }
            catch (TillApiMissingException e)
            {
                // Permanent: Loop sees the flag after this tick and exits.
                _disabled = true;
                _log(LogLevel.Warning, "kitchen orders are not available on this iikoFront — kitchen reading is off", e);
                return;
            }
            catch (Exception e)
            {
                if (resend)
                {
                    Interlocked.Exchange(ref _resend, 1);
                }

                LogFailure(now, e);
                return;
            }

            // A stop that arrives during a slow read drops the result unpublished.
            if (_stop.IsCancellationRequested)
            {
                return;
            }

            if (_failure != null)
            {
                _failure = null;
                _log(LogLevel.Information, "kitchen orders readable again", null);
            }

            // Whole orders are taken only when the read returned all of them.
            var orders = board.OrdersComplete ? Track(board, now) : null;
            // Track runs whether or not orders are sent, so its memory of live and finished orders
            // stays current if sending is switched on later.
            var list = _sendOrders() ? orders : null;
            // The null comparison catches order sending being switched on or off. For example, if
            // sending was off at the last publish and is on now, list is non-null and _sentOrders
            // is null, so the board goes out even when nothing else changed.
            var dirty = _sent == null
                || resend
                || !board.SameAs(_sent)
                || (list == null) != (_sentOrders == null)
                || (list != null && !KitchenOrderProgress.SameList(list, _sentOrders));
            if (!dirty && now - _sentAt < _keepalive)
            {
                // An unchanged board goes out again only once the keepalive
                // has passed.
                return;
            }

            try
            {
                _publish(EventName, Payload(board, _sendServed(), list), CoalesceKey);
            }
            catch
            {
                if (resend)
                {
                    // A resend that failed to publish is tried again next tick
                    // instead of forgotten.
                    Interlocked.Exchange(ref _resend, 1);
                }

                throw;
            }

            // Updated only after a successful publish, so a changed board that failed to go out
            // still compares as changed on the next tick.
            _sent = board;
            _sentOrders = list;
            _sentAt = now;
            if (resend)
            {
                _log(LogLevel.Information, $"kitchen board sent: {board}", null);
            }
        }

        /// <summary>
        /// The orders to show this round: the board's own orders, plus each
        /// finished order for <see cref="KitchenBoard.ServedWindow"/> after it
        /// was first seen finished. Told apart by id — the automatic number
        /// starts again.
        /// </summary>
        private List<KitchenOrderProgress> Track(KitchenBoard board, DateTime now)
        {
            // Copied so that adding finished orders does not touch the board's own list.
            var orders = new List<KitchenOrderProgress>(board.Orders);

            foreach (var order in board.ServedUnmarked)
            {
                // An order already seen finished is kept only inside the window and is never
                // counted as newly finished again.
                if (_servedSeen.TryGetValue(order.IikoOrderId, out var seen))
                {
                    if (now - seen < KitchenBoard.ServedWindow)
                    {
                        orders.Add(order);
                    }

                    continue;
                }

                // Newly finished — shown only if it was still unfinished at
                // the previous read.
                if (_live.Contains(order.IikoOrderId))
                {
                    // Example: an order live at the previous read shows up finished at 12:00:00.
                    // It is recorded with that time and listed on each read until 12:00:00 plus
                    // ServedWindow.
                    _servedSeen[order.IikoOrderId] = now;
                    orders.Add(order);
                }
            }

            // Remembered for the next read: the orders not yet served now.
            _live = new HashSet<Guid>(board.Orders.Where(o => o.Status != KitchenOrderProgress.Served).Select(o => o.IikoOrderId));

            // Past the window a finished order is forgotten.
            foreach (var id in _servedSeen
                .Where(p => now - p.Value >= KitchenBoard.ServedWindow)
                .Select(p => p.Key)
                .ToList())
            {
                _servedSeen.Remove(id);
            }

            return KitchenBoard.Cap(orders);
        }

        private void LogFailure(DateTime now, Exception e)
        {
            // The key is type plus message, so a new message logs at once. The same error at
            // minute 0 and minute 5 logs once, and at minute 10 it logs again.
            var failure = e.GetType().FullName + ": " + e.Message;
            if (failure == _failure && now - _failureLogged < FailureLogEvery)
            {
                return;
            }

            _failure = failure;
            _failureLogged = now;
            _log(LogLevel.Error, "kitchen orders read failed", e);
        }
    }
}
