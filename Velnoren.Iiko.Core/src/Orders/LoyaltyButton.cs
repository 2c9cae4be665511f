/*
 * Handles the order-screen button that puts a loyalty guest on an order. When settings turn
 * loyalty orders on, it tries to open a separate guest window over a detached order and falls back
 * to LoyaltyOrderFlow. Otherwise it asks the cashier for a phone or a scanned code, checks it with
 * loyalty.identify and saves the phone on the order. The current window's controller sits behind a
 * lock shared by the click path, the window's close callback, OnScan and CloseWindow, which can
 * run on different threads. Watch wraps an order's bonus-discount delegates so that each
 * successful change is reported, and the static Describe methods turn the identify reply into the
 * cashier's message.
 */
using System;
using System.Globalization;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Orders
{
    /// <summary>
    /// The «Гость Veya» button in the order's action panel. Asks for the
    /// guest's phone and asks the cloud who that is — before the bill is paid,
    /// so the order is counted on the guest.
    /// </summary>
    internal sealed class LoyaltyButton
    {
        public const string Caption = "Гость Veya";

        /// <summary>
        /// Time allowed for each loyalty.identify request.
        /// </summary>
        private static readonly TimeSpan GatewayTimeout = TimeSpan.FromSeconds(10);

        private readonly Func<string, object, TimeSpan, JObject> _request;
        private readonly Action<LogLevel, string, Exception> _log;
        private readonly Func<WelcomeSettings> _settings;
        private readonly Action<Guid> _guestChanged;
        private readonly Action<Guid, long> _bonusApplied;
        private readonly LoyaltyOrderFlow _flow;
        /// <summary>
        /// Given the intent handler and the close callback, returns the view; a null view means no
        /// window.
        /// </summary>
        private readonly Func<Action<GuestIntent>, Action<Exception>, IGuestView> _openWindow;
        private readonly Action<string, string> _notify;
        private readonly Action<Action> _background;
        private readonly Func<DateTime> _now;
        private readonly TimeSpan? _windowTick;
        private readonly object _windowGate = new object();

        /// <summary>
        /// Controller of the window now shown, null when there is none. It is read and written only
        /// under _windowGate.
        /// </summary>
        private GuestController _window;

        // One attempt only: once the window failed to open or died, the order
        // screens are not taken over again, and every later click goes to the
        // iiko dialogs. Written under the gate — a failing click and Shutdown
        // can run on different threads.
        private bool _windowBroken;

        public LoyaltyButton(
            Func<string, object, TimeSpan, JObject> request,
            Action<LogLevel, string, Exception> log,
            Func<WelcomeSettings> settings = null,
            Action<Guid> guestChanged = null,
            Action<Guid, long> bonusApplied = null,
            Func<Action<GuestIntent>, Action<Exception>, IGuestView> openWindow = null,
            Action<string, string> notify = null,
            Action<Action> background = null,
            Func<DateTime> now = null,
            TimeSpan? windowTick = null)
        {
            _request = request;
            _log = log;
            _settings = settings;
            _guestChanged = guestChanged;
            _bonusApplied = bonusApplied;
            _flow = new LoyaltyOrderFlow(request, log, guestChanged);
            _openWindow = openWindow;
            _notify = notify;
            _background = background;
            _now = now;
            _windowTick = windowTick;
        }

        /// <summary>
        /// Read under the gate so a controller set or cleared on another thread is seen.
        /// </summary>
        internal GuestController Window
        {
            get
            {
                lock (_windowGate)
                {
                    return _window;
                }
            }
        }

        public void OnClick(OrderEditClick click)
        {
            // Wrapped first, on every click whether the bill is closed or not, so discounts
            // applied through this click are reported.
            Watch(click);

            if (click.Closed)
            {
                // The guest is set before payment; a closed bill is left as is.
                click.Ui.Message(Caption, "Чек уже закрыт: гостя указывают до оплаты.");
                return;
            }

            // With no settings or loyalty orders off, the click takes the phone dialog below.
            var settings = _settings?.Invoke();
            if (settings?.LoyaltyOrders == true)
            {
                var types = LoyaltyOrderFlow.Types.From(settings);
                // False from the window path is not an error; the cashier's dialog flow runs
                // instead.
                if (OpenWindow(click, types))
                {
                    return;
                }

                _flow.Run(click, types);
                return;
            }

            var current = click.CurrentPhone();
            var input = click.Ui.AskGuest(
                Caption,
                current == null
                    ? "Телефон гостя или QR из приложения"
                    : "Сейчас: " + current + ". Новый телефон гостя или QR из приложения");
            // A cancelled or blank entry ends the click with nothing written.
            if (input == null || string.IsNullOrWhiteSpace(input.Value))
            {
                return;
            }

            // Scanned codes are only shown and never saved, so a scanner can be tested on a live
            // order.
            if (input.Scanned)
            {
                ShowScanned(click, input.Value);
                return;
            }

            var phone = input.Value;

            // Stays null when the request throws; null is treated below the same as offline.
            JObject result = null;
            try
            {
                result = _request("loyalty.identify", new { phone }, GatewayTimeout);
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "loyalty.identify failed", e);
            }

            // Stops only when a provider is named and it is not "inapp". A missing provider or
            // reply goes on.
            if ((string)result?["provider"] is string provider && provider != "inapp")
            {
                // Nothing is written and nothing is registered against a
                // provider that holds no guests.
                click.Ui.Message(Caption, "Бонусы Veya на этой точке не включены.");
                return;
            }

            // A guest account is found by phone, so a value that is not one
            // ("message", "12345") is declined here rather than guessed: it
            // would come back as an unknown guest and be written onto the
            // order, where the receipt would then print it to the customer.
            // Declined because the cloud is there and refused — an unreachable
            // gateway is taken and told later instead.
            if (result?["phone"]?.Type == JTokenType.Null && (bool?)result["online"] == true)
            {
                click.Ui.Message(Caption, "Это не похоже на телефон. Нужен номер вида +7 999 123-45-67.");
                return;
            }

            // The phone as the cloud returned it, otherwise what was typed.
            var phoneToSave = (string)result?["phone"] ?? phone.Trim();

            try
            {
                // A save that fails ends the click before any guest-changed notice is sent.
                click.SavePhone(phoneToSave);
            }
            catch (Exception e)
            {
                _log(LogLevel.Error, "guest phone not saved to order", e);
                click.Ui.Message(Caption, "Не удалось сохранить телефон в заказе. Попробуйте ещё раз.");
                return;
            }

            _log(LogLevel.Information, $"guest phone set on order {click.Number}", null);
            // Sent only after the phone is on the order.
            LoyaltyOrderFlow.GuestChanged(_guestChanged, click.OrderId, _log);

            click.Ui.Message(Caption, Describe(phoneToSave, result));
        }

        /// <summary>
        /// The guest's own window over the detached order, used instead of
        /// the iiko dialogs when <c>loyaltyOrders</c> is on.
        ///
        /// False when the order cannot be detached or the window cannot be
        /// opened: the cashier's dialogs come next, not an error.
        /// </summary>
        private bool OpenWindow(OrderEditClick click, LoyaltyOrderFlow.Types types)
        {
            // No window factory, or an order that cannot be detached, means the dialogs.
            if (_openWindow == null || click.Detach == null)
            {
                return false;
            }

            // Checked before detaching, so a broken window path does not detach orders for
            // nothing.
            lock (_windowGate)
            {
                if (_windowBroken)
                {
                    return false;
                }
            }

            OrderEditClick detached;
            try
            {
                detached = click.Detach();
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "guest window: order not detached, iiko dialogs instead", e);
                return false;
            }

            // The detached order reports its bonus discounts too.
            Watch(detached);

            // The controller works on the detached order, not the click's own.
            var controller = new GuestController(
                new LoyaltyOrderOps(_request, _log, _guestChanged, detached, types),
                _log,
                _background,
                _now,
                _windowTick);

            IGuestView view;
            try
            {
                // The callback is bound to this controller, so a late close from an older window
                // cannot clear a newer one.
                view = _openWindow(controller.OnIntent, error => WindowClosed(controller, error));
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "guest window not opened, iiko dialogs instead", e);
                return false;
            }

            if (view == null)
            {
                return false;
            }

            GuestController previous;
            lock (_windowGate)
            {
                // Checked again because a window failure on another thread may have set the flag
                // since the first check.
                if (_windowBroken)
                {
                    // A closed controller closes the view it is handed, so only the dialogs stay.
                    controller.Close();
                    controller.Start(view);
                    return false;
                }

                previous = _window;
                _window = controller;
            }

            // One window at a time: the previous one is closed.
            previous?.Close();

            _log(LogLevel.Information, $"guest window opened for order {click.Number}", null);
            // Registered as current before it starts.
            controller.Start(view);
            return true;
        }

        private void WindowClosed(GuestController controller, Exception error)
        {
            // The controller learns first that its window is gone.
            controller.Closed();

            lock (_windowGate)
            {
                // A window replaced earlier leaves the newer controller in place.
                if (ReferenceEquals(_window, controller))
                {
                    _window = null;
                }

                if (error != null)
                {
                    // Set only on an error and never cleared, so every later click uses the iiko
                    // dialogs; a plain close keeps the window path open.
                    _windowBroken = true;
                }
            }

            if (error == null)
            {
                return;
            }

            // A notification that fails must not take the close down with it.
            // From here the cashier's dialogs stand in.
            _log(LogLevel.Error, "guest window failed, iiko dialogs from now on", error);
            try
            {
                _notify?.Invoke("warn", $"Окно «{Caption}» закрылось с ошибкой. Нажмите «{Caption}» ещё раз — откроются обычные окна iiko.");
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "guest window failure not shown", e);
            }
        }

        /// <summary>
        /// Routes a code the scanner typed into the open guest window.
        /// False when no window is open — the code belongs to whatever the
        /// cashier has focused then.
        /// </summary>
        public bool OnScan(string text)
        {
            GuestController controller;
            lock (_windowGate)
            {
                controller = _window;
            }

            // A controller can already be closed before it is cleared from the field.
            if (controller == null || controller.IsClosed)
            {
                return false;
            }

            controller.Scan(text);
            return true;
        }

        /// <summary>
        /// The order is gone — closed or settled. The window has nothing left
        /// to present and is closed.
        /// </summary>
        public void CloseWindow()
        {
            // Taken and cleared under the gate and closed outside it. A second call finds null and
            // does nothing.
            GuestController controller;
            lock (_windowGate)
            {
                controller = _window;
                _window = null;
            }

            controller?.Close();
        }

        /// <summary>
        /// Wraps the click's bonus discount actions so that every bonus discount (not the offer's)
        /// applied or removed without an error is reported.
        /// </summary>
        private void Watch(OrderEditClick click)
        {
            if (_bonusApplied == null)
            {
                return;
            }

            // The original delegates are captured so the wrappers call through to them.
            var apply = click.ApplyBonusDiscount;
            var remove = click.RemoveBonusDiscount;
            click.ApplyBonusDiscount = (typeId, sum) =>
            {
                // Error text or null, same as the wrapped action — a discount
                // that did not apply reports nothing and does not count.
                var error = apply(typeId, sum);
                if (error == null && typeId == _settings?.Invoke()?.LoyaltyDiscountTypeId)
                {
                    Report(click.OrderId, sum);
                }

                return error;
            };
            click.RemoveBonusDiscount = typeId =>
            {
                var error = remove(typeId);
                if (error == null && typeId == _settings?.Invoke()?.LoyaltyDiscountTypeId)
                {
                    // Zero is reported for a removed discount.
                    Report(click.OrderId, 0);
                }

                return error;
            };
        }

        private void Report(Guid orderId, long sum)
        {
            try
            {
                _bonusApplied(orderId, sum);
            }
            catch (Exception e)
            {
                // The discount itself is in and stays; only the report is lost.
                _log(LogLevel.Warning, "bonus discount not remembered for the bill check", e);
            }
        }

        /// <summary>
        /// Shows who a scanned QR belongs to without saving it to the order,
        /// so neither a loyalty change nor a guest-changed event fires for it.
        /// </summary>
        private void ShowScanned(OrderEditClick click, string raw)
        {
            // The code is parsed locally first; only a recognised phone is sent to the cloud.
            var phone = PhoneFromQr(raw);
            if (phone == null)
            {
                // Only the length of the unrecognised text is logged, not its content.
                _log(LogLevel.Information, $"guest QR not recognized ({raw.Trim().Length} chars)", null);
                // The cashier sees the text trimmed and clipped to 40 characters.
                click.Ui.Message(Caption, $"Сканер прочитал «{Clip(raw.Trim())}».\nЭто не QR гостя Veya.");
                return;
            }

            JObject result = null;
            try
            {
                result = _request("loyalty.identify", new { phone }, GatewayTimeout);
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "loyalty.identify failed", e);
            }

            _log(LogLevel.Information, $"guest QR scanned on order {click.Number}, not saved to order", null);

            // The same provider check as the typed path, reached even when the request failed.
            if ((string)result?["provider"] is string provider && provider != "inapp")
            {
                click.Ui.Message(Caption, "Бонусы Veya на этой точке не включены.");
                return;
            }

            click.Ui.Message(Caption, DescribeScanned(phone, result));
        }

        /// <summary>
        /// The phone a guest's code carries, digits only — <c>+79991234567</c>.
        /// Null when the text is not one.
        /// </summary>
        internal static string PhoneFromQr(string raw)
        {
            // Examples: "9991234567" and "89991234567" both give "+79991234567", and
            // "+79991234567" stays as it is. "12345", a 16-digit string, a blank string or any
            // text with a space or a dash gives null.
            var text = raw.Trim();
            if (text.StartsWith("+", StringComparison.Ordinal))
            {
                text = text.Substring(1);
            }

            // One leading plus has already been removed. Every other character must be an ASCII
            // digit.
            foreach (var c in text)
            {
                if (c < '0' || c > '9')
                {
                    return null;
                }
            }

            if (text.Length == 10)
            {
                return "+7" + text;
            }

            if (text.Length == 11 && text[0] == '8')
            {
                return "+7" + text.Substring(1);
            }

            if (text.Length < 11 || text.Length > 15)
            {
                return null;
            }

            return "+" + text;
        }

        internal static string DescribeScanned(string phone, JObject result)
        {
            // No reply, or a reply that is not online, is reported as no connection.
            if (result == null || (bool?)result["online"] != true)
            {
                return $"QR прочитан. В заказ гость не добавлен: это проверка сканера.\n\n{phone}\nНет связи с облаком: гостя не проверить.";
            }

            // An explicit null phone means the cloud refused the number.
            if (result["phone"]?.Type == JTokenType.Null)
            {
                return $"QR прочитан. В заказ гость не добавлен: это проверка сканера.\n\n{phone}\nОблако не приняло это как телефон.";
            }

            var displayed = (string)result["phone"] ?? phone;
            var guest = result["guest"] as JObject;
            if (guest == null)
            {
                return $"QR прочитан. В заказ гость не добавлен: это проверка сканера.\n\n{displayed}";
            }

            if ((bool?)guest["isNew"] == true)
            {
                return $"QR прочитан. В заказ гость не добавлен: это проверка сканера.\n\n{displayed}\nТакого гостя ещё нет.";
            }

            var name = (string)guest["name"];
            var tier = (string)guest["tier"];
            // The balance is in hundredths: 12345 shows as "123.45", 1200 as "12", 12350 as
            // "123.5", and a missing balance as "0".
            var balance = (long?)guest["balance"] ?? 0;
            var bonus = (balance / 100m).ToString("0.##", CultureInfo.InvariantCulture);
            var who = string.IsNullOrWhiteSpace(name) ? displayed : $"{name}, {displayed}";

            return $"QR прочитан. В заказ гость не добавлен: это проверка сканера.\n\n{who}\nБонусов: {bonus}" +
                (tier == null ? "" : $"\nУровень: {tier}");
        }

        /// <summary>
        /// Keeps the first 40 characters and marks the cut with an ellipsis.
        /// </summary>
        private static string Clip(string text) =>
            text.Length > 40 ? text.Substring(0, 40) + "…" : text;

        /// <summary>
        /// Unlike DescribeScanned it does not check for a refused phone, because OnClick has
        /// already declined that case when online.
        /// </summary>
        internal static string Describe(string phone, JObject result)
        {
            if (result == null || (bool?)result["online"] != true)
            {
                return $"{phone} — сохранён в заказе. Нет связи с облаком: бонусы начислятся, когда касса выйдет на связь.";
            }

            var guest = result["guest"] as JObject;
            if (guest == null)
            {
                return $"{phone} — сохранён в заказе.";
            }

            // A missing earnPercent yields the "no tiers" wording. A value of 5.5 reads as 5.5% of
            // the bill.
            var earn = (double?)guest["earnPercent"];
            var tier = (string)guest["tier"];
            var earns = earn.HasValue
                ? $"начислим {earn.Value.ToString("0.##", CultureInfo.InvariantCulture)}% от чека"
                : "уровней нет — бонусы не начисляются";

            // A new guest is shown the earn rate but no balance or name.
            if ((bool?)guest["isNew"] == true)
            {
                return $"{phone} — новый гость. С этого заказа начнёт копить: {earns}.";
            }

            var name = (string)guest["name"];
            var balance = (long?)guest["balance"] ?? 0;
            var bonus = (balance / 100m).ToString("0.##", CultureInfo.InvariantCulture);
            var who = string.IsNullOrWhiteSpace(name) ? phone : $"{name}, {phone}";

            // The tier line is added only when the reply carries a tier.
            return $"{who}\nБонусов: {bonus}" + (tier == null ? "" : $"\nУровень: {tier}") + $"\nЗа этот заказ {earns}.";
        }
    }
}
