/*
 * Runs a loyalty window for one open order. Input arrives as intents and becomes either an edit to
 * a field or a step of work sent to the background action, and each step's answer, together with
 * sums read from the order, rebuilds the screen handed to the view. All shared state is guarded by
 * one lock. Handle decides under that lock, Run sets the busy flag and hands the work off, and
 * each step writes its result back under the lock before the next Render. When a tick interval is
 * given, a timer calls Tick, which closes a finished success screen or checks in the background
 * whether the order is still open. Start must run before anything is drawn, and Close or Closed
 * stops all further work.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Orders
{
    /// <summary>
    /// The logic of the guest window: what to ask, what the guest and his
    /// order allow, and what to write into the order.
    /// 
    /// Every step that reaches the loyalty service runs off the till thread,
    /// one at a time. While the window is open the order is checked every two
    /// seconds, and the window closes itself once the order is closed or
    /// deleted.
    /// 
    /// It writes through <see cref="LoyaltyOrderOps"/>, and what it shows is
    /// built from the last <see cref="LoyaltyOrderFlow.Answer"/> and the sums
    /// read from the order.
    /// </summary>
    internal sealed class GuestController
    {
        /// <summary>
        /// Russian mobile numbers are ten digits, and the prefix is given.
        /// Anything longer is not taken.
        /// </summary>
        internal const int PhoneDigits = 10;

        /// <summary>Codes from the service are four to six digits.</summary>
        internal const int CodeMin = 4;
        /// <summary>Codes from the service are four to six digits.</summary>
        internal const int CodeMax = 6;

        /// <summary>Typed promo codes and certificate codes are short words on cards, not bounded like QR payloads.</summary>
        internal const int EntryMin = 3;
        /// <summary>Typed promo codes and certificate codes are short words on cards, not bounded like QR payloads.</summary>
        internal const int EntryMax = 20;

        /// <summary>At most this many digits of whole roubles are typed.</summary>
        private const int AmountDigits = 6;

        /// <summary>
        /// How long a gap between keystrokes can be and still belong to the
        /// same scan. What arrives together is a barcode reader and what is
        /// further apart is a person, however fast.
        /// </summary>
        internal const long ScanGapMs = 60;

        /// <summary>
        /// A scanner and the keyboard look alike, so a string only sent by the
        /// scanner must be longer than any code typed by hand.
        /// </summary>
        internal const int ScanMinLength = 6;

        /// <summary>
        /// How often the order is checked while the window is open.
        /// </summary>
        internal static readonly TimeSpan WatchEvery = TimeSpan.FromSeconds(2);

        /// <summary>
        /// How long the window stays after everything is done. Long enough to
        /// be read, short enough not to sit in the way of the next guest.
        /// </summary>
        internal static readonly TimeSpan SuccessFor = TimeSpan.FromSeconds(1.6);

        /// <summary>
        /// How long the window stays after a phone number was saved.
        /// </summary>
        internal static readonly TimeSpan SuccessLongFor = TimeSpan.FromSeconds(4);

        /// <summary>
        /// Used by Money with the "#,0" format to group whole roubles in threes with a non-breaking
        /// space, so 1234567 roubles prints as "1 234 567". Kopecks are appended by Money itself,
        /// so the decimal separator here is never used.
        /// </summary>
        private static readonly NumberFormatInfo Groups = new NumberFormatInfo
        {
            NumberGroupSeparator = "\u00a0", NumberGroupSizes = new[] { 3 },
        };

        /// <summary>
        /// Owns the order and every call to the loyalty service. Steps call it outside the lock, so
        /// no service round trip ever holds the gate.
        /// </summary>
        private readonly LoyaltyOrderOps _ops;
        private readonly Action<LogLevel, string, Exception> _log;
        /// <summary>
        /// Takes each step and each order check off the calling thread. It defaults to Task.Run,
        /// and a synchronous runner can be passed in its place.
        /// </summary>
        private readonly Action<Action> _background;
        /// <summary>
        /// An injectable clock. It drives the watch interval and the moment a success screen
        /// closes.
        /// </summary>
        private readonly Func<DateTime> _now;
        /// <summary>
        /// When null, no timer is created and Tick has to be called from outside.
        /// </summary>
        private readonly TimeSpan? _tickEvery;

        /// <summary>
        /// Guards every mutable field below. Render is also called only while it is held, so the
        /// view is drawn under this lock.
        /// </summary>
        private readonly object _gate = new object();
        private IGuestView _view;
        private Timer _timer;
        private Mode _mode;
        /// <summary>
        /// The last answer from the service. It stays null until LoadState gets one, and a step
        /// that returns no answer keeps the previous one.
        /// </summary>
        private LoyaltyOrderFlow.Answer _answer;
        /// <summary>
        /// Set by Run and cleared in its finally block. While it is true, Handle drops intents
        /// after the scanner bookkeeping.
        /// </summary>
        private bool _busy;
        private string _busyText = "";
        /// <summary>
        /// Null means no banner. It is cleared whenever an intent is accepted outside the success
        /// and notice screens, so a banner lasts until the cashier's next action.
        /// </summary>
        private string _banner;
        private bool _bannerError;
        private string _notice = "";
        private string _phone = "";
        private string _entry = "";
        /// <summary>
        /// True after a code was sent to the guest. It switches the spend mode to Code until the
        /// code is verified, abandoned or refused.
        /// </summary>
        private bool _codeSent;
        private string _code = "";
        /// <summary>
        /// The chosen bonus amount in kopecks. When _amountTyped is true, the next digit is
        /// appended to it. When it is false, as after a chip or a clamp, the next digit starts a
        /// new number.
        /// </summary>
        private long _amount;
        private bool _amountTyped;
        /// <summary>
        /// Set when a typed amount went past the limit and was snapped to it. It is cleared by the
        /// next accepted intent.
        /// </summary>
        private bool _limitWarn;
        /// <summary>
        /// The detach question is on screen. DetachYes acts only while this flag is set.
        /// </summary>
        private bool _confirm;
        /// <summary>
        /// Stays false until the first successful ReadSums, so the subtitle leaves out a sum that
        /// was never read.
        /// </summary>
        private bool _sumsKnown;
        /// <summary>
        /// The order total and the two discounts found in the cheque, all in kopecks, as last read
        /// by ReadSums.
        /// </summary>
        private long _orderSum;
        private long _offerInCheque;
        private long _bonusInCheque;
        private string _successTitle = "";
        private string _successText = "";
        /// <summary>
        /// The moment Tick closes the success screen.
        /// </summary>
        private DateTime _closeAt;

        // When the order was last checked, and whether a check is running.
        private DateTime _lastWatch;
        /// <summary>
        /// Prevents a second WatchOrder from starting while one is still waiting on the order.
        /// </summary>
        private bool _watching;

        // A scanner is a keyboard that pauses nowhere, so a scan reaches the
        // window as keystrokes a few milliseconds apart, ended by Enter.
        private readonly StringBuilder _burst = new StringBuilder();
        /// <summary>
        /// The timestamp of the last keystroke in the burst, in the same units as GuestIntent.At,
        /// which ScanGapMs treats as milliseconds.
        /// </summary>
        private long _burstLast;
        /// <summary>
        /// The field values saved at the first keystroke of a burst, so they can be restored if the
        /// burst turns out to be a scan.
        /// </summary>
        private Fields _beforeBurst;

        /// <summary>
        /// Every optional argument has a default, so a caller need only pass the order operations
        /// and a log.
        /// </summary>
        public GuestController(LoyaltyOrderOps ops, Action<LogLevel, string, Exception> log,
            Action<Action> background = null, Func<DateTime> now = null, TimeSpan? tickEvery = default)
        {
            _ops = ops;
            _log = log;
            _background = background ?? (work => System.Threading.Tasks.Task.Run(work));
            _now = now ?? (() => DateTime.UtcNow);
            _tickEvery = tickEvery;
            // Starting the watch clock here means the order is first checked at least WatchEvery
            // after construction.
            _lastWatch = _now();
        }

        public Guid OrderId { get { return _ops.Order.OrderId; } }

        public bool IsClosed { get { lock (_gate) { return _mode == Mode.Closed; } } }

        // -- lifecycle -----------------------------------------------------

        public void Start(IGuestView view)
        {
            lock (_gate)
            {
                // If the controller was closed before the view arrived, for example because the
                // watcher found the order closed, that view is closed at once and never stored.
                if (_mode == Mode.Closed) { SafeClose(view); return; }
                _view = view;
                if (_tickEvery != null)
                {
                    // The timer first fires after one interval and then keeps firing at that
                    // interval on pool threads. SafeTick keeps any exception inside the callback.
                    _timer = new Timer(_ => SafeTick(), null, _tickEvery.Value, _tickEvery.Value);
                }
            }
            // The guest already bound to the order is asked for when the
            // window opens.
            Run("Загружаем гостя…", LoadState);
        }

        /// <summary>
        /// A code delivered by the scanner from outside the window.
        /// </summary>
        public void Scan(string text)
        {
            // A scan goes through the same path as a tap, including the busy check, and a Scan
            // intent leaves the keystroke burst untouched.
            OnIntent(new GuestIntent(GuestAction.Scan, text));
        }

        public void Close()
        {
            IGuestView view;
            lock (_gate)
            {
                // Setting Closed under the lock makes repeated calls return early. Background
                // steps that finish later also see Closed and drop their results.
                if (_mode == Mode.Closed) return;
                _mode = Mode.Closed;
                view = _view;
                StopTimer();
            }
            // The view is closed outside the lock, so its own close handling runs without holding
            // the gate.
            if (view != null) SafeClose(view);
        }

        /// <summary>The view went away by itself (its own close button). Just stop watching it.</summary>
        public void Closed()
        {
            // The view is already gone, so it is not told to close. Only the timer is stopped and
            // later results are dropped.
            lock (_gate) { _mode = Mode.Closed; StopTimer(); }
        }

        // -- intents -------------------------------------------------------

        public void OnIntent(GuestIntent intent)
        {
            // This catches only errors raised while deciding. Failures in background work are
            // caught in Run instead. Both end up in the error banner.
            try
            {
                Handle(intent);
            }
            catch (Exception e)
            {
                _log(LogLevel.Error, "guest window: " + intent.Action + " failed", e);
                lock (_gate)
                {
                    if (_mode == Mode.Closed) return;
                    SetBanner(GuestErrors.Describe(e), true);
                    Render();
                }
            }
        }

        /// <summary>
        /// Decides under the lock and acts outside it. For example, a success shown at 10.0 s with
        /// SuccessFor of 1.6 s closes on the first tick at or after 11.6 s. Before then, the order
        /// is still watched every two seconds.
        /// </summary>
        public void Tick()
        {
            bool done = false, watch = false;
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                DateTime now = _now();
                if (_mode == Mode.Success && now >= _closeAt) { done = true; }
                else if (!_watching && now - _lastWatch >= WatchEvery)
                {
                    _watching = true;
                    _lastWatch = now;
                    watch = true;
                }
            }
            // Close takes the lock itself and closes the view outside it, so it is called after
            // the lock is released.
            if (done) { Close(); return; }
            // Off the till thread like every other read of a live bill.
            if (watch) _background(WatchOrder);
        }

        /// <summary>
        /// Used as the timer callback so that an exception from a tick is logged rather than lost
        /// on a pool thread.
        /// </summary>
        private void SafeTick()
        {
            try { Tick(); }
            catch (Exception e) { _log(LogLevel.Warning, "guest window tick failed", e); }
        }

        /// <summary>
        /// Closes the window once its order is closed or deleted. An order
        /// whose state cannot be read is taken as still open.
        /// </summary>
        private void WatchOrder()
        {
            // Starts as true so that a failed read keeps the window open.
            bool open = true;
            try { open = _ops.Order.StillOpen(); }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "guest window: order state unreadable", e);
            }

            // Cleared before any closing, so the next Tick may start another check.
            lock (_gate) { _watching = false; }
            if (open) return;

            _log(LogLevel.Information, string.Format("guest window closed: order {0} is closed or deleted", _ops.Order.Number), null);
            Close();
        }

        /// <summary>
        /// Close is honoured before everything else, even while a step is running. Every other
        /// intent is turned into work under the lock and started after it.
        /// </summary>
        private void Handle(GuestIntent i)
        {
            if (i.Action == GuestAction.Close) { Close(); return; }
            Action work;
            string busy = "";
            bool done = false;
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                // On a success or notice screen, only Primary or Enter is accepted, and either one
                // dismisses the window early.
                if (_mode == Mode.Success || _mode == Mode.Notice)
                {
                    if (i.Action != GuestAction.Primary && i.Action != GuestAction.Enter) return;
                    done = true;
                    work = null;
                }
                else
                {
                    // The scanner runs before the busy check, so keystrokes that arrive during a
                    // step still count toward a burst. Only their edits to the fields are dropped.
                    i = Scanner(i);
                    if (_busy) return;
                    // The limit warning and the banner belong to the previous action, so each
                    // accepted intent clears them.
                    _limitWarn = false;
                    _banner = null;
                    work = Decide(i, out busy);
                    // Field edits need no background work, so the screen is redrawn at once.
                    if (work == null) { Render(); return; }
                }
            }
            if (done) { Close(); return; }
            // Run checks busy and closed again, because the lock was released in between.
            Run(busy, work);
        }

        /// <summary>
        /// Recognises a scan arriving through the window's own keyboard.
        /// 
        /// Timed keystrokes are collected into a burst. An Enter that closes
        /// a long enough burst quickly enough turns it into one scan, and the
        /// fields get back what they held before the burst began.
        /// </summary>
        private GuestIntent Scanner(GuestIntent i)
        {
            // Only keystrokes that carry a timestamp can form a burst. For example, keys at 1000,
            // 1005 and 1010 belong together, and a key at 1100 starts a new burst because it came
            // more than 60 later.
            if (i.Action == GuestAction.Key && i.At.HasValue)
            {
                long at = i.At.Value;
                // A new burst starts after a pause, and after a clock that
                // went backwards.
                if (_burst.Length == 0 || at - _burstLast > ScanGapMs || at < _burstLast)
                {
                    // What was typed by hand before the scan, to return to.
                    _burst.Clear();
                    // The snapshot is taken before this first key reaches the fields, because
                    // Decide runs after Scanner.
                    _beforeBurst = new Fields
                    {
                        Phone = _phone, Entry = _entry, Code = _code,
                        Amount = _amount, AmountTyped = _amountTyped,
                    };
                }
                _burst.Append(i.Text);
                _burstLast = at;
                // The key is still returned and typed into the fields. It is taken back only if
                // the burst proves to be a scan.
                return i;
            }
            if (i.Action == GuestAction.Enter && i.At.HasValue)
            {
                // A short burst, or a pause before Enter, is fast typing.
                bool fired = _burst.Length >= ScanMinLength && i.At.Value - _burstLast <= 3 * ScanGapMs
                    && i.At.Value >= _burstLast;
                string code = _burst.ToString();
                // The burst is emptied whether or not it became a scan, so the next keystroke
                // starts a new one.
                _burst.Clear();
                if (!fired) return i;
                // The keystrokes of the scan went into the fields as well.
                _phone = _beforeBurst.Phone;
                _entry = _beforeBurst.Entry;
                _code = _beforeBurst.Code;
                _amount = _beforeBurst.Amount;
                _amountTyped = _beforeBurst.AmountTyped;
                // The scan carries the whole burst, including characters that the fields had
                // dropped.
                return new GuestIntent(GuestAction.Scan, code);
            }
            // Any other action, and any keystroke without a timestamp, ends the burst. A Scan
            // intent leaves it as it is.
            if (i.Action != GuestAction.Scan) _burst.Clear();
            return i;
        }

        /// <summary>
        /// In Loading, as in any mode not listed here, no work is returned, so input is ignored
        /// until the first answer arrives.
        /// </summary>
        private Action Decide(GuestIntent i, out string busy)
        {
            busy = "";
            switch (_mode)
            {
                case Mode.Identify:
                case Mode.Offline:
                    return DecideIdentify(i, out busy);
                case Mode.Guest:
                    return DecideGuest(i, out busy);
                case Mode.Promo:
                case Mode.Certificate:
                    return DecideEntry(i, out busy);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Offline mode saves the phone locally through the order operations instead of looking up
        /// the guest.
        /// </summary>
        private Action DecideIdentify(GuestIntent i, out string busy)
        {
            busy = "";
            bool offline = _mode == Mode.Offline;
            switch (i.Action)
            {
                case GuestAction.Key:
                    foreach (char c in i.Text) PhoneKey(c);
                    return null;
                case GuestAction.Backspace:
                    if (_phone.Length > 0) _phone = _phone.Substring(0, _phone.Length - 1);
                    return null;
                case GuestAction.Clear:
                    _phone = "";
                    return null;
                case GuestAction.Enter:
                case GuestAction.Primary:
                    // PhoneKey caps the field at 10 digits, so this requires a complete number.
                    if (_phone.Length < PhoneDigits)
                    {
                        // Enter on an empty field says nothing.
                        if (i.Action == GuestAction.Enter && _phone.Length > 0)
                            SetBanner("Нужно 10 цифр номера после +7", true);
                        return null;
                    }
                    // For example, a field of 9161234567 is sent as "+79161234567".
                    string digits = "+7" + _phone;
                    busy = offline ? "Сохраняем телефон…" : "Ищем гостя…";
                    return offline ? () => SaveOffline(digits, false) : () => Bind(digits, false);

                case GuestAction.Scan:
                    string raw = i.Text;
                    if (string.IsNullOrWhiteSpace(raw)) return null;
                    busy = offline ? "Сохраняем телефон…" : "Проверяем QR…";
                    // Scanned text is passed on exactly as received, and scanned is true so the
                    // order operations can treat it as a QR payload.
                    return offline ? () => SaveOffline(raw, true) : () => Bind(raw, true);

                case GuestAction.Secondary:
                    // Back to the guest only when there is one to go back to.
                    if (_answer?.Guest != null && !offline) _mode = Mode.Guest;
                    return null;
                default:
                    return null;
            }
        }

        private Action DecideGuest(GuestIntent i, out string busy)
        {
            busy = "";
            LoyaltyOrderFlow.Answer r = _answer;
            LoyaltyOrderFlow.Types types = _ops.Types;
            // The spend mode is computed once from the current answer. It decides what keys,
            // Backspace, Clear and Primary mean on this screen.
            GuestSpendMode spend = SpendModeOf(r);

            switch (i.Action)
            {
                case GuestAction.Key:
                    foreach (char c in i.Text)
                    {
                        // Digits go into the code in Code mode and into the amount in Choose mode.
                        // They are ignored in every other mode.
                        if (spend == GuestSpendMode.Code) CodeKey(c);
                        else if (spend == GuestSpendMode.Choose) AmountKey(c, r.Spendable);
                    }
                    return null;

                case GuestAction.Backspace:
                    if (spend == GuestSpendMode.Code && _code.Length > 0)
                        _code = _code.Substring(0, _code.Length - 1);
                    else if (spend == GuestSpendMode.Choose)
                    {
                        // Drops the last whole-rouble digit along with any kopecks. For example,
                        // 12300 kopecks (123 roubles) becomes 1200. Marking the amount as typed
                        // lets the next digit append to it.
                        _amount = _amount / 100 / 10 * 100;
                        _amountTyped = true;
                    }
                    return null;

                case GuestAction.Clear:
                    if (spend == GuestSpendMode.Code) _code = "";
                    else if (spend == GuestSpendMode.Choose) { _amount = 0; _amountTyped = false; }
                    return null;

                case GuestAction.Enter:
                    // On the code field Enter sends the code.
                    return spend == GuestSpendMode.Code ? VerifyCodeWork(out busy) : null;

                case GuestAction.Primary:
                    _confirm = false;
                    if (spend == GuestSpendMode.Code) return VerifyCodeWork(out busy);
                    // The amount is capped at what can be spent, and it is zero outside Choose
                    // mode. With zero, Apply only reads the sums and shows the outcome.
                    long amount = spend == GuestSpendMode.Choose ? Math.Min(_amount, r.Spendable) : 0;
                    busy = amount > 0 ? "Списываем бонусы…" : "Проверяем чек…";
                    return () => Apply(amount);

                case GuestAction.Secondary:
                    // In Code mode this abandons the code and returns to sending one. Otherwise it
                    // opens the detach question.
                    if (spend == GuestSpendMode.Code) { _codeSent = false; _code = ""; }
                    else _confirm = true;
                    return null;

                case GuestAction.DetachNo:
                    _confirm = false;
                    return null;
                case GuestAction.DetachYes:
                    if (!_confirm) return null;
                    busy = "Отвязываем гостя…";
                    return () => Unbind();

                case GuestAction.ChangeGuest:
                    // ChangeBlocked returns a refusal text, or null when the guest may be changed.
                    string refused = LoyaltyOrderFlow.ChangeBlocked(r);
                    if (refused != null) { SetBanner(refused, true); return null; }
                    _confirm = false;
                    _phone = "";
                    // The current answer is kept, so the identify screen knows it is a replace and
                    // can offer the way back.
                    _mode = Mode.Identify;
                    return null;

                case GuestAction.Scan:
                    if (string.IsNullOrWhiteSpace(i.Text)) return null;
                    string scanned = i.Text;
                    busy = "Проверяем QR…";
                    // A QR scanned on the guest screen is bound as well, which may put a different
                    // guest on the order.
                    return () => Bind(scanned, true);

                case GuestAction.OfferToggle:
                    // An offer is considered only when the venue has an offer discount type
                    // configured.
                    LoyaltyOrderFlow.OfferInfo offer = types.Offer != null ? r.Offer : null;
                    if (offer == null) return null;
                    if (offer.Applied > 0)
                    {
                        busy = "Снимаем скидку…";
                        return () => Step(() => _ops.CancelOffer(r));
                    }
                    // An offer is applied only when it has a positive discount and no bonuses have
                    // been spent on the order.
                    if (offer.Discount <= 0 || r.Spent > 0) return null;
                    busy = "Ставим скидку…";
                    return () => Step(() => _ops.ApplyOffer(r, offer.Id));

                case GuestAction.OfferReapply:
                    // Puts the applied offer back into the cheque. The screen offers this when the
                    // cheque no longer matches the applied sum.
                    if (r.Offer == null || r.Offer.Applied <= 0 || types.Offer == null) return null;
                    busy = "Ставим скидку…";
                    return () => Step(() => _ops.ReapplyOffer(r.Offer));

                case GuestAction.OfferRecalc:
                    if (r.Offer == null || r.Offer.Applied <= 0 || types.Offer == null || r.Spent > 0) return null;
                    busy = "Пересчитываем скидку…";
                    return () => Step(() => _ops.RecalcOffer(r, r.Offer));

                case GuestAction.Promo:
                case GuestAction.Certificate:
                    // Codes go on before any bonuses are spent.
                    if (types.Offer == null || r.Spent > 0) return null;
                    _confirm = false;
                    _entry = "";
                    // Entry mode starts with an empty field. DecideEntry later sends the code as a
                    // promo code or a certificate, depending on this mode.
                    _mode = i.Action == GuestAction.Promo ? Mode.Promo : Mode.Certificate;
                    return null;

                case GuestAction.SendCode:
                    // Sending a code is allowed only while the answer asks for one and none has
                    // been sent yet.
                    if (spend != GuestSpendMode.NeedsCode) return null;
                    busy = "Отправляем код…";
                    return () => SendCode();

                case GuestAction.ChipNone:
                case GuestAction.ChipHalf:
                case GuestAction.ChipMax:
                    if (spend != GuestSpendMode.Choose) return null;
                    // For example, a spendable amount of 123456 kopecks gives 123456 for Max and
                    // 61700 for Half. The amount is marked as not typed, so the next digit starts
                    // a new number.
                    _amount = i.Action == GuestAction.ChipNone ? 0
                        : i.Action == GuestAction.ChipHalf ? HalfOf(r.Spendable) : r.Spendable;
                    _amountTyped = false;
                    return null;

                case GuestAction.SpendCancel:
                    if (r.Spent <= 0) return null;
                    busy = "Отменяем списание…";
                    // The reset clears the chosen amount and the code state, because what can be
                    // spent changes once the spend is cancelled.
                    return () => Step(() => _ops.CancelSpend(r), reset: true);

                case GuestAction.SpendReapply:
                    if (r.Spent <= 0 || types.Bonus == null) return null;
                    busy = "Ставим скидку…";
                    return () => Step(() => _ops.ReapplySpend(r));

                default:
                    return null;
            }
        }

        private Action DecideEntry(GuestIntent i, out string busy)
        {
            busy = "";
            bool promo = _mode == Mode.Promo;
            switch (i.Action)
            {
                case GuestAction.Key:
                    foreach (char c in i.Text) EntryKey(c);
                    return null;
                case GuestAction.Backspace:
                    if (_entry.Length > 0) _entry = _entry.Substring(0, _entry.Length - 1);
                    return null;
                case GuestAction.Clear:
                    _entry = "";
                    return null;
                case GuestAction.Enter:
                case GuestAction.Primary:
                    // Trailing spaces do not count toward the three-character minimum.
                    if (_entry.Trim().Length < EntryMin) return null;
                    return CodeWork(promo, _entry.Trim(), out busy);

                case GuestAction.Scan:
                    // An app QR is not a promo code: it goes to the guest who
                    // owns it.
                    string text = (i.Text ?? "").Trim();
                    if (text.Length == 0) return null;
                    // DecideEntry is reached only from the guest screen, so switching back to
                    // Guest first means a failed bind leaves that screen up with its banner.
                    if (LoyaltyOrderOps.AppQr.IsMatch(text))
                    {
                        _mode = Mode.Guest;
                        busy = "Проверяем QR…";
                        return () => Bind(text, true);
                    }
                    // The scan replaces whatever was typed. It is cleaned and upper-cased, and it
                    // is cut to 20 characters.
                    _entry = Clean(text);
                    if (_entry.Length < EntryMin) return null;
                    return CodeWork(promo, _entry, out busy);

                case GuestAction.Secondary:
                    _entry = "";
                    _mode = Mode.Guest;
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Captures the current answer when the decision is made. The background step works from
        /// that snapshot.
        /// </summary>
        private Action CodeWork(bool promo, string code, out string busy)
        {
            LoyaltyOrderFlow.Answer r = _answer;
            busy = promo ? "Проверяем промокод…" : "Проверяем сертификат…";
            return () => WithCode(r, promo, code);
        }

        private Action VerifyCodeWork(out string busy)
        {
            busy = "";
            // A code shorter than CodeMin is refused here with a banner and nothing is sent.
            if (_code.Length < CodeMin)
            {
                SetBanner("В коде из уведомления 4 цифры", true);
                return null;
            }
            string code = _code;
            busy = "Проверяем код…";
            return () => VerifyCode(code);
        }

        // -- fields --------------------------------------------------------

        private void PhoneKey(char c)
        {
            if (c < '0' || c > '9') return;
            // The window's own prefix; a typed 7 or 8 in front is dropped.
            if (_phone.Length == 0 && (c == '7' || c == '8')) return;
            if (_phone.Length < PhoneDigits) _phone += c;
        }

        private void CodeKey(char c)
        {
            // Accepts digits only, up to six of them.
            if (c >= '0' && c <= '9' && _code.Length < CodeMax) _code += c;
        }

        private void EntryKey(char c)
        {
            // What cannot be part of a code is dropped.
            string ok = Clean(c.ToString());
            if (ok.Length > 0 && _entry.Length < EntryMax) _entry += ok;
        }

        /// <summary>
        /// Keeps letters and digits of any script, plus '-' and '_', upper-cased in the invariant
        /// culture. For example, "ab-12 c" becomes "AB-12C". The result is cut to EntryMax
        /// characters.
        /// </summary>
        private static string Clean(string text)
        {
            StringBuilder b = new StringBuilder();
            foreach (char c in text)
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
                    b.Append(char.ToUpper(c, CultureInfo.InvariantCulture));
            return b.Length <= EntryMax ? b.ToString() : b.ToString(0, EntryMax);
        }

        /// <summary>
        /// The amount is typed in whole roubles, digit by digit, and kept in
        /// minor units, so nothing rounds to a double.
        /// </summary>
        private void AmountKey(char c, long max)
        {
            if (c < '0' || c > '9') return;
            // After a chip or a clamp, typing starts over. For example, a typed 12 roubles (1200)
            // followed by 3 becomes 123 roubles (12300), but after Max a 5 gives 5 roubles.
            long next = (_amountTyped ? _amount / 100 : 0) * 10 + (c - '0');
            // A seventh digit is ignored, so at most 999999 roubles can be typed.
            if (next.ToString(CultureInfo.InvariantCulture).Length > AmountDigits) return;
            // For example, with a maximum of 50000 kopecks, a typed 50 followed by 1 asks for
            // 50100, so the amount snaps to 500 roubles and the warning is raised.
            if (next * 100 > max)
            {
                _amount = max;       // more than allowed becomes the maximum
                _amountTyped = false;
                _limitWarn = true;   // and the limit is pointed out
                return;
            }
            _amount = next * 100;
            _amountTyped = true;
        }

        /// <summary>
        /// Half of a maximum below 2 roubles stays exact in kopecks, and anything larger is rounded
        /// down to whole roubles. For example, 150 gives 75, and 123457 gives 61728, which becomes
        /// 61700.
        /// </summary>
        internal static long HalfOf(long max)
        {
            long half = max / 2;
            return half < 100 ? half : half / 100 * 100;
        }

        /// <summary>
        /// Max is checked before Half, so an amount matching both is shown as Max. Any amount
        /// matching neither is Custom.
        /// </summary>
        internal static GuestChip ChipOf(long amount, long max)
        {
            if (amount <= 0) return GuestChip.None;
            if (amount == max) return GuestChip.Max;
            if (amount == HalfOf(max)) return GuestChip.Half;
            return GuestChip.Custom;
        }

        /// <summary>
        /// When the whole balance can be spent, the text says so. Otherwise it adds the share of
        /// the rest of the cheque, but only when that share is an exact whole percent.
        /// </summary>
        internal static string LimitText(long spendable, long balance, long rest)
        {
            string text = "Можно до " + Money(spendable);
            if (spendable >= balance) return text + " · весь баланс";
            int? percent = PercentOf(spendable, rest);
            return percent == null ? text : text + string.Format(" · {0}% чека", percent.Value);
        }

        /// <summary>
        /// Searches around the rounded percent, from one below to one above and within 1 to 100,
        /// for a whole percent whose floored share of the rest equals the spendable amount exactly.
        /// For example, a rest of 100000 with 30000 spendable gives 30. With 30001 spendable no
        /// percent matches, so null is returned and no percent is shown.
        /// </summary>
        internal static int? PercentOf(long spendable, long rest)
        {
            if (rest <= 0 || spendable <= 0) return null;
            int p = (int)Math.Round((decimal)spendable * 100 / rest, MidpointRounding.AwayFromZero);
            for (int x = Math.Max(1, p - 1); x <= Math.Min(100, p + 1); x++)
                if (rest * x / 100 == spendable) return x;
            return null;
        }

        // -- background ----------------------------------------------------

        /// <summary>
        /// Runs one step off the till thread and shows the answer.
        /// 
        /// The exception is caught here and shown in the banner, so the
        /// window keeps working.
        /// 
        /// Only one runs at a time. A second tap or a scanner already sending
        /// would otherwise read the same state and apply its change twice.
        /// </summary>
        private void Run(string busyText, Action work)
        {
            lock (_gate)
            {
                // Busy is checked again here, because the lock was released after the decision.
                // Rendering inside the lock puts the busy text on screen before the work starts.
                if (_busy || _mode == Mode.Closed) return;
                _busy = true;
                _busyText = busyText;
                Render();
            }
            _background(() =>
            {
                // A failed step ends up in the banner, and the window keeps working.
                try { work(); }
                catch (Exception e)
                {
                    _log(LogLevel.Error, "guest window step failed", e);
                    lock (_gate) { SetBanner(GuestErrors.Describe(e), true); }
                }
                finally
                {
                    // Busy is always cleared, so one failed step cannot block the window. Render
                    // returns at once if the window was closed meanwhile.
                    lock (_gate) { _busy = false; Render(); }
                }
            });
        }

        // -- steps ---------------------------------------------------------

        private void LoadState()
        {
            // A null answer means the service could not be reached. The sums are read outside the
            // lock in either case.
            LoyaltyOrderFlow.Answer r = _ops.Send("state");
            ReadSums();
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                if (r == null) { _mode = Mode.Offline; return; }
                _answer = r;
                // When bonuses are turned off at the venue, the window shows only a notice that
                // can be closed.
                if (!r.Ok && r.Code == "disabled")
                {
                    // Bonuses are off at this venue: there is nothing to do here.
                    _notice = string.IsNullOrEmpty(r.Message) ? "Бонусы Galrara на этой точке не включены" : r.Message;
                    _mode = Mode.Notice;
                    return;
                }
                // Any other failed answer shows its message, but the window still goes on to
                // identify or show the guest.
                if (!r.Ok && !string.IsNullOrEmpty(r.Message)) SetBanner(r.Message, true);
                _mode = r.Guest == null ? Mode.Identify : Mode.Guest;
                ResetSpend();
            }
        }

        private void Bind(string raw, bool scanned)
        {
            // The Offline flag means the bind fell back to saving the phone locally. That case
            // gets the longer success screen.
            LoyaltyOrderOps.Step s = _ops.Bind(raw, scanned);
            ReadSums();
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                if (s.Offline) { Success("Телефон сохранён", s.Note ?? "", true); return; }
                if (s.Done && s.Answer?.Guest != null)
                {
                    _answer = s.Answer;
                    _mode = Mode.Guest;
                    // The phone field, the detach question and the spend state are all cleared,
                    // because the bound guest may be a different one.
                    _phone = "";
                    _confirm = false;
                    ResetSpend();
                    if (s.Note != null) SetBanner(s.Note, s.Error);
                    return;
                }

                // A refused bind may still name a guest, and the window stays
                // where it is with the reason.
                if (s.Answer?.Guest != null) _answer = s.Answer;
                SetBanner(s.Note ?? "Гостя не нашли", true);
            }
        }

        /// <summary>
        /// Saving offline never reaches the service, and the order sums are not read again here.
        /// </summary>
        private void SaveOffline(string raw, bool scanned)
        {
            LoyaltyOrderOps.Step s = _ops.SaveOffline(raw, scanned);
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                if (s.Done) { Success("Телефон сохранён", s.Note ?? "", true); return; }
                SetBanner(s.Note ?? "Телефон не сохранён", true);
            }
        }

        /// <summary>
        /// The shared body for offer and spend operations. The step runs outside the lock, and its
        /// answer is merged in under the lock.
        /// </summary>
        private void Step(Func<LoyaltyOrderOps.Step> act, bool reset = false)
        {
            LoyaltyOrderOps.Step s = act();
            ReadSums();
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                // A step that returns no answer keeps the previous one.
                if (s.Answer != null) _answer = s.Answer;
                if (reset) ResetSpend();
                // The spendable amount may have shrunk, so the chosen amount is clamped to it.
                ClampAmount();
                if (s.Note != null) SetBanner(s.Note, s.Error);
                // If the answer no longer carries a guest, the window returns to identification.
                if (_answer?.Guest == null) _mode = Mode.Identify;
            }
        }

        private void WithCode(LoyaltyOrderFlow.Answer r, bool promo, string code)
        {
            // The service gets a key for the kind of code, and the messages get the matching
            // Russian word.
            LoyaltyOrderOps.Step s = _ops.WithCode(r, promo ? "promo_code" : "certificate", code,
                promo ? "промокод" : "сертификат");
            ReadSums();
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                if (s.Answer != null) _answer = s.Answer;
                ClampAmount();

                // A refused code keeps the entry screen and its text, so it can be corrected.
                if (!s.Done)
                {
                    SetBanner(s.Note ?? (promo ? "Промокод не принят" : "Сертификат не принят"), true);
                    return;
                }
                _entry = "";
                _mode = Mode.Guest;
                // A note from the step replaces the default acceptance banner.
                if (s.Note != null) { SetBanner(s.Note, s.Error); return; }
                // For example, an applied offer of 15000 kopecks adds a 150-rouble discount to the
                // banner.
                long taken = _answer?.Offer?.Applied ?? 0;
                SetBanner((promo ? "Промокод принят" : "Сертификат принят")
                    + (taken > 0 ? ": скидка Galrara −" + Money(taken) : ""), false);
            }
        }

        private void SendCode()
        {
            LoyaltyOrderFlow.Answer r;
            // The answer is read under the lock because this runs on a background thread.
            lock (_gate) r = _answer;
            LoyaltyOrderOps.Step s = _ops.SendCode(r);
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                if (s.Answer != null) _answer = s.Answer;
                if (!s.Done) { SetBanner(s.Note ?? "Код не отправить", true); return; }
                // Switches the spend mode to Code and empties the field for the code the guest
                // will read out.
                _codeSent = true;
                _code = "";
                SetBanner("Код отправлен гостю в уведомлении", false);
            }
        }

        private void VerifyCode(string code)
        {
            LoyaltyOrderOps.Step s = _ops.VerifyCode(code);
            ReadSums();
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                // The new answer decides what can be spent next. ResetSpend leaves Code mode and
                // clears the typed code.
                if (s.Done) { _answer = s.Answer; ResetSpend(); SetBanner("Код верный — можно списать бонусы", false); return; }
                _code = "";
                // A wrong code may be typed again; anything else needs a new code.
                if (!s.WrongCode)
                {
                    if (s.Answer != null) _answer = s.Answer;
                    _codeSent = false;
                }
                SetBanner(s.Note ?? "Код не принят", true);
            }
        }

        private void Apply(long amount)
        {
            LoyaltyOrderFlow.Answer r;
            lock (_gate) r = _answer;
            if (amount > 0)
            {
                LoyaltyOrderOps.Step s = _ops.Spend(r, amount);
                ReadSums();
                lock (_gate)
                {
                    if (_mode == Mode.Closed) return;
                    if (s.Answer != null) _answer = s.Answer;
                    // On failure, the amount is clamped to the spendable amount in the new answer
                    // and the reason is shown. The window stays on the guest screen.
                    if (!s.Done) { ClampAmount(); SetBanner(s.Note ?? "Бонусы не списаны", true); return; }
                    // Outcome is built from sums read right after the spend. Once bonuses are
                    // spent, BonusNow reports the bonus found in the cheque.
                    Success("Готово", Outcome(), false);
                    return;
                }
            }

            // Nothing to spend: the sums on the check are the outcome.
            ReadSums();
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                Success("Готово", Outcome(), false);
            }
        }

        private void Unbind()
        {
            LoyaltyOrderFlow.Answer r;
            lock (_gate) r = _answer;
            LoyaltyOrderOps.Step s = _ops.Unbind(r);
            ReadSums();
            lock (_gate)
            {
                if (_mode == Mode.Closed) return;
                // The detach question is cleared whether the unbind succeeds or not.
                _confirm = false;
                if (!s.Done) { SetBanner(s.Note ?? "Гостя не отвязать", true); return; }
                _answer = s.Answer;
                Success("Гость отвязан", "Скидки Galrara сняты, гость больше не в заказе", false);
            }
        }

        private void ReadSums()
        {
            try
            {
                // Everything is read outside the lock and published together. A discount type that
                // is not configured counts as zero.
                LoyaltyOrderFlow.Types types = _ops.Types;
                long sum = _ops.OrderSum();
                long offer = types.Offer != null ? _ops.Order.BonusDiscount(types.Offer.Value) : 0;
                long bonus = types.Bonus != null ? _ops.Order.BonusDiscount(types.Bonus.Value) : 0;
                lock (_gate)
                {
                    _orderSum = sum;
                    _offerInCheque = offer;
                    _bonusInCheque = bonus;
                    _sumsKnown = true;
                }
            }
            catch (Exception e)
            {
                // After a failed read, the previous sums and _sumsKnown stay as they were.
                _log(LogLevel.Warning, "guest window: order sums unreadable", e);
            }
        }

        // -- derived state -------------------------------------------------

        private GuestSpendMode SpendModeOf(LoyaltyOrderFlow.Answer r)
        {
            // The order of checks matters. A spend already made shows as Spent even without a
            // bonus type, and a code already sent takes precedence over the need for one.
            if (r?.Guest == null) return GuestSpendMode.Off;
            if (r.Spent > 0) return GuestSpendMode.Spent;
            if (_ops.Types.Bonus == null) return GuestSpendMode.Off;
            if (_codeSent) return GuestSpendMode.Code;
            if (r.NeedsCode) return GuestSpendMode.NeedsCode;
            // Nothing to take: spending is not offered.
            if (r.Spendable <= 0) return GuestSpendMode.Off;
            return GuestSpendMode.Choose;
        }

        private void ResetSpend()
        {
            _amount = 0;
            _amountTyped = false;
            _limitWarn = false;
            _codeSent = false;
            _code = "";
        }

        private void ClampAmount()
        {
            // With no answer, the cap is zero, so any chosen amount is cleared.
            long cap = _answer?.Spendable ?? 0;
            if (_amount > cap) _amount = cap;
        }

        private void SetBanner(string text, bool error)
        {
            _banner = text;
            _bannerError = error;
        }

        private void Success(string title, string text, bool longer)
        {
            _mode = Mode.Success;
            _confirm = false;
            _successTitle = title;
            _successText = text;
            // Tick closes the window once the clock reaches this time. Until then, Primary or
            // Enter closes it early.
            _closeAt = _now() + (longer ? SuccessLongFor : SuccessFor);
        }

        /// <summary>
        /// The bonus part of this check: what is in the cheque once bonuses
        /// are spent, otherwise the amount being chosen. Offers are counted
        /// separately.
        /// </summary>
        private long BonusNow()
        {
            LoyaltyOrderFlow.Answer r = _answer;
            if (r == null) return 0;
            // Whatever bonus the cheque already carries wins over the amount being chosen.
            if (r.Spent > 0 || _bonusInCheque > 0) return _bonusInCheque;
            if (_mode != Mode.Guest || SpendModeOf(r) != GuestSpendMode.Choose) return 0;
            // For example, a chosen 50000 kopecks with 30000 spendable previews 30000.
            return Math.Min(_amount, r.Spendable);
        }

        private string Outcome()
        {
            var lines = new List<string>();
            long bonus = BonusNow();
            if (_offerInCheque > 0) lines.Add("Скидки −" + Money(_offerInCheque));
            if (bonus > 0) lines.Add("Бонусами −" + Money(bonus));
            // For example, a sum of 100000 with a 10000 discount and 20000 in bonuses gives 700
            // roubles to pay. The amount to pay never goes below zero.
            lines.Add("К оплате " + Money(Math.Max(0, _orderSum - _offerInCheque - bonus)));
            return string.Join(" · ", lines);
        }

        // -- rendering -----------------------------------------------------

        private void Render()
        {
            // Every caller holds the gate. A failure to build the screen is logged and the
            // previous screen stays up.
            if (_mode == Mode.Closed || _view == null) return;
            GuestScreen screen;
            try { screen = Build(); }
            catch (Exception e) { _log(LogLevel.Error, "guest window screen not built", e); return; }
            try { _view.Render(screen); }
            catch (Exception e) { _log(LogLevel.Warning, "guest window render failed", e); }
        }

        private GuestScreen Build()
        {
            var s = new GuestScreen
            {
                Busy = _busy, BusyText = _busyText,
                Banner = _banner, BannerIsError = _bannerError,
                Subtitle = Subtitle(), Totals = Totals(),
            };

            switch (_mode)
            {
                // Loading always shows as busy, with a default text before any step has set one.
                case Mode.Loading:
                    s.Stage = GuestStage.Loading;
                    s.Busy = true;
                    s.BusyText = string.IsNullOrEmpty(_busyText) ? "Загружаем гостя…" : _busyText;
                    s.Primary = "Применить";
                    break;

                case Mode.Identify:
                case Mode.Offline:
                    BuildIdentify(s);
                    break;

                case Mode.Guest:
                    BuildGuest(s);
                    break;

                case Mode.Promo:
                case Mode.Certificate:
                    BuildEntry(s);
                    break;

                case Mode.Notice:
                    s.Stage = GuestStage.Notice;
                    s.Prompt = _notice;
                    s.Primary = "Закрыть";
                    s.PrimaryEnabled = true;
                    break;

                case Mode.Success:
                    s.Stage = GuestStage.Success;
                    // The success screen never shows as busy, even while a step is still
                    // finishing.
                    s.Busy = false;
                    s.SuccessTitle = _successTitle;
                    s.SuccessText = _successText;
                    break;
            }
            return s;
        }

        private string Subtitle()
        {
            string order = _ops.Order.Number != null ? string.Format("Заказ №{0}", _ops.Order.Number) : "Заказ";
            // The order sum is added only after a successful read.
            return _sumsKnown ? order + " · " + Money(_orderSum) : order;
        }

        private List<GuestTotal> Totals()
        {
            long bonus = BonusNow();
            // The same unpaid figure as in Outcome, floored at zero.
            long unpaid = Math.Max(0, _orderSum - _offerInCheque - bonus);
            var rows = new List<GuestTotal>
            {
                new GuestTotal { Label = "Сумма заказа", Value = Money(_orderSum) },
                new GuestTotal { Label = "Скидки", Value = _offerInCheque > 0 ? "−" + Money(_offerInCheque) : "—", Accent = _offerInCheque > 0 },
                new GuestTotal { Label = "Бонусами", Value = bonus > 0 ? "−" + Money(bonus) : "—", Accent = bonus > 0 },
                new GuestTotal { Label = "К оплате", Value = Money(unpaid), Strong = true },
            };
            double? percent = _answer?.Guest?.EarnPercent;
            // What this check will bring, only while no bonus is spent on it.
            if (_mode == Mode.Guest && percent != null && percent > 0 && bonus == 0 && unpaid > 0)
            {
                // Floored in kopecks. For example, 70000 unpaid at 5% gives 3500, which shows as
                // 35 roubles.
                long earn = (long)Math.Floor(unpaid * percent.Value / 100.0);
                rows.Add(new GuestTotal { Label = "Начислится", Value = "+" + Money(earn), Accent = true });
            }
            return rows;
        }

        private void BuildIdentify(GuestScreen s)
        {
            bool offline = _mode == Mode.Offline;
            // A guest is already bound: this is a replace, with a way back.
            bool replace = !offline && _answer?.Guest != null;

            s.Stage = GuestStage.Identify;
            s.Prompt = offline ? "Нет связи с облаком"
                : replace ? "Отсканируйте QR нового гостя или введите номер"
                : "Отсканируйте QR гостя или введите номер";
            s.PromptHint = offline
                ? "Введите телефон гостя: бонусы начислятся, когда касса выйдет на связь. QR без связи не проверить."
                : "По номеру бонусы копятся. Списать их можно по QR из приложения или по коду из уведомления гостю.";

            s.FieldLabel = "Телефон гостя";
            s.FieldText = PhoneMask(_phone);
            s.FieldEmpty = _phone.Length == 0;
            // A QR scan cannot be checked offline, so the scanner is marked ready only when online
            // and idle.
            s.ScannerReady = !offline && !_busy;
            s.Primary = offline ? "Сохранить телефон" : "Найти гостя";
            // Primary is enabled only with all ten digits typed and no step running.
            s.PrimaryEnabled = !_busy && _phone.Length == PhoneDigits;
            s.Secondary = replace ? "← К гостю" : "";
        }

        private void BuildGuest(GuestScreen s)
        {
            LoyaltyOrderFlow.Answer r = _answer;
            LoyaltyOrderFlow.GuestInfo g = r.Guest;
            LoyaltyOrderFlow.Types types = _ops.Types;

            s.Stage = GuestStage.Guest;
            string phone = PhoneText(g.Phone);
            // A guest without a name is shown by phone. In that case the phone is left out of the
            // second line to avoid showing it twice.
            s.GuestName = string.IsNullOrWhiteSpace(g.Name) ? phone : g.Name.Trim();
            s.GuestLine = string.Join(" · ",
                new[] { string.IsNullOrWhiteSpace(g.Name) ? null : phone, g.Tier }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));
            s.Balance = Money(g.Balance);
            // A guest identified by phone alone is marked as not able to spend by that method.
            s.MethodCanSpend = g.Method != "phone";
            s.Method = g.Method == "qr" ? "По QR из приложения"
                : g.Method == "code" ? "По коду из уведомления"
                : r.NeedsCode ? "По телефону · списание по коду"
                : "По телефону · только копит";
            // At most four hints from the answer are shown.
            s.Hints = r.Hints.Take(4).ToList();
            s.CanChangeGuest = !_busy;

            // A venue with no discount type in settings gets no discount block.
            s.ShowDiscounts = types.Offer != null;

            // Exactly one of four offer states is shown: applied, available, available with a
            // note, or none. The block is left out entirely when the venue has no offer type.
            LoyaltyOrderFlow.OfferInfo offer = types.Offer != null ? r.Offer : null;
            if (offer != null && offer.Applied > 0)
            {
                // The applied offer can be taken off from here.
                s.OfferVisible = true;
                s.OfferTitle = offer.Title;
                s.OfferSum = "−" + Money(offer.Applied);
                s.OfferOn = true;
                s.OfferEnabled = !_busy;
                // The cheque no longer carries what was applied.
                if (_offerInCheque != offer.Applied)
                {
                    s.OfferWarning = "В чеке " + Money(_offerInCheque) + " вместо " + Money(offer.Applied);
                    s.CanReapplyOffer = !_busy;
                }
                s.CanRecalcOffer = r.Spent == 0 && !_busy;
            }
            else if (offer != null && offer.Discount > 0)
            {
                s.OfferVisible = true;
                s.OfferTitle = offer.Title;
                s.OfferSum = "−" + Money(offer.Discount);
                s.OfferEnabled = r.Spent == 0 && !_busy;
                if (r.Spent > 0)
                    s.OfferNote = "Скидку ставят до списания бонусов: сначала отмените списание";
            }
            else if (offer != null && offer.Note != null)
            {
                s.OfferNote = "Есть скидка «" + offer.Title + "»: " + offer.Note;
            }
            else if (types.Offer != null)
            {
                s.OfferNote = "Для этого чека скидок нет";
            }
            // A breakdown is shown only for an offer with more than one part that is applied or
            // available.
            if (offer != null && offer.Parts.Count > 1 && (offer.Applied > 0 || offer.Discount > 0))
            {
                // An offer made of several parts is shown part by part.
                s.OfferParts = offer.Parts
                    .Select(p => new GuestLine { Title = p.Title, Sum = "−" + Money(p.Sum) })
                    .ToList();
            }
            // Promo codes and certificates are offered only before bonuses are spent and while no
            // step is running.
            s.CanPromo = s.CanCertificate = types.Offer != null && r.Spent == 0 && !_busy;
            if (types.Offer != null && r.Spent > 0 && s.OfferNote.Length == 0)
                s.OfferNote = "Промокод и сертификат — до списания бонусов";

            // >>> Списание
            s.ShowSpend = true;
            GuestSpendMode spend = SpendModeOf(r);
            s.SpendMode = spend;
            switch (spend)
            {
                case GuestSpendMode.Choose:
                    long shown = Math.Min(_amount, r.Spendable);
                    s.SpendAmount = Money(shown);
                    s.Chip = ChipOf(shown, r.Spendable);
                    // The limit's percentage is taken of the order sum minus the applied offer.
                    s.SpendLimit = LimitText(r.Spendable, g.Balance, _orderSum - (offer?.Applied ?? 0));
                    s.SpendLimitWarn = _limitWarn;
                    break;
                case GuestSpendMode.Spent:
                    s.SpendAmount = Money(r.Spent);
                    s.CanCancelSpend = !_busy;
                    // The cheque no longer carries what was spent.
                    if (types.Bonus != null && _bonusInCheque != r.Spent)
                    {
                        s.SpendWarning = "В чеке скидка бонусами " + Money(_bonusInCheque)
                            + ", а списано " + Money(r.Spent);
                        s.CanReapplySpend = !_busy;
                    }
                    break;
                case GuestSpendMode.NeedsCode:
                    s.SpendNote = "Гость без QR. Отправим ему код в уведомлении — он назовёт его вам. "
                        + "Можно списать до " + Money(r.Spendable) + ".";
                    break;
                case GuestSpendMode.Code:
                    s.SpendAmount = CodeMask(_code);
                    s.SpendNote = "Гостю пришло уведомление с кодом из 4 цифр. Введите код, который он назовёт.";
                    break;
                default:
                    // When nothing can be spent, a missing bonus type is explained first, then any
                    // note from the service, then a general text.
                    s.SpendNote = types.Bonus == null && g.Method != "phone" ? "Списание не настроено: нет типа скидки в настройках точки"
                        : !string.IsNullOrWhiteSpace(r.SpendNote) ? r.SpendNote
                        : "Сейчас списать нельзя";
                    break;
            }
            // In Code mode, Primary confirms the code once at least CodeMin digits are typed, and
            // Secondary leaves without spending.
            if (spend == GuestSpendMode.Code)
            {
                s.Primary = "Подтвердить код";
                s.PrimaryEnabled = !_busy && _code.Length >= CodeMin;
                s.Secondary = "← Без списания";
            }
            else
            {
                s.Primary = "Применить";
                s.PrimaryEnabled = !_busy;
                s.Secondary = "Отвязать гостя";
                s.SecondaryIsDetach = true;
            }

            if (_confirm)
            {
                // The question names what detaching will undo: the bonuses spent, otherwise the
                // applied offer, otherwise nothing.
                s.Confirm = r.Spent > 0
                    ? "Отвязать гостя? Скидку бонусами " + Money(r.Spent) + " снимем, бонусы вернём гостю."
                    : offer != null && offer.Applied > 0
                        ? "Отвязать гостя? Скидку «" + offer.Title + "» снимем."
                        : "Отвязать гостя от заказа?";
                s.ConfirmYes = "Отвязать";
                s.ConfirmNo = "Не отвязывать";
            }
        }

        private void BuildEntry(GuestScreen s)
        {
            bool promo = _mode == Mode.Promo;
            s.Stage = GuestStage.Entry;
            s.EntryTitle = promo ? "Промокод" : "Подарочный сертификат";
            s.EntryHint = promo ? "Промокод, который назвал гость. Можно отсканировать."
                : "Код с карточки сертификата, 12 знаков. Можно отсканировать.";
            s.EntryText = _entry;
            s.FieldEmpty = _entry.Length == 0;
            s.Primary = "Применить код";
            // Primary is enabled only with at least three characters, not counting surrounding
            // spaces, and no step running.
            s.PrimaryEnabled = !_busy && _entry.Trim().Length >= EntryMin;
            s.Secondary = "← Назад";
        }

        private void StopTimer()
        {
            // A timer callback that is already queued may still run after this, but Tick returns
            // early once the mode is Closed.
            _timer?.Dispose();
            _timer = null;
        }

        private void SafeClose(IGuestView view)
        {
            // A view that fails to close is logged and otherwise ignored.
            try { view.Close(); }
            catch (Exception e) { _log(LogLevel.Warning, "guest window not closed", e); }
        }

        // -- presentation --------------------------------------------------

        /// <summary>Groups of digits with a non-breaking space, then the rouble sign.</summary>
        internal static string Money(long kop)
        {
            // The minus sign is the typographic one. For example, 123456 kopecks becomes "1 234,56
            // ₽", and -5000 becomes "−50 ₽".
            string sign = kop < 0 ? "−" : "";
            kop = Math.Abs(kop);
            string whole = (kop / 100).ToString("#,0", Groups);
            long cents = kop % 100;
            return cents == 0 ? sign + whole + " ₽" : string.Format("{0}{1},{2:00} ₽", sign, whole, cents);
        }

        internal static string PhoneMask(string digits)
        {
            // Missing digits show as underscores. For example, "916" becomes "+7 916 ___-__-__".
            string d = (digits + new string('_', PhoneDigits)).Substring(0, PhoneDigits);
            return "+7 " + d.Substring(0, 3) + " " + d.Substring(3, 3) + "-" + d.Substring(6, 2) + "-" + d.Substring(8, 2);
        }

        /// <summary>
        /// A phone number in the same mask as the keypad when it is a full
        /// +7 number, and left as it is when it is not.
        /// </summary>
        internal static string PhoneText(string phone)
        {
            string raw = (phone ?? "").Trim();
            // Applies only to exactly "+7" followed by ten digits. For example, "+79161234567"
            // becomes "+7 916 123-45-67", while "89161234567" is left unchanged.
            if (raw.Length == 12 && raw.StartsWith("+7", StringComparison.Ordinal)
                && raw.Skip(1).All(char.IsDigit))
                return PhoneMask(raw.Substring(2));
            return raw;
        }

        private static string CodeMask(string code)
        {
            // Pads to at least CodeMin with underscores and spaces the characters. For example,
            // "12" becomes "1 2 _ _", while five digits get no padding.
            string d = code.PadRight(Math.Max(CodeMin, code.Length), '_');
            return string.Join(" ", d.Select(c => c.ToString()));
        }

        /// <summary>
        /// The typed fields saved at the start of a keystroke burst and restored when the burst
        /// turns out to be a scan.
        /// </summary>
        private struct Fields
        {
            public string Phone;
            public string Entry;
            public string Code;
            public long Amount;
            public bool AmountTyped;
        }

        private enum Mode
        {
            /// <summary>
            /// Loading is the default value, so a new controller starts in it until LoadState sets
            /// the real mode.
            /// </summary>
            Loading = 0,
            Identify = 1,
            Offline = 2,
            Guest = 3,
            Promo = 4,
            Certificate = 5,
            Notice = 6,
            Success = 7,
            Closed = 8,
        }
    }
}
