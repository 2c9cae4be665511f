/*
 * Handles loyalty actions on one open till order by pairing each cloud call with a matching change
 * to the receipt. Every cloud call goes through Send, which posts a loyalty.order request with the
 * order id, an adjusted order sum and, when offers are enabled, the receipt lines. A null answer
 * means no usable reply, and callers turn it into an offline message or a failure. Discounts go on
 * the receipt only after the cloud agrees, and when the receipt refuses one, the cloud operation
 * is cancelled again. Each public action returns a Step that tells the caller what to show and
 * whether the action finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Orders
{
    //
    // Действия с заказом: привязать гостя, списать бонусы, скидка оффера, открепить.
    //
    internal sealed class LoyaltyOrderOps
    {
        /// <summary>
        /// Sends a named request with a payload and timeout and returns the JSON reply; only Send
        /// calls it.
        /// </summary>
        private readonly Func<string, object, TimeSpan, JObject>  _request;
        private readonly Action<LogLevel, string, Exception>      _log;
        /// <summary>
        /// Receives the order id whenever the guest saved on the order changes, through
        /// GuestChanged.
        /// </summary>
        private readonly Action<Guid>                              _guestChanged;
        public LoyaltyOrderOps(
            Func<string, object, TimeSpan, JObject>  request,
            Action<LogLevel, string, Exception>      log,
            Action<Guid>                              guestChanged,
            OrderEditClick                            order,
            LoyaltyOrderFlow.Types                    types)
        {
            _request      = request;
            _log          = log;
            _guestChanged = guestChanged;
            Order = order;
            Types = types;
        }
        public OrderEditClick Order { get; }
        public LoyaltyOrderFlow.Types Types { get; }
        public Action<LogLevel, string, Exception> Log { get { return _log; } }
        /// <summary>
        /// Attaches a guest by scanned code or typed phone. A scan matching AppQr is sent as a QR,
        /// any other scan must yield a phone through LoyaltyButton.PhoneFromQr, and typed input is
        /// taken as the phone as it is. raw must not be null, since it is trimmed first.
        /// </summary>
        public Step Bind(string raw, bool scanned)
        {
            raw = raw.Trim();
            string qr    = null;
            string phone = null;
            if (scanned && AppQr.IsMatch(raw)) qr = raw;
            else if (scanned)                  phone = LoyaltyButton.PhoneFromQr(raw);
            else                               phone = raw;
            // Only a scan that is neither an app QR nor readable as a phone gets here, since typed
            // input always becomes the phone.
            if (qr == null && phone == null)
                return Step.Fail("Сканер прочитал «" + Clip(raw) + "».\n"
                               + "Это не QR гостя Veya.");
            var r = Send("bind", qr, phone: phone);
            if (r == null)
            {
                //
                // Без связи QR не проверить, а телефон можно сохранить в заказе:
                // бонусы по нему начислятся позже.
                //
                if (phone == null)
                    return Step.Fail("Нет связи с облаком: QR сейчас не проверить."
                                   + " Можно ввести телефон гостя: бонусы начислятся позже.");
                // Save returns null on success, or the text to show the cashier.
                var error = Save(phone);
                if (error != null) return Step.Fail(error);
                return new Step
                {
                    Done    = true,
                    Offline = true,
                    Note    = "Нет связи с облаком: телефон сохранён в заказе,"
                            + " бонусы начислятся, когда касса выйдет на связь."
                            + " Списать бонусы сейчас нельзя.",
                };
            }
            if (!r.Ok || r.Guest == null) return Step.Refused(r);
            // The phone from the cloud's guest is written to the order, not the raw input, so a
            // bound QR also leaves a phone on the order.
            var saveError = Save(r.Guest.Phone);
            if (saveError != null) return Step.Fail(saveError, r);
            _log(LogLevel.Information, string.Format(
                "veya guest bound to order {0} by {1}", Order.Number, r.Guest.Method), null);
            // An offer the cloud reports but has not applied yet is applied at once, and only when
            // no bonuses are spent. The quiet call hides a lost connection and refusals, while a
            // receipt refusal still returns an error note; either way the bind itself is reported
            // Done.
            if (Types.Offer.HasValue
                && r.Offer != null && r.Offer.Applied == 0 && r.Offer.Discount > 0 && r.Spent == 0)
            {
                var applied = ApplyOffer(r, r.Offer.Id, quiet: true);
                return new Step { Answer = applied.Answer ?? r, Note = applied.Note,
                                  Error = applied.Error,       Done = true };
            }
            return new Step { Answer = r, Done = true };
        }
        /// <summary>
        /// A guest app QR is 991 followed by exactly 16 digits, 19 characters in all, with nothing
        /// around it.
        /// </summary>
        internal static readonly Regex AppQr = new Regex("^991\\d{16}$", RegexOptions.Compiled);
        /// <summary>
        /// Saves the phone with no cloud call at all. A scanned code counts only if PhoneFromQr
        /// reads a phone from it.
        /// </summary>
        public Step SaveOffline(string raw, bool scanned)
        {
            var phone = scanned ? LoyaltyButton.PhoneFromQr(raw) : raw.Trim();
            if (phone == null) return Step.Fail("Без связи QR не проверить. Введи телефон гостя.");
            var error = Save(phone);
            if (error != null) return Step.Fail(error);
            return new Step
            {
                Done = true, Offline = true,
                Note = "Телефон сохранён в заказе. Бонусы начислятся, когда касса выйдет на связь.",
            };
        }
        /// <summary>
        /// Asks the cloud to apply an offer, by id or with none, and mirrors the amount it applied
        /// as the offer discount on the receipt; Types.Offer must have a value. With quiet set, a
        /// lost connection and refusals come back without an error and carry r or the cloud's
        /// answer.
        /// </summary>
        public Step ApplyOffer(LoyaltyOrderFlow.Answer r, Guid? offerId, bool quiet = false)
        {
            var a = Send("offer_apply", offerId: offerId);
            if (a == null)
                return quiet ? new Step { Answer = r }
                             : Step.Fail("Нет связи с облаком: скидку сейчас не поставить.", r);
            if (!a.Ok || a.Offer == null || a.Offer.Applied <= 0)
                return quiet ? new Step { Answer = a } : Step.Refused(a);
            var error = Order.ApplyBonusDiscount(Types.Offer.Value, a.Offer.Applied);
            if (error != null)
            {
                _log(LogLevel.Warning, string.Format(
                    "offer discount not applied on order {0}: {1}", Order.Number, error), null);
                // The cloud has already counted the offer as used, so it is cancelled there to
                // keep it with the guest. The cancel answer, if any, replaces the apply answer in
                // the step.
                var cancel = Send("offer_cancel");
                return Step.Fail("Скидка «" + a.Offer.Title + "» не встала: " + error + "\n"
                                 + "Она осталась у гостя.", cancel ?? a);
            }
            _log(LogLevel.Information, string.Format(
                "offer discount on order {0}: {1}", Order.Number, a.Offer.Applied), null);
            return new Step { Answer = a, Done = true };
        }
        /// <summary>
        /// Puts back on the receipt an offer discount already agreed with the cloud, using the
        /// stored amount and no cloud call.
        /// </summary>
        public Step ReapplyOffer(LoyaltyOrderFlow.OfferInfo offer)
        {
            var error = Order.ApplyBonusDiscount(Types.Offer.Value, offer.Applied);
            return error == null
                ? new Step { Note = "Скидка " + Rub(offer.Applied) + " снова в чеке.", Done = true }
                : Step.Fail("Скидку не поставить: " + error);
        }
        /// <summary>
        /// The old receipt discount comes off first, and if that fails nothing is sent; the cloud
        /// then applies the offer again and its new amount goes on the receipt.
        /// </summary>
        public Step RecalcOffer(LoyaltyOrderFlow.Answer r, LoyaltyOrderFlow.OfferInfo offer)
        {
            var error = Order.RemoveBonusDiscount(Types.Offer.Value);
            if (error != null) return Step.Fail("Скидку не снять: " + error);
            return ApplyOffer(r, offer.Id, quiet: false);
        }
        /// <summary>
        /// The receipt discount is removed before the cloud is told, so with a lost connection the
        /// receipt is still left without it and the step counts as Done.
        /// </summary>
        public Step CancelOffer(LoyaltyOrderFlow.Answer r)
        {
            var error = Order.RemoveBonusDiscount(Types.Offer.Value);
            if (error != null) return Step.Fail("Скидку не снять: " + error);
            var a = Send("offer_cancel");
            if (a == null)
                return new Step { Note = "Скидку сняли. Нет связи с облаком: скидка"
                                        + " останется у гостя, когда чек закроют.", Done = true };
            return a.Ok ? new Step { Answer = a, Done = true } : Step.Refused(a);
        }
        /// <summary>
        /// Sends a code under the given action, then applies whatever offer the cloud now holds for
        /// the order. what names the checked thing in the offline message.
        /// </summary>
        public Step WithCode(
            LoyaltyOrderFlow.Answer r, string action, string code, string what)
        {
            var a = Send(action, code: code.Trim());
            if (a == null) return Step.Fail("Нет связи с облаком: " + what + " сейчас не проверить.");
            if (!a.Ok)     return Step.Refused(a);
            // When the answer shows an offer already applied, its receipt discount is removed
            // before ApplyOffer adds the new one. A failure here stops before any apply, yet the
            // code counts as accepted, so the step is Done with an error.
            if (a.Offer != null && a.Offer.Applied > 0)
            {
                var error = Order.RemoveBonusDiscount(Types.Offer.Value);
                if (error != null)
                    return new Step { Answer = a, Note = "Код принят, но скидку не пересчитать: " + error,
                                      Error = true, Done = true };
            }
            // Errors from ApplyOffer are passed on in the note, but the step stays Done because
            // the code itself was accepted.
            var applied = ApplyOffer(a, null, quiet: false);
            _log(LogLevel.Information, string.Format("{0} on order {1}", action, Order.Number), null);
            return new Step { Answer = applied.Answer ?? a, Note = applied.Note,
                              Error = applied.Error,       Done = true };
        }
        /// <summary>
        /// Requests send_code; r goes back with the offline failure so the caller keeps its last
        /// answer.
        /// </summary>
        public Step SendCode(LoyaltyOrderFlow.Answer r)
        {
            var a = Send("send_code");
            if (a == null) return Step.Fail("Нет связи с облаком: код сейчас не отправить.", r);
            if (!a.Ok)     return Step.Refused(a);
            return new Step { Answer = a, Done = true };
        }
        /// <summary>
        /// WrongCode is set only for the cloud's code_wrong result, so the caller can tell a
        /// mistyped code from other refusals.
        /// </summary>
        public Step VerifyCode(string code)
        {
            var a = Send("verify_code", code: code.Trim());
            if (a == null) return Step.Fail("Нет связи с облаком: код сейчас не проверить.");
            if (a.Ok)      return new Step { Answer = a, Done = true };
            var step = Step.Refused(a);
            step.WrongCode = a.Code == "code_wrong";
            return step;
        }
        /// <summary>
        /// A zero or negative amount returns r untouched, with neither Done nor Error set. The
        /// receipt discount uses a.Spent, the amount the cloud actually spent, not the requested
        /// amount.
        /// </summary>
        public Step Spend(LoyaltyOrderFlow.Answer r, long amount)
        {
            if (amount <= 0) return new Step { Answer = r };
            var a = Send("spend", amount: amount);
            if (a == null) return Step.Fail("Нет связи с облаком: бонусы сейчас не списать.");
            if (!a.Ok)     return Step.Refused(a);
            var error = Order.ApplyBonusDiscount(Types.Bonus.Value, a.Spent);
            if (error != null)
            {
                _log(LogLevel.Warning, string.Format(
                    "bonus discount not applied on order {0}: {1}", Order.Number, error), null);
                // Undoes the spend in the cloud because the receipt refused the discount. The note
                // tells the cashier whether that worked, and the cancel answer replaces the spend
                // answer when there is one.
                var cancel = Send("cancel_spend");
                return Step.Fail(cancel != null && cancel.Ok
                                 ? "Скидка не встала: " + error + "\n"
                                   + "Списание отменили, бонусы у гостя."
                                 : "Скидка не встала: " + error + "\n"
                                   + "Отменить списание сейчас не вышло. Бонусы вернутся гостю"
                                   + " при закрытии или удалении чека.", cancel ?? a);
            }
            _log(LogLevel.Information, string.Format(
                "bonuses spent on order {0}: {1}", Order.Number, a.Spent), null);
            return new Step { Answer = a, Note = "Списано " + Rub(a.Spent) + ". Скидка в чеке.", Done = true };
        }
        /// <summary>
        /// Restores the bonus discount from r.Spent without asking the cloud.
        /// </summary>
        public Step ReapplySpend(LoyaltyOrderFlow.Answer r)
        {
            var error = Order.ApplyBonusDiscount(Types.Bonus.Value, r.Spent);
            return error == null
                ? new Step { Note = "Скидка " + Rub(r.Spent) + " снова в чеке.", Done = true }
                : Step.Fail("Скидку не поставить: " + error);
        }
        /// <summary>
        /// Without a bonus discount type there is nothing to take off the receipt, so only the
        /// cloud is asked to cancel.
        /// </summary>
        public Step CancelSpend(LoyaltyOrderFlow.Answer r)
        {
            if (Types.Bonus != null)
            {
                var error = Order.RemoveBonusDiscount(Types.Bonus.Value);
                if (error != null) return Step.Fail("Скидку бонусами не снять: " + error);
            }
            var a = Send("cancel_spend");
            if (a == null)
                return new Step { Note = "Скидку сняли. Нет связи с облаком: бонусы вернутся"
                                        + " гостю при закрытии чека.", Done = true };
            return a.Ok ? new Step { Answer = a, Note = "Списание отменено, бонусы вернули гостю.", Done = true }
                        : Step.Refused(a);
        }
        /// <summary>
        /// Builds the confirmation text for unbinding. Spent bonuses take priority, so an order
        /// with both spent bonuses and an applied offer mentions only the bonuses.
        /// </summary>
        public static string UnbindQuestion(LoyaltyOrderFlow.Answer r)
        {
            if (r.Spent <= 0)
            {
                if (r.Offer == null || r.Offer.Applied <= 0) return "Открепить гостя от заказа?";
                return "Открепить гостя? Скидку «" + r.Offer.Title + "» снимем, она останется у гостя.";
            }
            return "Открепить гостя? Скидку бонусами " + Rub(r.Spent) + " снимем, бонусы вернём.";
        }
        /// <summary>
        /// Removes each receipt discount that either the last answer or the receipt itself shows,
        /// then asks the cloud to unbind. The discounts stay removed if the cloud refuses or can't
        /// be reached. r.Offer?.Applied &gt; 0 is false when r.Offer is null.
        /// </summary>
        public Step Unbind(LoyaltyOrderFlow.Answer r)
        {
            var o = Types;
            if (o.Offer != null && (r.Offer?.Applied > 0 || Order.BonusDiscount(o.Offer.Value) > 0))
            {
                var error = Order.RemoveBonusDiscount(o.Offer.Value);
                if (error != null) return Step.Fail("Скидку не снять: " + error);
            }
            if (o.Bonus != null && (r.Spent > 0 || Order.BonusDiscount(o.Bonus.Value) > 0))
            {
                var error = Order.RemoveBonusDiscount(o.Bonus.Value);
                if (error != null) return Step.Fail("Скидку бонусами не снять: " + error);
            }
            var a = Send("unbind");
            if (a == null || !a.Ok)
                return Step.Fail(!string.IsNullOrEmpty(a?.Message) ? a.Message
                                 : "Нет связи с облаком: гостя сейчас не открепить. Скидку бонусами"
                                   + " сняли, бонусы вернутся при закрытии чека.");
            // The cloud has already unbound the guest, so a failure to clear the phone is only
            // logged and the step still succeeds.
            try           { Order.ClearPhone(); }
            catch (Exception ex) { _log(LogLevel.Warning, "guest phone not cleared", ex); }
            GuestChanged();
            _log(LogLevel.Information, string.Format(
                "veya guest unbound from order {0}", Order.Number), null);
            return new Step { Answer = a, Note = "Гость откреплён от заказа.", Done = true };
        }
        /// <summary>
        /// Writes the phone to the order and reports the guest change. It returns null on success;
        /// otherwise the cashier text holds the described error when GuestErrors recognises the
        /// exception, or asks for a retry.
        /// </summary>
        public string Save(string phone)
        {
            try           { Order.SavePhone(phone); }
            catch (Exception ex)
            {
                _log(LogLevel.Error, "guest phone not saved to order", ex);
                var text = GuestErrors.Describe(ex);
                return GuestErrors.IsKnown(ex)
                       ? "Не удалось сохранить гостя в заказе: " + text + "."
                       : "Не удалось сохранить гостя в заказе. Попробуй ещё раз.";
            }
            GuestChanged();
            return null;
        }
        void GuestChanged()
        {
            LoyaltyOrderFlow.GuestChanged(_guestChanged, Order.OrderId, _log);
        }
        /// <summary>
        /// The order sum sent to the cloud is SumWithoutBonus for the bonus type plus any offer
        /// discount now on the receipt, never below zero. For example, 100000 with an offer
        /// discount of 15000 gives 115000, and -500 with no offer type gives 0.
        /// </summary>
        public long OrderSum()
        {
            return Math.Max(0, Order.SumWithoutBonus(Types.Bonus)
                             + (Types.Offer.HasValue ? Order.BonusDiscount(Types.Offer.Value) : 0));
        }
        /// <summary>
        /// Makes one loyalty.order call with a 10-second timeout. With Types.Offers set, the
        /// request also carries the receipt lines, offerId and code; otherwise those three are left
        /// out. It returns null on any exception, including one from reading the sum, and on an
        /// answer marked not online.
        /// </summary>
        public LoyaltyOrderFlow.Answer Send(string action, string qr = null, string phone = null,
                                         long? amount = null, Guid? offerId = null, string code = null)
        {
            try
            {
                var sum = OrderSum();
                var req = Types.Offers
                          ? (object)new { action, iikoOrderId = Order.OrderId, orderSum = sum,
                                          qr, phone, amount, lines = Lines(), offerId, code }
                          : new { action, iikoOrderId = Order.OrderId, orderSum = sum,
                                  qr, phone, amount };
                var answer = LoyaltyOrderFlow.Answer.From(_request("loyalty.order", req, Timeout));
                //
                // Ответ без связи с облаком считается отсутствием ответа.
                //
                if (!answer.Online) return null;
                return answer;
            }
            catch (Exception ex)
            {
                _log(LogLevel.Warning, "loyalty.order " + action + " failed", ex);
                return null;
            }
        }
        //
        // Состав заказа для облака.
        //
        List<object> Lines()
        {
            try
            {
                // At most the first 300 lines are sent, each cut down to product, size, amount and
                // sum.
                return Order.Lines()
                    .Take(300)
                    .Select(l => (object)new
                    {
                        productId = l.ProductId,
                        sizeId    = l.SizeId,
                        amount    = l.Amount,
                        sum       = l.Sum,
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                // A failed read sends an empty line list instead of dropping the request.
                _log(LogLevel.Warning, "order lines not read for the offer", ex);
                return new List<object>();
            }
        }
        internal static string Rub(long kop)
        {
            return LoyaltyOrderFlow.Rub(kop);
        }
        /// <summary>
        /// Text over 40 characters keeps its first 40 and gains an ellipsis, so a 50-character scan
        /// shows 40 characters and "…".
        /// </summary>
        internal static string Clip(string text)
        {
            return text.Length > 40 ? text.Substring(0, 40) + "…" : text;
        }
        static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Result of one action for the caller. Done means the action finished, and Error means
        /// Note is a problem to show. Fail and Refused set Error without Done, Offline marks a
        /// phone saved without the cloud, and only VerifyCode sets WrongCode.
        /// </summary>
        internal sealed class Step
        {
            public LoyaltyOrderFlow.Answer Answer { get; set; }
            public string Note            { get; set; }
            public bool   Error           { get; set; }
            public bool   Done            { get; set; }
            public bool   Offline         { get; set; }
            public bool   WrongCode       { get; set; }
            public static Step Fail(string note, LoyaltyOrderFlow.Answer answer = null)
            {
                return new Step { Answer = answer, Note = note, Error = true };
            }
            /// <summary>
            /// Uses the cloud's own message as the note, or no note when that message is empty.
            /// </summary>
            public static Step Refused(LoyaltyOrderFlow.Answer answer)
            {
                return new Step
                {
                    Answer = answer,
                    Note   = NoteOf(answer),
                    Error  = true,
                };
            }
            static string NoteOf(LoyaltyOrderFlow.Answer a)
            {
                return string.IsNullOrEmpty(a.Message) ? null : a.Message;
            }
        }
    }
}
