/*
 * Handles a cashier's refund click on a closed order. Only kiosk-prefixed orders go further. The
 * cashier chooses what happens to the goods, and the request goes to the gateway with a 15-second
 * limit. The returned code, sum and expiry are then shown to the cashier. A gateway refusal shows
 * the gateway's own message, and connection failures show a fixed one.
 */
using System;
using System.Globalization;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Hosting;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core.Orders
{
    // The close-order button's refund step. It only asks: the cloud gateway
    // decides whether the refund is allowed and issues a code for the guest.
    // Nothing is written on the till itself.
    internal sealed class RefundButton
    {
        public const string Caption = "Возврат киоск";

        // A stuck gateway must not stall the cashier's command.
        private static readonly TimeSpan GatewayTimeout = TimeSpan.FromSeconds(15);

        // "none" returns what came back to sale, "cafe" writes it off.
        private static readonly string[] Writeoffs = { "none", "cafe" };
        /// <summary>
        /// These are in the same order as Writeoffs, because the chosen index selects the code that
        /// is sent. The two arrays must stay aligned.
        /// </summary>
        private static readonly string[] WriteoffNames = { "Вернуть товар на склад", "Списать товар" };

        private readonly Func<string, object, TimeSpan, JObject> _request;
        private readonly Action<LogLevel, string, Exception> _log;

        // request(name, payload, timeout) asks the cloud gateway and
        // throws GatewayRequestException when the gateway refused: the
        // message is the gateway's own, already worded for the cashier.
        public RefundButton(Func<string, object, TimeSpan, JObject> request, Action<LogLevel, string, Exception> log)
        {
            _request = request;
            _log = log;
        }

        public void OnClick(ClosedOrderClick click)
        {
            // Only a kiosk-named order can be a kiosk refund.
            if (!click.ExternalNumber.StartsWith(OrderObserver.GalraraPrefix, StringComparison.Ordinal))
            {
                click.Ui.Message(Caption,
                    "Этот заказ оплачен не на киоске Galrara. Деньги возвращает кассир, как обычно.");
                return;
            }

            var choice = click.Ui.Choose("Что сделать с товаром?", WriteoffNames);
            // Cancelling the choice gives null and ends the click with nothing sent.
            if (!choice.HasValue) return;

            JObject result;
            try
            {
                var payload = new JObject
                {
                    ["iikoOrderId"] = click.OrderId,
                    ["externalNumber"] = click.ExternalNumber,
                    ["writeoff"] = Writeoffs[choice.Value]
                };
                // The cashier's name is optional.
                if (!string.IsNullOrEmpty(click.CashierName))
                    payload["cashierName"] = click.CashierName;
                result = this._request("refund.start", payload, GatewayTimeout);
            }
            catch (GatewayRequestException x)
            {
                // The refusal code goes only to the log, and the cashier sees the gateway's
                // message.
                _log(LogLevel.Information, "refund for " + click.ExternalNumber + " refused: " + x.Code, null);
                click.Ui.Message(Caption, x.Message);
                return;
            }
            catch (Exception x) when (x is System.IO.IOException || x is TimeoutException || x is OperationCanceledException)
            {
                // Only IO, timeout and cancellation errors count as an unreachable gateway. Any
                // other exception leaves OnClick to the caller.
                _log(LogLevel.Warning, "refund for " + click.ExternalNumber + ": gateway unavailable", x);
                click.Ui.Message(Caption,
                    "Шлюз Galrara не отвечает. Проверьте службу GalraraGateway на этой кассе.");
                return;
            }

            // The response must carry code, sum and expiresAt. Example: a code of 482913 is shown
            // as 482 913, and codes of any other length are shown unchanged.
            var code = (string)result["code"];
            // Six digits are shown in two groups of three.
            if (code.Length == 6) code = code.Substring(0, 3) + " " + code.Substring(3);
            // The sum arrives in minor units, so 15050 shows as 150.50, using the current
            // culture's separators.
            var sum = (long)result["sum"] / 100m;
            // expiresAt is parsed with the invariant culture, adjusted to UTC, converted to local
            // time and shown as hours and minutes.
            var expires = DateTime.Parse(
                    (string)result["expiresAt"],
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal)
                .ToLocalTime();

            _log(LogLevel.Information, "refund code issued for " + click.ExternalNumber, null);
            click.Ui.Message(Caption,
                "Код возврата для гостя: " + code + "\n" +
                "Сумма: " + sum.ToString("N2", CultureInfo.CurrentCulture) + "\n" +
                string.Format("Действует до {0:HH:mm}.\n\n", expires) +
                "Гость вводит код на киоске и получает деньги на ту же карту. Чек сторнируется сам.");
        }
    }
}
