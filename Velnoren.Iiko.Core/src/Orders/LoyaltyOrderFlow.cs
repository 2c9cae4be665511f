/*
 * Drives the till's loyalty dialog for one order. Run asks the cloud for the order's state through
 * a LoyaltyOrderOps built for this click. If that returns null, it only offers to save the phone
 * offline; otherwise it attaches a guest when none is attached and enters a menu loop. Each menu
 * choice calls one ops method whose Step carries an optional note shown to the cashier and an
 * optional Answer that replaces the current one. The loop rebuilds its items from that Answer and
 * from the discounts actually in the cheque. Amounts travel in kopeks and become roubles only for
 * display in Rub.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Orders
{
	/// <summary>
	/// "Гость Veya" in the till: reads and attaches the loyalty guest of the open order, changes
	/// or detaches him, spends bonuses and applies offers, promocodes and gift certificates.
	/// Without a connection to the cloud the guest's phone is saved for later.
	/// </summary>
	internal sealed class LoyaltyOrderFlow
	{
		private const string Caption = "Гость Veya";
		/// <summary>
		/// Discount type ids taken from the point's settings. Offer is filled only when
		/// LoyaltyOffers is on, so without it the menu shows no offer, promocode or certificate
		/// items.
		/// </summary>
		internal sealed class Types
		{
			public Guid? Bonus { get; set; }
			public Guid? Offer { get; set; }
			public bool Offers { get; set; }

			public static Types From(WelcomeSettings s) =>
				new Types { Bonus = s.LoyaltyDiscountTypeId, Offer = s.LoyaltyOffers ? s.LoyaltyOfferDiscountTypeId : null, Offers = s.LoyaltyOffers };
		}

		/// <summary>
		/// Guest state of the order as the ops return it. Spent, Spendable and the guest's Balance
		/// are kopeks, because they are shown through Rub.
		/// </summary>
		internal sealed class Answer
		{
			public bool Online { get; set; }
			public bool Ok { get; set; }
			public string Code { get; set; }
			public string Message { get; set; } = "";
			public GuestInfo Guest { get; set; }
			public long Spent { get; set; }
			public long Spendable { get; set; }
			public string SpendNote { get; set; }
			public bool NeedsCode { get; set; }
			public OfferInfo Offer { get; set; }
			public List<string> Hints { get; set; } = new List<string>();

			/// <summary>Reads the gateway's loyalty.order reply, whose names are these properties in camelCase.</summary>
			public static Answer From(JObject reply) => reply.ToObject<Answer>(Json.Serializer);
		}

		internal sealed class OfferInfo
		{
			public Guid Id { get; set; }
			public string Title { get; set; } = "";
			public long Discount { get; set; }
			/// <summary>
			/// Applied is the offer discount already placed on the order, and Discount is what
			/// could be placed. With Applied above zero the menu offers reapply, recalculate and
			/// cancel; otherwise, with Discount above zero and nothing spent, it offers apply.
			/// </summary>
			public long Applied { get; set; }
			public string Note { get; set; }
			public List<OfferPart> Parts { get; set; } = new List<OfferPart>();
		}

		internal sealed class OfferPart
		{
			public string Title { get; set; } = "";
			public long Sum { get; set; }
		}

		internal sealed class GuestInfo
		{
			public string Phone { get; set; } = "";
			public string Method { get; set; } = "phone";
			public string Name { get; set; }
			public long Balance { get; set; }
			public string Tier { get; set; }
			public double? EarnPercent { get; set; }
		}

		private readonly Func<string, object, TimeSpan, JObject> _request;
		private readonly Action<LogLevel, string, Exception> _log;
		private readonly Action<Guid> _guestChanged;

		public LoyaltyOrderFlow(Func<string, object, TimeSpan, JObject> request, Action<LogLevel, string, Exception> log, Action<Guid> guestChanged = null)
		{
			_request = request;
			_log = log;
			_guestChanged = guestChanged;
		}

		public void Run(OrderEditClick click, Types t)
		{
			// The ops object holds the click and the types for this one run, so the flow keeps no
			// per-order state between clicks.
			var ops = new LoyaltyOrderOps(_request, _log, _guestChanged, click, t);
			var r = ops.Send("state", null);
			if (r == null) { OfflineGuest(click, ops); return; }
			// Only the "disabled" code stops here; any other failed answer still goes on to the
			// guest check.
			if (!r.Ok && r.Code == "disabled") { click.Ui.Message(Caption, r.Message); return; }
			if (r.Guest == null)
			{
				r = AskAndBind(click, ops, "Отсканируй QR из приложения гостя или введи телефон");
				if (r == null) return;
			}
			Menu(click, ops, r);
		}

		/// <summary>
		/// Caps the menu loop: after 12 choices the dialog closes even if the cashier never picked
		/// Готово.
		/// </summary>
		const int MaxSteps = 12;

		void Menu(OrderEditClick click, LoyaltyOrderOps ops, Answer r)
		{
			var t = ops.Types;
			for (var i = 0; i < MaxSteps; i++)
			{
				if (r.Guest == null) return;
				// Cheque amounts are read again on each pass and compared with Spent and Applied.
				// A mismatch adds a "put into cheque" item and a warning in the header.
				var inCheque = t.Bonus.HasValue ? click.BonusDiscount(t.Bonus.Value) : 0L;
				var offerInCheque = t.Offer.HasValue ? click.BonusDiscount(t.Offer.Value) : 0L;
				var items = new List<(string Text, string Action)>();
				var offer = t.Offer.HasValue ? r.Offer : null;
				if (offer != null && offer.Applied > 0)
				{
					if (offerInCheque != offer.Applied)
						items.Add(("Поставить скидку " + Rub(offer.Applied) + " в чек", "offer_reapply"));
					// Recalculation is offered only while no bonuses are spent.
					if (r.Spent == 0)
						items.Add(("Пересчитать скидку под чек", "offer_recalc"));
					items.Add(("Снять скидку «" + offer.Title + "»", "offer_cancel"));
				}
				else if (offer != null && offer.Discount > 0 && r.Spent == 0)
					items.Add(("Скидка «" + offer.Title + "»: −" + Rub(offer.Discount), "offer_apply"));
				if (r.Spent > 0)
				{
					if (t.Bonus.HasValue && inCheque != r.Spent)
						items.Add(("Поставить скидку " + Rub(r.Spent) + " в чек", "reapply"));
					items.Add(("Отменить списание " + Rub(r.Spent), "cancel"));
				}
				else if (t.Bonus.HasValue && r.Spendable > 0)
					items.Add((r.NeedsCode ? "Списать бонусы по коду гостя, до " + Rub(r.Spendable) : "Списать бонусы, до " + Rub(r.Spendable), "spend"));
				// Promocodes and certificates need the offer discount type and no bonus spending
				// on the order.
				if (t.Offer.HasValue && r.Spent == 0)
				{
					items.Add(("Промокод", "promo"));
					items.Add(("Подарочный сертификат", "certificate"));
				}
				items.Add(("Сменить гостя", "change"));
				items.Add(("Открепить гостя", "unbind"));
				items.Add(("Готово", "done"));
				var index = click.Ui.Choose(GuestLine(r, t, inCheque, offerInCheque), items.ConvertAll(v => v.Text));
				// A null index means the chooser was closed, which ends the dialog the same way
				// Готово does.
				if (index == null || items[index.Value].Action == "done") return;
				switch (items[index.Value].Action)
				{
					case "spend":
						if (r.NeedsCode)
						{
							r = ConfirmByCode(click, ops, r);
							// After the code step, spending goes on only if no code is needed any
							// more and the guest is no longer attached by plain phone; otherwise
							// the menu comes back with the updated answer.
							if (r.NeedsCode || r.Guest?.Method == "phone") break;
						}
						r = Spend(click, ops, r);
						break;
					// offer is non-null here, because the offer items are added only when it is.
					case "offer_apply": r = Show(click, ops.ApplyOffer(r, offer.Id), r); break;
					case "offer_reapply": r = Show(click, ops.ReapplyOffer(offer), r); break;
					case "offer_recalc": r = Show(click, ops.RecalcOffer(r, offer), r); break;
					case "offer_cancel": r = Show(click, ops.CancelOffer(r), r); break;
					case "promo": r = WithCode(click, ops, r, "promo_code", "Промокод, который назвал гость", "промокод"); break;
					case "certificate": r = WithCode(click, ops, r, "certificate", "Код с карточки сертификата, 12 знаков", "сертификат"); break;
					case "reapply": r = Show(click, ops.ReapplySpend(r), r); break;
					case "cancel": r = Show(click, ops.CancelSpend(r), r); break;
					case "change":
						var blocked = ChangeBlocked(r);
						if (blocked != null) { click.Ui.Message(Caption, blocked); break; }
						// If the cashier backs out or binding fails, the current guest answer
						// stays.
						r = AskAndBind(click, ops, "Отсканируй QR нового гостя или введи телефон") ?? r;
						break;
					case "unbind":
						if (click.Ui.Confirm(Caption, LoyaltyOrderOps.UnbindQuestion(r), "Открепить", "Отмена"))
						{
							var unbound = ops.Unbind(r);
							if (unbound.Note != null) click.Ui.Message(Caption, unbound.Note);
							// Only a finished unbind closes the dialog; otherwise the loop goes on
							// with the same answer.
							if (unbound.Done) return;
						}
						break;
				}
			}
		}

		/// <summary>
		/// Returns the reason a guest change is refused, or null when it is allowed. Bonuses spent
		/// or an offer applied belong to the current guest and must be undone first. The check
		/// reads r.Offer even when no offer type is configured.
		/// </summary>
		internal static string ChangeBlocked(Answer r)
		{
			if (r.Spent > 0) return "Сначала отмени списание: бонусы списаны с этого гостя.";
			if (r.Offer != null && r.Offer.Applied > 0) return "Сначала сними скидку: она этого гостя.";
			return null;
		}

		/// <summary>Shows the note of a step, then returns its answer, or r when it has none.</summary>
		private static Answer Show(OrderEditClick click, LoyaltyOrderOps.Step step, Answer r)
		{
			if (step.Note != null) click.Ui.Message(Caption, step.Note);
			return step.Answer ?? r;
		}

		/// <summary>Asks for a phone or QR and attaches the guest. Null: backed out or not found.</summary>
		private Answer AskAndBind(OrderEditClick click, LoyaltyOrderOps ops, string hint)
		{
			var input = click.Ui.AskGuest(Caption, hint);
			if (input == null || string.IsNullOrWhiteSpace(input.Value)) return null;
			var step = ops.Bind(input.Value, input.Scanned);
			if (step.Note != null) click.Ui.Message(Caption, step.Note);
			// The note is shown on success too. Only a finished bind yields an answer.
			return step.Done ? step.Answer : null;
		}

		/// <summary>One code: asked, sent, applied to the order, result shown. Backed out, r stays.</summary>
		private Answer WithCode(OrderEditClick click, LoyaltyOrderOps ops, Answer r, string action, string hint, string what)
		{
			var code = click.Ui.AskCode(Caption, hint);
			if (string.IsNullOrWhiteSpace(code)) return r;
			return Show(click, ops.WithCode(r, action, code, what), r);
		}

		/// <summary>
		/// Confirmation of a bonus spending by the guest's own code: 4 digits go out in a
		/// notification, the cashier asks for the code and gets five tries. Done: the
		/// guest's answer after the code was verified. Backed out or out of tries: the answer
		/// after the code was sent.
		/// </summary>
		private Answer ConfirmByCode(OrderEditClick click, LoyaltyOrderOps ops, Answer r)
		{
			var code = ops.SendCode(r);
			// If sending the code fails, its note is shown and the previous answer stays unless
			// the step brings a new one.
			if (!code.Done) return Show(click, code, r);
			var last = code.Answer;
			var hint = "Гостю пришло уведомление с кодом из 4 цифр. Введи код, который он назовёт";
			const int attempts = 5;
			for (var i = 0; i < attempts; i++)
			{
				var typed = click.Ui.AskCode(Caption, hint);
				if (typed == null) return last;
				var verified = ops.VerifyCode(typed);
				if (verified.Done) return verified.Answer;
				// Any failure other than a wrong code shows its note and ends the code step with
				// the answer from sending the code.
				if (!verified.WrongCode) return Show(click, verified, last);
				// A wrong code puts the server's note in front of the next prompt, so the cashier
				// sees why it was refused.
				hint = verified.Note + ". Введи код ещё раз";
			}
			return last;
		}

		private Answer Spend(OrderEditClick click, LoyaltyOrderOps ops, Answer r)
		{
			var amount = click.Ui.AskAmount("Списать бонусы", "Бонусов " + Rub(r.Guest.Balance) + ". Можно списать до " + Rub(r.Spendable), r.Spendable / 100m);
			if (amount == null) return r;
			// Roubles typed by the cashier become kopeks rounded away from zero: 12.345 becomes
			// 1234.5 and then 1235.
			var kop = (long)Math.Round(amount.Value * 100m, MidpointRounding.AwayFromZero);
			// Zero or negative amounts leave the answer unchanged and send nothing.
			if (kop <= 0) return r;
			return Show(click, ops.Spend(r, kop), r);
		}

		/// <summary>Reports the guest change of an order; it is a follow-up, so a failure goes only to the log.</summary>
		internal static void GuestChanged(Action<Guid> guestChanged, Guid orderId, Action<LogLevel, string, Exception> log)
		{
			// Without a callback there is nothing to report.
			if (guestChanged == null) return;
			try { guestChanged(orderId); }
			catch (Exception ex) { log(LogLevel.Warning, "guest order not reported after guest change", ex); }
		}

		private void OfflineGuest(OrderEditClick click, LoyaltyOrderOps ops)
		{
			var input = click.Ui.AskGuest(Caption, "Нет связи с облаком. Введи телефон гостя: бонусы начислятся позже");
			if (input == null || string.IsNullOrWhiteSpace(input.Value)) return;
			var saved = ops.SaveOffline(input.Value, input.Scanned);
			if (saved.Note != null) click.Ui.Message(Caption, saved.Note);
		}

		/// <summary>Guest, balance, spending, offer and hints for the menu header.</summary>
		private string GuestLine(Answer r, Types t, long inCheque, long offerInCheque)
		{
			var bonus = t.Bonus;
			var g = r.Guest;
			// The name, when present, comes before the phone, for example "Anna, +7…".
			var text = (string.IsNullOrWhiteSpace(g.Name) ? g.Phone : g.Name + ", " + g.Phone)
					+ ". Бонусов " + Rub(g.Balance) + (g.Tier != null ? ", " + g.Tier : "");
			if (r.Spent > 0)
			{
				text += ". Списано " + Rub(r.Spent);
				if (bonus.HasValue && inCheque != r.Spent) text += ", но в чеке скидки бонусами " + Rub(inCheque);
			}
			else if (!bonus.HasValue && g.Method != "phone")
				text += ". Списание не настроено: нет типа скидки в настройках точки";
			else if (r.SpendNote != null) text += ". " + r.SpendNote;
			var offer = t.Offer.HasValue ? r.Offer : null;
			if (offer != null && offer.Applied > 0)
				text += "\nСкидка «" + offer.Title + "» −" + Rub(offer.Applied) + (offerInCheque != offer.Applied ? ", но в чеке " + Rub(offerInCheque) : " в чеке");
			// The per-part breakdown appears only when the offer has more than one part and some
			// discount is applied or available.
			if (offer != null && offer.Parts.Count > 1 && (offer.Applied > 0 || offer.Discount > 0))
				foreach (var p in offer.Parts) text += "\n  " + p.Title + ": −" + Rub(p.Sum);
			else if (offer != null && offer.Discount <= 0 && offer.Note != null) text += "\nЕсть скидка «" + offer.Title + "»: " + offer.Note;
			foreach (var h in r.Hints) text += "\n" + h;
			return text;
		}

		/// <summary>Kopek to roubles for the cashier's eyes: 1 ₽, 20 ₽, 99.50 ₽.</summary>
		internal static string Rub(long kop)
		{
			var rub = kop / 100m;
			// 2000 kopeks is 20, a whole number, so "20 ₽"; 150 kopeks is 1.5, so "1.50 ₽".
			// Invariant culture keeps the dot as the separator.
			return (rub == decimal.Truncate(rub) ? rub.ToString("0", CultureInfo.InvariantCulture) : rub.ToString("0.00", CultureInfo.InvariantCulture)) + " ₽";
		}
	}
}
