/*
 * Serves a waiter's requests from JSON payloads against the till. A PIN sign-in opens a session in
 * WaiterSessions. Later calls find that session and ask the till about the waiter's personal shift
 * before they read orders or change one. Apply checks the whole request and the discount types
 * first, then works out what really differs under a lock for that order. If a printed bill stands
 * in the way and a reprint was asked for, it cancels the bill, submits the edit and prints the
 * bill again. Every till call in one Apply shares a deadline of start plus Budget, and retries or
 * waits on this till's screen happen only while enough of it remains. Till failures are classified
 * by WaiterErrors and turned by Refusal into the error the waiter sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Velnoren.Iiko.Core.Orders;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Waiter
{
    /// <summary>
    /// Сценарии кабинета официанта: войти по PIN, увидеть открытые заказы, изменить скидку и
    /// телефон, отменить счёт.
    /// </summary>
    internal sealed class WaiterService
    {
        /// <summary>
        /// BillStep counts attempts from 1 and retries only while the attempt is below this, so a
        /// bill cancel or print is tried at most three times. The one pause for another till also
        /// uses up an attempt.
        /// </summary>
        private const int BillAttempts = 3;

        /// <summary>
        /// Upper limit on the time handed to this till's screen by BillOnScreen and OnScreen. It is
        /// cut shorter when the deadline is closer.
        /// </summary>
        internal static readonly TimeSpan OnScreenTimeout = TimeSpan.FromSeconds(5); // экран кассы ждём недолго
        /// <summary>
        /// A retry after a Modified failure is made only if at least this much time is left before
        /// the deadline. A retry after a pause for another till needs this plus InUsePause, so 3
        /// seconds in all.
        /// </summary>
        private static readonly TimeSpan RetryReserve = TimeSpan.FromSeconds(2);     // столько стоит заход ещё раз
        /// <summary>
        /// After the edit succeeds, a cancelled bill is printed again only if at least 3 seconds
        /// are left. Otherwise the bill stays cancelled and the answer carries billReprinted false.
        /// </summary>
        private static readonly TimeSpan PrintReserve = TimeSpan.FromSeconds(3);     // столько нужно, чтобы напечатать счёт

        // Бюджет одного запроса: все повторы и ожидания экрана кассы укладываются в него.
        internal static readonly TimeSpan Budget = TimeSpan.FromSeconds(12);
        /// <summary>
        /// Every till operation goes through this: sign-in, reading orders, the shift check,
        /// writes, bill steps and screen edits.
        /// </summary>
        private readonly IWaiterTill _till;
        /// <summary>
        /// Holds the open sessions by key. Sessions are closed on logout, on a closed shift, on an
        /// invalid sign-in and on Reset.
        /// </summary>
        private readonly WaiterSessions _sessions;
        /// <summary>
        /// Called again each time a value is needed, so a change in the point's settings takes
        /// effect on the next request.
        /// </summary>
        private readonly Func<WelcomeSettings> _settings;
        private readonly Action<LogLevel, string, Exception> _log;
        /// <summary>
        /// After a successful edit, it is told the bonus discount the till actually recorded on the
        /// order.
        /// </summary>
        private readonly BonusDiscountGuard _guard;
        /// <summary>
        /// Can be null. It is only passed on to LoyaltyOrderFlow.GuestChanged when the guest phone
        /// was changed.
        /// </summary>
        private readonly Action<Guid> _guestChanged;
        /// <summary>
        /// Every deadline and every time-left check reads this clock. With the default it runs in
        /// UTC.
        /// </summary>
        private readonly Func<DateTime> _now;
        private readonly Action<TimeSpan> _sleep;
        /// <summary>
        /// If less than 1 second would be left for the till's screen, the screen path is skipped
        /// and the order is reported as in use.
        /// </summary>
        private static readonly TimeSpan MinOnScreen = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Only BillStep pauses like this. Submit reports another till at once, without waiting.
        /// </summary>
        internal static readonly TimeSpan InUsePause = TimeSpan.FromSeconds(1); // пауза перед повтором, когда заказ открыт на другой кассе

        // Заказы одного вызова берутся под замком: два запроса об одном заказе выполняются подряд.
        // Разные заказы друг друга не держат.
        private readonly KeyedLocks _locks = new KeyedLocks();

        /// <summary>
        /// Matches a whole string of 3 to 12 ASCII digits. It is checked after the PIN has been
        /// trimmed.
        /// </summary>
        private static readonly Regex PinFormat = new Regex("^[0-9]{3,12}$");

        /// <summary>
        /// The last three parameters are optional. If not given, there is no guest callback, the
        /// clock is DateTime.UtcNow and pauses use Thread.Sleep.
        /// </summary>
        public WaiterService(IWaiterTill till, WaiterSessions sessions, Func<WelcomeSettings> settings, Action<LogLevel, string, Exception> log, BonusDiscountGuard guard, Action<Guid> guestChanged = null, Func<DateTime> now = null, Action<TimeSpan> sleep = null)
        {
            _till = till;
            _sessions = sessions;
            _settings = settings;
            _log = log;
            _guard = guard;
            _guestChanged = guestChanged;
            _now = now ?? (() => DateTime.UtcNow);
            _sleep = sleep ?? (t => System.Threading.Thread.Sleep(t));
        }

        /// <summary>Проверяет PIN и отдаёт сессию. Неверный PIN — отказ, сессия не создаётся.</summary>
        public HandlerResult Auth(JObject payload)
        {
            // Settings are checked before the payload is read, so a disabled cabinet refuses even
            // malformed requests.
            if (!_settings().WaiterEnabled) return HandlerResult.Fail(WaiterErrors.Disabled());

            // A PIN is taken only from a JSON string. A number or any other token type becomes
            // null and is refused as an invalid PIN.
            var pin = payload["pin"]?.Type == JTokenType.String ? ((string)payload["pin"])?.Trim() : null;
            if (pin == null || !PinFormat.IsMatch(pin)) return HandlerResult.Fail(WaiterErrors.PinInvalid());

            WaiterLogin login;
            try
            {
                // A null result means a wrong PIN. An exception means the till itself failed.
                login = _till.SignIn(pin);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, not the exception or its message.
                _log(LogLevel.Warning, "waiter sign-in failed: " + ex.GetType().Name, null);
                var failure = WaiterErrors.FromTill(ex);
                // The till error keeps its code, kind and retryable flag. Only its message has the
                // PIN replaced by ***.
                return HandlerResult.Fail(new TillError(failure.Code, Scrub(failure.Message, pin), failure.Kind, failure.Retryable));
            }

            if (login == null)
            {
                _log(LogLevel.Information, "waiter sign-in: wrong PIN", null);
                return HandlerResult.Fail(WaiterErrors.PinInvalid());
            }

            // A session is opened only after the till accepted the PIN. Its key goes back to the
            // client and must come back as sessionKey on later calls.
            var session = _sessions.Open(login);
            _log(LogLevel.Information, "waiter " + login.Name + " signed in: shift " + (login.ShiftOpen ? "open" : "closed")
                + ", discount " + Yes(login.CanDiscount) + ", cancel bill " + Yes(login.CanCancelBill), null);

            return HandlerResult.Ok(new
            {
                sessionKey = session.Key,
                user = WaiterOrders.User(new WaiterUser { Id = login.UserId, Name = login.Name }),
                shiftOpen = login.ShiftOpen,
                rights = new { discount = login.CanDiscount, cancelBill = login.CanCancelBill }
            });
        }

        /// <summary>
        /// Needs neither the setting nor a live session, and always answers ok. It logs only when
        /// Close reports that a session was closed.
        /// </summary>
        public HandlerResult Logout(JObject payload)
        {
            var key = (string)payload["sessionKey"];
            if (_sessions.Close(key)) _log(LogLevel.Information, "waiter signed out", null);
            return HandlerResult.Ok(new { ok = true });
        }

        /// <summary>
        /// Needs the setting and a live session, like Apply, but takes no per-order lock.
        /// </summary>
        public HandlerResult Orders(JObject payload)
        {
            if (!_settings().WaiterEnabled) return HandlerResult.Fail(WaiterErrors.Disabled());
            TillError refused;
            if (Session(payload, out refused) == null) return HandlerResult.Fail(refused);

            try
            {
                var ourType = _settings().LoyaltyDiscountTypeId;
                // The offer type is passed to ToOrder only when WaiterBenefits is on. Otherwise
                // ToOrder gets null for it.
                var offerType = _settings().WaiterBenefits ? _settings().LoyaltyOfferDiscountTypeId : null;
                // OpenedAt is compared as text in ordinal order, so "newest first" follows the
                // characters of that value.
                var orders = _till.OpenOrders()
                    .Select(o => WaiterOrders.ToOrder(o, ourType, offerType))
                    .OrderByDescending(o => o.OpenedAt, StringComparer.Ordinal)
                    .ToList();
                return HandlerResult.Ok(new { orders });
            }
            catch (Exception ex)
            {
                // Any failure while reading or mapping is logged with the exception and answered
                // with the till's own error.
                _log(LogLevel.Warning, "waiter orders not read", ex);
                return HandlerResult.Fail(WaiterErrors.FromTill(ex));
            }
        }

        public HandlerResult Apply(JObject payload)
        {
            // The clock is read before any check, so the 12-second budget also covers parsing, the
            // session check and waiting for the order lock.
            var start = _now();

            if (!_settings().WaiterEnabled) return HandlerResult.Fail(WaiterErrors.Disabled());

            ApplyRequest request;
            string bad;
            // Parsing comes before the session check, and the session check calls the till, so a
            // malformed request never reaches the till.
            if (!TryParse(payload, out request, out bad)) return HandlerResult.Fail(WaiterErrors.BadRequest(bad));

            WaiterSession session;
            TillError refused;
            session = Session(payload, out refused);
            if (session == null) return HandlerResult.Fail(refused);

            var ourType = _settings().LoyaltyDiscountTypeId;

            // Тип скидки принимаем только тот, что задан в настройках точки.
            if (request.DiscountTypeId.HasValue)
            {
                // A type in the request is refused when the settings name no bonus type at all.
                if (!ourType.HasValue) return HandlerResult.Fail(WaiterErrors.DiscountTypeInvalid("тип скидки бонусами не задан в настройках точки"));
                if (request.DiscountTypeId.Value != ourType.Value)
                    return HandlerResult.Fail(WaiterErrors.DiscountTypeInvalid("тип скидки не совпадает с настройками точки"));
            }

            // Тип скидки-предложения — тоже только из настроек точки.
            if (request.OfferTypeId.HasValue)
            {
                // The offer type is compared with the settings value only; WaiterBenefits is not
                // checked here.
                var offerType = _settings().LoyaltyOfferDiscountTypeId;
                if (!offerType.HasValue)
                    return HandlerResult.Fail(WaiterErrors.DiscountTypeInvalid("тип скидки Veya не задан в настройках точки"));
                if (request.OfferTypeId.Value != offerType.Value)
                    return HandlerResult.Fail(WaiterErrors.DiscountTypeInvalid("тип скидки Veya не совпадает с настройками точки"));
            }

            // The lock key is the order Guid as text. It is held through all retries, pauses and
            // screen waits, and released by using on return or exception.
            using (_locks.Acquire(request.OrderId.ToString()))
            {
                try
                {
                    // The deadline is start plus 12 seconds, for example start + 12 s = 10:00:12
                    // when the request began at 10:00:00.
                    return Apply(session, request, ourType, start + Budget);
                }
                catch (Exception ex)
                {
                    _log(LogLevel.Warning, "waiter apply on order " + request.OrderId + " failed", ex);
                    // Exceptions that escape the inner Apply, such as a failing FindOrder, are
                    // mapped as if a discount was being written.
                    return HandlerResult.Fail(Refusal(session, WaiterErrors.Classify(ex), Need.Discount));
                }
            }
        }

        private HandlerResult Apply(WaiterSession session, ApplyRequest request, Guid? ourType, DateTime deadline)
        {
            var login = session.Login;
            // This one read is the snapshot used for every comparison below and as the fallback
            // answer.
            var order = _till.FindOrder(request.OrderId);
            if (order == null) return HandlerResult.Fail(WaiterErrors.OrderNotFound());
            if (!order.IsOpen) return HandlerResult.Fail(WaiterErrors.OrderClosed());

            // Without a type in the request, the answer's discountSum is read for the settings
            // type, or for Guid.Empty if there is none.
            var typeId = request.DiscountTypeId ?? ourType ?? Guid.Empty; // без типа в запросе в ответ идёт своя скидка
            // The bonus discount is written only if the request named a type. Then the sum must
            // differ or the order must hold more than one discount of that type. Example: the
            // order shows 100 and the request asks for 150, so it is written; the order shows 150
            // once and the request asks for 150, so it is not.
            var changeDiscount = request.DiscountTypeId != null && (order.DiscountOf(typeId) != request.DiscountSum || order.DiscountCount(typeId) > 1);
            var offerType = request.OfferTypeId;
            // Same rule for the offer discount, which counts only when the request gave an offer
            // type.
            var changeOffer = offerType != null && (order.DiscountOf(offerType.Value) != request.OfferSum || order.DiscountCount(offerType.Value) > 1);
            var changeDiscounts = changeDiscount || changeOffer;
            // The phone counts only when the field was present. An empty or null field means no
            // guest, so with both values null nothing changes.
            var changePhone = request.PhoneGiven && !string.Equals(request.Phone, order.GuestPhone, StringComparison.Ordinal);

            // When nothing differs, the answer comes from the snapshot with no write and no rights
            // check.
            if (!changeDiscounts && !changePhone) return Done(order, typeId, offerType, false); // уже так — без вызова

            // By default the edit is written with the waiter's own credentials.
            object credentials = login.Credentials;
            // Тип скидки и права проверяем до обращения к кассе.
            if (changeDiscount && request.DiscountSum > 0)
            {
                var problem = _till.DiscountTypeProblem(typeId);
                if (problem != null) return HandlerResult.Fail(WaiterErrors.DiscountTypeInvalid(problem));
                if (!login.CanDiscount) return HandlerResult.Fail(WaiterErrors.NoRightsDiscount());
            }
            // The offer discount has its type checked for positive sums but needs no waiter right.
            if (changeOffer && request.OfferSum > 0)
            {
                var problem = _till.DiscountTypeProblem(offerType.Value);
                if (problem != null) return HandlerResult.Fail(WaiterErrors.DiscountTypeInvalid(problem));
            }
            // Без права кассира на скидку скидки пишутся служебными правами плагина.
            if (changeDiscounts && !login.CanDiscount) credentials = _till.PluginCredentials();

            // Счёт уже напечатан: скидки меняем, только если просили перепечатать и есть право снять счёт.
            var billCancelled = false;
            // A phone-only change on a printed bill skips this block and goes straight to Submit.
            if (order.Status == WaiterOrderStatus.Bill && changeDiscounts)
            {
                // Bill defaults to "refuse" in TryParse, so a printed bill blocks a discount
                // change unless "reprint" was sent.
                if (request.Bill != "reprint") return HandlerResult.Fail(WaiterErrors.BillPrinted());
                if (!login.CanCancelBill) return HandlerResult.Fail(WaiterErrors.NoRightsCancelBill());
                // The bill is cancelled with the waiter's own credentials, never with the
                // plugin's.
                var settle = BillStep(session, order, cancel: true, deadline: deadline);
                if (settle != null) return HandlerResult.Fail(settle);
                billCancelled = true;
                _log(LogLevel.Information, "waiter " + login.Name + " cancelled the bill of order " + order.Number, null);
            }

            // Unchanged discounts get a null type, so the till is not asked to touch them. Both
            // sums are copied either way.
            var edit = new WaiterEdit
            {
                DiscountTypeId = changeDiscount ? typeId : (Guid?)null,
                DiscountSum = request.DiscountSum,
                OfferTypeId = changeOffer ? offerType : (Guid?)null,
                OfferSum = request.OfferSum,
                ChangePhone = changePhone,
                Phone = request.Phone
            };

            // Null means the till accepted the edit. Anything else is the refusal to return.
            var submit = Submit(session, order, edit, credentials, deadline);
            if (submit != null)
            {
                // Правка не произошла: снятый счёт печатаем обратно.
                if (billCancelled && !RestoreBill(session, order, deadline))
                    submit = WithBillCancelled(submit);
                else if (order.Status == WaiterOrderStatus.Bill && !changeDiscounts && submit.Kind != "lock" && submit.Code != "pin_required" && submit.Code != "shift_closed")
                {
                    // A phone-only edit on a printed bill that failed for any reason other than a
                    // lock, a required PIN or a closed shift is reported as bill printed.
                    _log(LogLevel.Information, "waiter: guest not written to order " + order.Number + " with a printed bill (" + submit.Code + ")", null);
                    submit = WaiterErrors.BillPrinted();
                }
                return HandlerResult.Fail(submit);
            }

            // Заказ перечитывается: тотал считает касса, в ответ идёт он.
            var after = _till.FindOrder(order.Id) ?? order;
            // The guard gets the sum the till recorded after the edit, not the one requested.
            if (changeDiscount) _guard.Confirm(order.Id, after.DiscountOf(typeId));
            if (changePhone) LoyaltyOrderFlow.GuestChanged(_guestChanged, order.Id, _log);
            _log(LogLevel.Information, "waiter " + login.Name + " changed order " + order.Number + ": bonus discount "
                + (changeDiscount ? after.DiscountOf(typeId).ToString() : "unchanged")
                + ", veya discount " + (changeOffer ? after.DiscountOf(offerType.Value).ToString() : "unchanged")
                + ", guest " + (changePhone ? (request.Phone == null ? "removed" : "set") : "unchanged"), null);

            // Правку заказ уже принял: новый счёт печатаем, только если на печать хватает бюджета.
            var reprinted = false;
            // This is reached only after a bill cancelled for this edit, and the edit is already
            // saved whatever happens next.
            if (billCancelled)
            {
                if (deadline - _now() < PrintReserve)
                    _log(LogLevel.Warning, "waiter: no time left to print the bill of order " + order.Number, null);
                else
                {
                    // A failed reprint is only logged. The request still succeeds, with
                    // billReprinted false.
                    var print = BillStep(session, order, cancel: false, deadline: deadline);
                    reprinted = print == null;
                    if (!reprinted) _log(LogLevel.Warning, "waiter: new bill of order " + order.Number + " not printed (" + print.Code + ")", null);
                }
                // Read again so the answer shows the status after the print.
                after = _till.FindOrder(order.Id) ?? after;
            }

            return Done(after, typeId, offerType, reprinted);
        }

        /// <summary>
        /// Один заход к кассе: снять счёт или напечатать его заново.
        /// <c>null</c> — всё сошлось, иначе причина отказа.
        /// </summary>
        private TillError BillStep(WaiterSession session, WaiterOrderData order, bool cancel, DateTime deadline)
        {
            // Only used in log messages.
            var action = cancel ? "cancel" : "print";
            var pausedOnce = false;
            // Attempts start at 1. The loop ends only by returning.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    // Both steps use the waiter's credentials, even when the edit itself uses the
                    // plugin's.
                    if (cancel) _till.CancelBill(order.Id, session.Login.Credentials);
                    else _till.PrintBill(order.Id, session.Login.Credentials);
                    return null;
                }
                catch (Exception ex)
                {
                    var failure = WaiterErrors.Classify(ex);
                    // Заказ изменился между чтением и записью — пробуем ещё раз, пока хватает попыток и бюджета.
                    if (failure.Reason == WaiterFailureReason.Modified)
                    {
                        // Example with 12 seconds of budget: attempts 1 and 2 fail as Modified and
                        // are retried, attempt 3 fails and gives OrderChanged. With under 2
                        // seconds left it gives up at once.
                        if (attempt < BillAttempts && deadline - _now() >= RetryReserve)
                        {
                            _log(LogLevel.Information, "waiter: order " + order.Number + " changed meanwhile, bill " + action + " retried", null);
                            continue;
                        }
                        _log(LogLevel.Warning, "waiter: order " + order.Number + " keeps changing, bill " + action + " given up", ex);
                        return WaiterErrors.OrderChanged();
                    }
                    if (failure.Reason == WaiterFailureReason.InUse)
                    {
                        var terminal = failure.Terminal;
                        // A missing terminal is taken to mean this till, so both cases go to its
                        // screen without a pause.
                        if (terminal == null || _till.IsThisTerminal(terminal)) return BillOnScreen(session, order, cancel, terminal, deadline);
                        // Заказ открыт на другой кассе: одна повторная попытка после паузы, если хватает бюджета.
                        if (!pausedOnce && deadline - _now() >= InUsePause + RetryReserve)
                        {
                            // The flag limits the wait for another till to one sleep per BillStep
                            // call. Later InUse failures give OrderInUse at once.
                            pausedOnce = true;
                            _log(LogLevel.Information, "waiter: order " + order.Number + " is open on till " + terminal + ", bill " + action + " retried", null);
                            _sleep(InUsePause);
                            continue;
                        }
                        _log(LogLevel.Information, "waiter: order " + order.Number + " is open on till " + terminal + ", bill " + action + " given up", null);
                        return WaiterErrors.OrderInUse(terminal);
                    }
                    _log(LogLevel.Warning, "waiter: bill " + action + " of order " + order.Number + " failed", ex);
                    // Other failures are mapped by Refusal, with the right that cancelling or
                    // printing would need.
                    return Refusal(session, failure, cancel ? Need.CancelBill : Need.Print);
                }
            }
        }

        /// <summary>
        /// Заказ занят на этой же кассе: снять или напечатать счёт через её экран, пока хватает бюджета.
        /// Не вышло — отказ «заказ открыт на другой кассе».
        /// </summary>
        private TillError BillOnScreen(WaiterSession session, WaiterOrderData order, bool cancel, string terminal, DateTime deadline)
        {
            // Example: 4.5 s to the deadline leaves 3.5 s, so the timeout is 3.5 s. With 10 s the
            // timeout is capped at 5 s. With 1.8 s only 0.8 s is left, below MinOnScreen, so the
            // answer is OrderInUse.
            var left = deadline - _now() - TimeSpan.FromSeconds(1); // резерв на ответ
            var timeout = left < OnScreenTimeout ? left : OnScreenTimeout;
            if (timeout < MinOnScreen) return WaiterErrors.OrderInUse(terminal); // на экран времени не осталось

            OnScreenEdit decision;
            try
            {
                // The till shows the bill step on its own screen and returns a decision within the
                // timeout.
                decision = _till.BillOnScreen(order.Id, cancel, session.Login.Credentials, timeout);
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is OperationCanceledException)
            {
                // A till without screen support, or a cancelled wait, counts as "not on screen"
                // and ends as OrderInUse below.
                decision = OnScreenEdit.NotOnScreen;
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, "waiter: bill of order " + order.Number + " not " + (cancel ? "cancelled" : "printed") + " on this till's screen", ex);
                var failure = WaiterErrors.Classify(ex);
                // If the screen reports the order busy or changed, that becomes OrderInUse. Other
                // failures are mapped like a direct bill step.
                return failure.Reason == WaiterFailureReason.InUse || failure.Reason == WaiterFailureReason.Modified ? WaiterErrors.OrderInUse(terminal) : Refusal(session, failure, cancel ? Need.CancelBill : Need.Print);
            }

            if (decision == OnScreenEdit.Done)
            {
                _log(LogLevel.Information, "waiter: bill of order " + order.Number + " " + (cancel ? "cancelled" : "printed") + " on this till's screen", null);
                return null;
            }

            // Every decision other than Done ends here. The terminal passed on may be null.
            _log(LogLevel.Information, "waiter: order " + order.Number + " is busy on this till's screen (" + decision + ")", null);
            return WaiterErrors.OrderInUse(terminal);
        }

        /// <summary>
        /// Отказ с пометкой в деталях, что счёт остался снятым.
        /// </summary>
        private static TillError WithBillCancelled(TillError failure)
        {
            // Existing details are copied through JObject, so their values become JTokens under
            // the same names.
            var details = new Dictionary<string, object>();
            if (failure.Details != null)
            {
                foreach (var p in JObject.FromObject(failure.Details).Properties()) details[p.Name] = p.Value;
            }
            // Set last, so it overrides any billCancelled already in the details.
            details["billCancelled"] = true;
            return new TillError(failure.Code, failure.Message, failure.Kind, failure.Retryable) { Details = details };
        }

        /// <summary>
        /// Unlike BillStep, it retries only once after Modified and never pauses. InUse goes
        /// straight to OnScreen.
        /// </summary>
        private TillError Submit(WaiterSession session, WaiterOrderData order, WaiterEdit edit, object credentials, DateTime deadline)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    _till.Submit(order.Id, edit, credentials);
                    return null;
                }
                catch (Exception ex)
                {
                    var failure = WaiterErrors.Classify(ex);
                    // Заказ изменился между чтением и записью — записываем ещё раз, один раз и пока хватает бюджета.
                    if (failure.Reason == WaiterFailureReason.Modified)
                    {
                        // Only the first attempt, number 0, may be retried, and only with at least
                        // 2 seconds left.
                        if (attempt == 0 && deadline - _now() >= RetryReserve)
                        {
                            _log(LogLevel.Information, "waiter: order " + order.Number + " changed meanwhile, retrying", null);
                            continue;
                        }
                        _log(LogLevel.Warning, "waiter: order " + order.Number + " keeps changing", ex);
                        return WaiterErrors.OrderChanged();
                    }
                    if (failure.Reason == WaiterFailureReason.InUse)
                        return OnScreen(order, edit, credentials, failure.Terminal, deadline);
                    _log(LogLevel.Warning, "waiter: order " + order.Number + " not changed", ex);
                    // Which refusal a missing right produces depends on whether the edit touches a
                    // discount.
                    return Refusal(session, failure, edit.ChangesDiscount ? Need.Discount : Need.Phone);
                }
            }
        }

        /// <summary>
        /// Заказ занят: на другой кассе — отказ, на этой — правка через её экран, пока хватает бюджета.
        /// </summary>
        private TillError OnScreen(WaiterOrderData order, WaiterEdit edit, object credentials, string terminal, DateTime deadline)
        {
            // A null terminal is treated as this till, so only a named other till is refused at
            // once.
            if (terminal != null && !_till.IsThisTerminal(terminal))
            {
                _log(LogLevel.Information, "waiter: order " + order.Number + " is open on till " + terminal, null);
                return WaiterErrors.OrderInUse(terminal);
            }

            // The screen timeout is computed as in BillOnScreen: the time left minus 1 second,
            // capped at 5 seconds, with under 1 second giving OrderInUse.
            var left = deadline - _now() - TimeSpan.FromSeconds(1); // резерв на ответ
            var timeout = left < OnScreenTimeout ? left : OnScreenTimeout;
            if (timeout < MinOnScreen) return WaiterErrors.OrderInUse(terminal); // на экран времени не осталось

            OnScreenEdit decision;
            try
            {
                decision = _till.SubmitOnScreen(order.Id, edit, credentials, timeout);
            }
            catch (Exception ex) when (ex is NotSupportedException || ex is OperationCanceledException)
            {
                decision = OnScreenEdit.NotOnScreen;
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, "waiter: order " + order.Number + " not changed on this till's screen", ex);
                var failure = WaiterErrors.Classify(ex);
                // Refusal gets a null session here, so a SessionInvalid failure on the screen does
                // not close the waiter's session.
                return failure.Reason == WaiterFailureReason.InUse || failure.Reason == WaiterFailureReason.Modified
                    ? WaiterErrors.OrderInUse(terminal)
                    : Refusal(null, failure, edit.ChangesDiscount ? Need.Discount : Need.Phone);
            }

            if (decision == OnScreenEdit.Done)
            {
                _log(LogLevel.Information, "waiter: order " + order.Number + " changed on this till's screen", null);
                return null;
            }

            _log(LogLevel.Information, "waiter: order " + order.Number + " is busy on this till's screen (" + decision + ")", null);
            return WaiterErrors.OrderInUse(terminal);
        }

        /// <summary>
        /// Правка не прошла, а счёт уже сняли — печатаем его снова без изменений.
        /// <c>false</c> — счёт остался снятым.
        /// </summary>
        private bool RestoreBill(WaiterSession session, WaiterOrderData order, DateTime deadline)
        {
            // Uses the same deadline as the failed edit, so with little time left the retries
            // inside BillStep may not happen.
            var failure = BillStep(session, order, cancel: false, deadline: deadline);
            if (failure == null)
            {
                _log(LogLevel.Information, "waiter: bill of order " + order.Number + " printed again unchanged", null);
                return true;
            }
            _log(LogLevel.Warning, "waiter: bill of order " + order.Number + " stays cancelled (" + failure.Code + ")", null);
            return false;
        }

        /// <summary>
        /// The Need only matters for NoRights. Every other reason maps to the same error whatever
        /// was being done.
        /// </summary>
        private TillError Refusal(WaiterSession session, WaiterFailure failure, Need need)
        {
            switch (failure.Reason)
            {
                case WaiterFailureReason.Modified:
                    return WaiterErrors.OrderChanged();
                case WaiterFailureReason.InUse:
                    return WaiterErrors.OrderInUse(failure.Terminal);
                case WaiterFailureReason.NoRights:
                    if (need == Need.CancelBill) return WaiterErrors.NoRightsCancelBill();
                    if (need == Need.Discount) return WaiterErrors.NoRightsDiscount();
                    return WaiterErrors.FromTill(failure.Error); // телефон кассир пишет всегда
                case WaiterFailureReason.ShiftClosed:
                    return WaiterErrors.ShiftClosed();
                case WaiterFailureReason.SessionInvalid:
                    // The session is closed before answering, so the client has to sign in with
                    // the PIN again.
                    if (session != null) _sessions.Close(session.Key); // сессия умерла — начинаем с PIN
                    return WaiterErrors.PinRequired();
                default:
                    return WaiterErrors.FromTill(failure.Error);
            }
        }

        /// <summary>
        /// Builds the answer from the order the caller passes in: the first snapshot, or the order
        /// read again after the edit.
        /// </summary>
        private static HandlerResult Done(WaiterOrderData order, Guid typeId, Guid? offerType, bool reprinted)
        {
            var data = new Dictionary<string, object>
            {
                { "discountSum", order.DiscountOf(typeId) },
                { "resultSum", order.ResultSum },
                { "status", WaiterOrders.StatusOf(order.Status) },
                // Напечатан ли новый счёт с изменённым тоталом.
                { "billReprinted", reprinted }
            };
            // The offer sum appears only when the request carried an offer type.
            if (offerType.HasValue) data["offerDiscountSum"] = order.DiscountOf(offerType.Value);
            return HandlerResult.Ok(data);
        }

        /// <summary>
        /// Живая ли сессия. У кассы спрашивают состояние личной смены официанта: закрыли — сессия
        /// гаснет, открыта — живёт (<see cref="WaiterSessions"/>).
        /// </summary>
        private WaiterSession Session(JObject payload, out TillError refused)
        {
            refused = null;
            // A missing or unknown key gives no session and an answer that a PIN is required,
            // without calling the till.
            var session = _sessions.Find((string)payload["sessionKey"]);
            if (session == null)
            {
                refused = WaiterErrors.PinRequired();
                return null;
            }

            bool? shift;
            try
            {
                // Null means the sign-in is no longer valid. True or false is the state of the
                // personal shift.
                shift = _till.ShiftOpen(session.Login.Credentials);
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, "waiter personal shift unknown", ex);
                // If the till cannot be asked, the session is kept and a later write decides.
                return session; // спросить не вышло — решит запись
            }

            // Вход больше не действителен или смена, которая была открыта, закрылась — нужен PIN.
            if (!shift.HasValue || (session.ShiftWasOpen && shift.Value == false))
            {
                // The session is dropped on an invalid sign-in, or when a shift seen open is now
                // closed.
                _sessions.Close(session.Key);
                _log(LogLevel.Information, shift.HasValue ? "waiter " + session.Login.Name + ": personal shift closed, PIN needed" : "waiter " + session.Login.Name + ": sign-in no longer valid, PIN needed", null);
                refused = WaiterErrors.PinRequired();
                return null;
            }

            // Example: a waiter who signed in with the shift closed keeps a working session while
            // it stays closed. Once it has been seen open, a later close ends the session.
            if (shift.Value) session.ShiftWasOpen = true;
            return session;
        }

        /// <summary>
        /// Все сессии забыты (<see cref="WaiterSessions.Clear"/>). Ничего не делает, когда сессий нет.
        /// </summary>
        public void Reset()
        {
            // Nothing is logged when there was nothing to clear.
            if (_sessions.Count == 0) return;
            _sessions.Clear();
            _log(LogLevel.Information, "waiter sessions dropped", null);
        }

        /// <summary>Проверяет запрос целиком до первого обращения к кассе: испорченное — без единого попадания в неё.</summary>
        private static bool TryParse(JObject p, out ApplyRequest request, out string bad)
        {
            // Fields are filled as they pass. On false only the message in bad matters.
            request = new ApplyRequest();
            bad = null;

            var discountType = p["discountTypeId"];
            // Нет типа — только нулевая сумма («убрать скидку»); иначе тип должен быть Guid.
            if (!Guid.TryParse((string)p["iikoOrderId"], out request.OrderId)) bad = "iikoOrderId";
            else if (p["discountSum"]?.Type != JTokenType.Integer || (long)p["discountSum"] < 0) bad = "discountSum";
            else if (discountType == null || discountType.Type == JTokenType.Null)
            {
                // Without a type only a sum of 0 passes, for example {"discountSum":0}. A sum of
                // 50 with no type is refused as discountTypeId.
                if ((long)p["discountSum"] != 0) bad = "discountTypeId";
            }
            else
            {
                Guid typeId;
                if (Guid.TryParse((string)discountType, out typeId)) request.DiscountTypeId = typeId;
                else bad = "discountTypeId";
            }
            // All the first-block failures share this message form and end parsing.
            if (bad != null) { bad = "нет или неверное поле " + bad; return false; }

            // The sum was already checked to be a non-negative integer above.
            request.DiscountSum = (long)p["discountSum"];

            // Вторая скидка (предложение): тип и сумма идут парой; без обоих полей — не трогаем.
            var offerType = p["offerDiscountTypeId"];
            var offerSum = p["offerDiscountSum"];
            var offerTypeGiven = offerType != null && offerType.Type != JTokenType.Null;
            var offerSumGiven = offerSum != null && offerSum.Type != JTokenType.Null;
            // If either offer field is present, both must be valid. If both are absent or null,
            // the offer is left alone.
            if (offerTypeGiven || offerSumGiven)
            {
                Guid offerTypeId;
                if (!offerTypeGiven || !Guid.TryParse((string)offerType, out offerTypeId)) { bad = "нет или неверное поле offerDiscountTypeId"; return false; }
                // Example: an offer type given without offerDiscountSum is refused with this
                // message.
                if (!offerSumGiven || offerSum.Type != JTokenType.Integer || (long)offerSum < 0) { bad = "нет или неверное поле offerDiscountSum"; return false; }
                request.OfferTypeId = offerTypeId;
                request.OfferSum = (long)offerSum;
            }

            var bill = (string)p["bill"];
            // Only refuse, reprint or no value are accepted. No value becomes refuse.
            if (bill != null && bill != "refuse" && bill != "reprint") { bad = "bill: refuse или reprint"; return false; }
            request.Bill = bill ?? "refuse";

            JToken phone;
            // The presence of the key is what counts: null, an empty string or spaces mean "remove
            // the guest", and an absent key leaves the phone alone.
            if (p.TryGetValue("guestPhone", out phone))
            {
                request.PhoneGiven = true;
                if (phone.Type == JTokenType.String)
                {
                    var text = ((string)phone).Trim();
                    // The length is checked after trimming.
                    if (text.Length > WaiterOrders.MaxPhone) { bad = "guestPhone длиннее " + WaiterOrders.MaxPhone; return false; }
                    request.Phone = text.Length == 0 ? null : text;
                }
                else if (phone.Type != JTokenType.Null) { bad = "guestPhone: строка или null"; return false; }
            }
            return true;
        }

        /// <summary>PIN не попадает в сообщение об ошибке.</summary>
        private static string Scrub(string text, string pin)
        {
            // string.Replace throws on an empty value to replace, so an empty PIN leaves the text
            // as it is.
            return pin.Length == 0 ? text : text.Replace(pin, "***");
        }

        private static string Yes(bool value) { return value ? "yes" : "no"; }

        /// <summary>
        /// Filled only by TryParse. Bill starts as refuse, so a missing field blocks changes to a
        /// printed bill.
        /// </summary>
        private sealed class ApplyRequest
        {
            public Guid OrderId;
            public Guid? DiscountTypeId;
            public long DiscountSum;
            public Guid? OfferTypeId;
            public long OfferSum;
            public bool PhoneGiven;
            public string Phone;
            public string Bill = "refuse";
        }

        /// <summary>
        /// Что было нужно при отказе «нет прав»: право на скидку, на снятие счёта, запись телефона
        /// (его пишет любой кассир) или печать. От этого зависит, какой отказ получит официант.
        /// </summary>
        private enum Need { Discount, CancelBill, Phone, Print }
    }
}
