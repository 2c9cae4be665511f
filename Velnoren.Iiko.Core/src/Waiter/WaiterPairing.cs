/*
 * Runs one waiter-phone pairing at a time. A menu click gets a ticket from the gateway (pairing
 * id, URL, code, deadline and QR matrix), closes any earlier pairing and opens a window whose
 * buttons call back into Renew and Closed. A timer, or an outside caller, runs Tick: it expires
 * the code at its deadline, polls the link status at most every PollEvery and closes the window
 * CloseAfterPaired after the phone is linked. _gate guards only the _active reference, and each
 * Pairing's own lock guards its fields. Network and view calls run outside both locks, so their
 * results are checked against the current state before they are applied.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Waiter
{
    /// <summary>
    /// «Привязать официанта»: QR и код живут на окне кассы.
    ///
    /// Облако выдаёт короткий код c TTL 5 минут (waiter.pair.start), мы опрашиваем статус
    /// привязки (waiter.pair.status).
    ///
    /// Пункт меню открывает окно и сразу возвращается: официанта не ждём.
    /// Истёкший код обновляется кнопкой «Новый код».
    /// </summary>
    internal sealed class WaiterPairing : IDisposable
    {
        public const string Caption = "Привязать официанта";

        /// <summary>
        /// Gateway call taking a method name, an anonymous payload and a timeout; it returns the
        /// JSON answer or throws, and Explain turns what it throws into status text.
        /// </summary>
        private readonly Func<string, object, TimeSpan, JObject> _request;
        /// <summary>
        /// Opens the window with a renew callback and a closed callback; it may return null or
        /// throw, and either case falls back to a plain message.
        /// </summary>
        private readonly Func<Action, Action, IPairingView> _openView;
        private readonly Action<string, string> _notify;
        private readonly Action<LogLevel, string, Exception> _log;
        /// <summary>
        /// Injectable clock, UTC by default; every deadline, poll interval and countdown is
        /// measured with it.
        /// </summary>
        private readonly Func<DateTime> _now;
        /// <summary>
        /// When null, no Timer is created and Tick must be driven from outside.
        /// </summary>
        private readonly TimeSpan? _tickEvery;
        /// <summary>
        /// Guards only _active; pairing fields are guarded by locking the Pairing itself.
        /// </summary>
        private readonly object _gate = new object();
        private sealed class Ticket
        {
            public string PairingId = "";
            public string Url = "";
            public string Code = "";
            public DateTime Deadline;
            /// <summary>
            /// Stays null when QR encoding fails; the code and host are still shown.
            /// </summary>
            public bool[,] Qr;
        }

        private enum State
        {
            Waiting,
            Paired,
            Expired,
            Closed
        }

        private sealed class Pairing
        {
            public readonly string CreatedBy;
            public Ticket Ticket;
            public State State;
            public string Status = "Ждём телефон официанта";
            public DateTime LastPoll;
            /// <summary>
            /// Set while a status request is in flight so that overlapping ticks do not start a
            /// second poll.
            /// </summary>
            public bool Polling;
            /// <summary>
            /// Set while a new ticket is being fetched; it suppresses polling and expiry and dims
            /// the QR.
            /// </summary>
            public bool Renewing;
            public DateTime CloseAt;
            public bool StatusIsError;
            /// <summary>
            /// Null when the window did not open; Poll then reports pairing through a notice
            /// instead.
            /// </summary>
            public IPairingView View;
            public Timer Timer;

            public Pairing(string createdBy, Ticket ticket, DateTime now)
            {
                CreatedBy = createdBy;
                Ticket = ticket;
                LastPoll = now;
            }
        }

        /// <summary>
        /// The pairing that Tick(), RenewNow() and CloseActive act on; it is cleared only by Closed
        /// for that same instance.
        /// </summary>
        private Pairing _active;

        internal static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);
        internal static readonly TimeSpan CloseAfterPaired = TimeSpan.FromSeconds(2);
        /// <summary>
        /// Fallback code lifetime; Lifetime accepts a server deadline up to one minute longer than
        /// this.
        /// </summary>
        internal static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

        /// <summary>tickEvery=null — без таймера: Tick вызывают снаружи.</summary>
        public WaiterPairing(
            Func<string, object, TimeSpan, JObject> request,
            Func<Action, Action, IPairingView> openView,
            Action<string, string> notify,
            Action<LogLevel, string, Exception> log,
            Func<DateTime> now = null,
            TimeSpan? tickEvery = null)
        {
            _request = request;
            _openView = openView;
            _notify = notify;
            _log = log;
            _now = now ?? (() => DateTime.UtcNow);
            _tickEvery = tickEvery;
        }

        /// <summary>Пункт меню: новый код, а предыдущее окно закрыть.</summary>
        public void OnClick(PluginsMenuClick click)
        {
            string error;
            // The ticket is fetched before the old window is closed, so a failed request leaves
            // the previous pairing untouched.
            var ticket = Start(click.UserName, out error);
            if (ticket == null)
            {
                click.Ui.Error(error);
                return;
            }

            CloseActive();

            var pairing = new Pairing(click.UserName, ticket, _now());
            IPairingView view = null;
            try
            {
                // The callbacks capture this pairing, so buttons on a stale window cannot act on a
                // newer one.
                view = _openView(() => Renew(pairing), () => Closed(pairing));
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "waiter pairing window not opened", e);
            }
            // The view may already have called Closed while opening; in that case the pairing is
            // not made active and gets no timer.
            lock (_gate)
            {
                lock (pairing)
                {
                    pairing.View = view;
                    if (pairing.State != State.Closed)
                    {
                        _active = pairing;
                        if (_tickEvery.HasValue)
                            pairing.Timer = new Timer(_ => Tick(pairing), null, _tickEvery.Value, _tickEvery.Value);
                    }
                }
            }
            _log(
                LogLevel.Information,
                "waiter pairing started by " + (string.IsNullOrEmpty(click.UserName) ? "unknown user" : click.UserName),
                null);

            // Draws the first frame at once instead of waiting for the first tick.
            if (view != null) { Render(pairing); return; }

            // Without a window the staff get the host, the code and a whole-minute lifetime in a
            // message, and pairing still goes on in the background.
            click.Ui.Message(
                Caption,
                string.Format(
                    "QR сейчас не показать. Открой на телефоне {0} и введи код {1}.\nКод действует {2} мин.",
                    Host(ticket.Url),
                    Spaced(ticket.Code),
                    Minutes(ticket.Deadline - _now())));
        }

        /// <summary>Опрос статуса активного окна и обновление окна.</summary>
        public void Tick()
        {
            Pairing pairing;
            lock (_gate) { pairing = _active; }
            if (pairing != null) Tick(pairing);
        }

        private void Tick(Pairing pairing)
        {
            var doPoll = false;
            var finish = false;
            // Decisions are made under the lock, but Poll and Finish run after it is released
            // because they call the network or the view.
            lock (pairing)
            {
                if (pairing.State == State.Closed) return;
                var now = _now();
                if (pairing.State == State.Paired)
                {
                    // Once paired, ticks only wait for CloseAt; there is no more polling.
                    finish = now >= pairing.CloseAt;
                }
                else if (pairing.State == State.Waiting && !pairing.Renewing)
                {
                    // Expiry is decided by the local deadline, even when the server has not
                    // reported "expired".
                    if (now >= pairing.Ticket.Deadline)
                        Expire(pairing);
                    else if (!pairing.Polling && now - pairing.LastPoll >= PollEvery)
                    {
                        pairing.Polling = true;
                        pairing.LastPoll = now;
                        doPoll = true;
                    }
                }
            }
            if (finish) { Finish(pairing); return; }
            if (doPoll) Poll(pairing);
            Render(pairing);
        }

        private void Poll(Pairing pairing)
        {
            Ticket ticket;
            // The ticket is snapshotted so that the answer can later be matched against the ticket
            // still in use.
            lock (pairing) ticket = pairing.Ticket;

            string status = null;
            string deviceLabel = null;
            string pollError = null;
            try
            {
                var response = _request("waiter.pair.status",
                    new { pairingId = ticket.PairingId }, RequestTimeout);
                status = (string)response["status"];
                deviceLabel = (string)response["deviceLabel"];
            }
            catch (Exception e)
            {
                pollError = Explain(e) + ". Пробуем ещё";
            }

            bool paired;
            lock (pairing)
            {
                pairing.Polling = false;
                // A renewal, close or expiry during the request makes the answer stale, so it is
                // dropped; Polling is cleared first so that polling can resume.
                if (pairing.State != State.Waiting || !ReferenceEquals(pairing.Ticket, ticket))
                    return;
                // A failed request keeps the state Waiting, so the next tick polls again and shows
                // the error until then.
                if (pollError != null)
                {
                    pairing.Status = pollError;
                    pairing.StatusIsError = true;
                    return;
                }
                switch (status)
                {
                    case "paired":
                        pairing.State = State.Paired;
                        pairing.CloseAt = _now() + CloseAfterPaired;
                        pairing.Status = string.IsNullOrWhiteSpace(deviceLabel)
                            ? "Телефон привязан"
                            : "Телефон привязан: " + deviceLabel.Trim();
                        pairing.StatusIsError = false;
                        paired = true;
                        break;
                    case "expired":
                        Expire(pairing);
                        return;
                    // Any other status, missing status included, counts as still waiting.
                    default:
                        pairing.Status = "Ждём телефон официанта";
                        pairing.StatusIsError = false;
                        return;
                }
            }

            // Logging and the notice run outside the lock; paired is set only on the paired
            // branch, since every other branch returns.
            _log(LogLevel.Information,
                "waiter phone paired" + (string.IsNullOrWhiteSpace(deviceLabel) ? "" : ": " + deviceLabel.Trim()),
                null);
            bool noView;
            lock (pairing) noView = pairing.View == null;
            if (noView)
                Notify(string.IsNullOrWhiteSpace(deviceLabel)
                    ? "Телефон официанта привязан"
                    : "Телефон официанта привязан: " + deviceLabel.Trim());
        }

        /// <summary>
        /// Callers hold the pairing lock.
        /// </summary>
        private static void Expire(Pairing pairing)
        {
            pairing.State = State.Expired;
            pairing.Status = "Код истёк. Нажми «Новый код»";
            pairing.StatusIsError = false;
        }

        /// <summary>Кнопка окна: сеть может задуматься надолго, поэтому не в потоке UI.</summary>
        private void Renew(Pairing pairing)
        {
            lock (pairing)
            {
                // The Renewing flag is set under the lock, so a double click starts only one
                // request.
                if (pairing.State == State.Closed || pairing.State == State.Paired || pairing.Renewing) return;
                pairing.Renewing = true;
                pairing.Status = "Получаем новый код";
                pairing.StatusIsError = false;
            }
            // Shows "Получаем новый код" and the dimmed QR before the request starts.
            Render(pairing);
            System.Threading.Tasks.Task.Run(() => RenewNow(pairing));
        }

        /// <summary>Синхронное обновление кода активного окна.</summary>
        internal void RenewNow()
        {
            Pairing pairing;
            lock (_gate) { pairing = _active; }
            // Runs Start on the calling thread, with the same guards as the button.
            if (pairing == null) return;
            lock (pairing)
            {
                if (pairing.State == State.Closed || pairing.State == State.Paired || pairing.Renewing) return;
                pairing.Renewing = true;
            }
            RenewNow(pairing);
        }

        /// <summary>
        /// Precondition: the caller has already set Renewing; this method clears it whatever the
        /// outcome.
        /// </summary>
        private void RenewNow(Pairing pairing)
        {
            string reason;
            var ticket = Start(pairing.CreatedBy, out reason);
            lock (pairing)
            {
                pairing.Renewing = false;
                if (pairing.State == State.Closed) return;
                if (ticket == null)
                {
                    pairing.Status = reason;
                    pairing.StatusIsError = true;
                    // A failed renewal while Waiting becomes Expired, so the renew button appears
                    // again; an Expired pairing stays Expired.
                    if (pairing.State == State.Waiting) pairing.State = State.Expired;
                }
                else
                {
                    pairing.Ticket = ticket;
                    pairing.State = State.Waiting;
                    // Resetting LastPoll delays the first status poll of the new code by
                    // PollEvery.
                    pairing.LastPoll = _now();
                    pairing.Status = "Ждём телефон официанта";
                    pairing.StatusIsError = false;
                }
            }
            Render(pairing);
        }

        /// <summary>
        /// Idempotent: a second call finds _active changed and the timer already null. The two
        /// locks are taken one after the other, not nested.
        /// </summary>
        private void Closed(Pairing pairing)
        {
            lock (_gate)
                if (ReferenceEquals(_active, pairing)) _active = null;
            lock (pairing)
            {
                pairing.State = State.Closed;
                pairing.Timer?.Dispose();
                pairing.Timer = null;
            }
        }

        private void Finish(Pairing pairing)
        {
            IPairingView view;
            lock (pairing) view = pairing.View;
            // The pairing is marked Closed before the view is closed, so the view's own close
            // callback finds nothing left to do.
            Closed(pairing);
            try
            {
                if (view != null) view.Close();
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "waiter pairing window not closed", e);
            }
        }

        private void CloseActive()
        {
            Pairing pairing;
            lock (_gate) pairing = _active;
            // Finishes the previous pairing, closing its window as well, not just dropping it.
            if (pairing != null) Finish(pairing);
        }

        /// <summary>Остановка коннектора: окно закрыть, таймер остановить.</summary>
        public void Dispose()
        {
            CloseActive();
        }

        private void Render(Pairing pairing)
        {
            IPairingView view;
            PairingScreen screen;
            lock (pairing)
            {
                view = pairing.View;
                if (view == null || pairing.State == State.Closed) return;
                // The screen is built under the lock so that it matches one consistent state; the
                // view call happens after release.
                screen = Screen(pairing, _now());
            }
            try { view.Render(screen); }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "waiter pairing window not updated", e);
            }
        }

        private static PairingScreen Screen(Pairing p, DateTime now)
        {
            var ticket = p.Ticket;
            var left = ticket.Deadline - now;
            return new PairingScreen
            {
                Title = "Привяжи телефон официанта",
                Hint = "Наведи камеру телефона на QR. Или открой " + Host(ticket.Url) + " и введи код",
                Qr = ticket.Qr,
                QrDimmed = p.State != State.Waiting || p.Renewing,
                Code = Spaced(ticket.Code),
                Countdown = p.State == State.Waiting && !p.Renewing ? "Код действует " + Clock(left) : "",
                Status = p.Status,
                StatusIsError = p.StatusIsError,
                CanRenew = p.State == State.Expired && !p.Renewing
            };
        }

        /// <summary>Нет сети, облако отказало или не выдало код — null и текст ошибки.</summary>
        private Ticket Start(string createdBy, out string error)
        {
            error = null;
            JObject response;
            try
            {
                // Blank names are sent as null; others are trimmed and clipped to 200 through
                // WaiterOrders.Clip.
                var name = string.IsNullOrWhiteSpace(createdBy) ? null : WaiterOrders.Clip(createdBy.Trim(), WaiterOrders.MaxName);
                response = _request("waiter.pair.start", new { createdBy = name }, RequestTimeout);
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "waiter.pair.start failed", e);
                error = Explain(e);
                return null;
            }
            var pairingId = (string)response["pairingId"];
            var url = (string)response["url"];
            var code = (string)response["code"];
            // All three fields are required; without a pairing id the status could not be polled.
            if (string.IsNullOrWhiteSpace(pairingId) || string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(code))
            {
                _log(LogLevel.Warning, "waiter.pair.start answered without a code", null);
                error = "Облако не выдало код. Попробуй ещё раз";
                return null;
            }
            var now = _now();
            var ticket = new Ticket
            {
                PairingId = pairingId,
                Url = url.Trim(),
                Code = code.Trim(),
                Deadline = now + Lifetime((string)response["expiresAt"], now)
            };
            try
            {
                ticket.Qr = QrCode
                    .EncodeText(ticket.Url, QrCode.Ecc.Medium,
                        1, 40, -1, true)
                    .ToMatrix();
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "waiter pairing QR not built", e);
            }
            return ticket;
        }

        /// <summary>Сколько живёт показанный код. Ответ без срока или с неправдоподобным сроком — 5 минут.</summary>
        internal static TimeSpan Lifetime(string expiresAt, DateTime now)
        {
            DateTime deadline;
            if (expiresAt != null &&
                DateTime.TryParse(expiresAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out deadline))
            {
                var left = deadline - now;
                // With 4 min 30 s left the server value is used; with 7 min left (over 6) or a
                // time already past, 5 minutes is used instead. Unparsable text also falls back to
                // 5 minutes.
                if (left > TimeSpan.Zero && left <= CodeLifetime + TimeSpan.FromMinutes(1))
                    return left;
            }
            return CodeLifetime;
        }

        internal static string Explain(Exception e)
        {
            var rejected = e as GatewayRequestException;
            if (rejected != null)
            {
                switch (rejected.Code)
                {
                    case "offline":  return "Нет связи с облаком Veya. Проверь интернет на кассе";
                    case "disabled": return "Veya Waiter на этой точке выключен";
                    default:
                        // Gateway rejections with other codes show the gateway's own message when
                        // there is one.
                        if (!string.IsNullOrWhiteSpace(rejected.Message)) return rejected.Message;
                        return "Облако отказало";
                }
            }
            if (e is System.IO.IOException || e is TimeoutException) return "Шлюз Veya не отвечает";
            return "Не получилось: " + e.Message;
        }

        /// <summary>Код группами по 4 через дефис: 8213-4032.</summary>
        internal static string Spaced(string code)
        {
            // Existing spaces and dashes are removed first, so "8213 4032" and "82134032" both
            // become "8213-4032", and "123456" becomes "1234-56".
            var clean = code.Replace(" ", "").Replace("-", "");
            var sb = new StringBuilder();
            for (var i = 0; i < clean.Length; i++)
            {
                if (i > 0 && i % 4 == 0) sb.Append('-');
                sb.Append(clean[i]);
            }
            return sb.ToString();
        }

        internal static string Clock(TimeSpan left)
        {
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            // Rounds up so that the display reads 0:00 only at expiry: 61.2 s gives 62, which
            // shows as "1:02".
            var total = (int)Math.Ceiling(left.TotalSeconds);
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", total / 60, total % 60);
        }

        private static int Minutes(TimeSpan left)
        {
            // Whole minutes with a floor of 1: 4 min 40 s gives 5 and 20 s gives 1.
            return Math.Max(1, (int)Math.Round(left.TotalMinutes));
        }

        internal static string Host(string url)
        {
            // A URL that cannot be parsed falls back to generic text, so the hint and the message
            // still read as sentences.
            try { return new Uri(url).Host; }
            catch (UriFormatException) { return "страницу официанта"; }
        }

        private void Notify(string text)
        {
            // Shown with kind "info"; a failing notifier is only logged, so pairing is not
            // disturbed.
            try { _notify("info", text); }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "waiter pairing notice not shown", e);
            }
        }
    }
}
