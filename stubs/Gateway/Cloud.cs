// Stand-in for the outside gateway server, used only to run the core on this machine: the answers to the
// core's own requests (loyalty.identify, loyalty.order, refund.start, waiter.pair.start, waiter.pair.status)
// and the effect of its loyalty events, computed from data.json and kept in memory while the stub runs.
// Sums are in kopeks.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Velnoren.Gateway.Stub;

// A refusal that goes back to the core as an error response with this code.
internal sealed class CloudError : Exception
{
    public CloudError(string code, string message) : base(message) { Code = code; }

    public string Code { get; }
}

internal sealed class Cloud
{
    private sealed class OrderGuest
    {
        public JObject Guest = null!;
        public string Method = "phone";
        public long Spent;
        public string? Code;
        public JObject? Offer;
        public long OfferApplied;
    }

    private sealed class Purchase
    {
        public JObject Guest = null!;
        public long Amount, Spent, Earned;
    }

    private sealed class Pairing
    {
        public string Id = "", Code = "";
        public DateTime ExpiresAt;
        public string? Device;
    }

    private readonly object _gate = new();
    private readonly JObject _data;
    private readonly JObject _settings;
    private readonly Action<string, JToken?> _print;
    private readonly JArray _guests;
    private readonly Dictionary<Guid, OrderGuest> _orders = new();
    private readonly Dictionary<Guid, Purchase> _purchases = new();
    private readonly Dictionary<string, long> _kiosk = new();
    private readonly Dictionary<string, string> _refunds = new();
    private readonly Dictionary<string, Pairing> _pairings = new();

    public Cloud(JObject data, JObject settings, Action<string, JToken?> print)
    {
        _data = data;
        _settings = settings;
        _print = print;
        _guests = data["guests"] as JArray ?? new JArray();
        foreach (var order in data["kioskOrders"] ?? new JArray())
            _kiosk[(string)order["externalNumber"]!] = (long)order["sum"]!;
    }

    public JObject Answer(string name, JObject p)
    {
        lock (_gate)
            return name switch
            {
                "loyalty.identify" => Identify((string?)p["phone"]),
                "loyalty.order" => Order(p),
                "refund.start" => Refund(p),
                "waiter.pair.start" => PairStart((string?)p["createdBy"]),
                "waiter.pair.status" => PairStatus((string?)p["pairingId"]),
                _ => throw new CloudError("unsupported", name + ": шлюз не знает такого запроса"),
            };
    }

    // A kiosk order created from the console becomes refundable by its external number.
    public void OnSent(string name, JObject p)
    {
        lock (_gate)
            if (name == "order.create" && (string?)p["externalNumber"] is { Length: > 0 } number)
                _kiosk[number] = (long?)p["expectedTotal"] ?? 0;
    }

    public void OnEvent(string name, JObject p)
    {
        lock (_gate)
        {
            if (name == "loyalty.purchase") Purchased(p);
            else if (name == "loyalty.purchase_reverted") Reverted(p);
        }
    }

    // ---- loyalty ----

    private JObject Identify(string? raw)
    {
        var phone = Phone(raw);
        var answer = new JObject { ["online"] = true, ["provider"] = (string?)_data["provider"] ?? "inapp", ["phone"] = phone };
        if (phone == null) return answer;
        var guest = Find("phone", phone);
        answer["guest"] = guest == null
            ? new JObject { ["isNew"] = true, ["earnPercent"] = _data["newGuestEarnPercent"] }
            : new JObject { ["isNew"] = false, ["name"] = guest["name"], ["tier"] = guest["tier"], ["balance"] = Available(guest), ["earnPercent"] = guest["earnPercent"] };
        return answer;
    }

    private JObject Order(JObject p)
    {
        var id = (Guid)p["iikoOrderId"]!;
        var sum = (long?)p["orderSum"] ?? 0;
        _orders.TryGetValue(id, out var o);
        if (_settings["welcome"]?["loyaltyOrders"]?.Value<bool>() != true)
            return State(o, sum, "disabled", "Заказы гостей на этой точке выключены");
        var action = (string?)p["action"];
        if (action is not ("state" or "bind" or "unbind") && o == null)
            return State(null, sum, "no_guest", "К заказу не привязан гость");
        switch (action)
        {
            case "state":
                break;
            case "bind":
            {
                if (o != null && (o.Spent > 0 || o.OfferApplied > 0))
                    return State(o, sum, "conflict", "Сначала отмени списание и скидку текущего гостя");
                var qr = (string?)p["qr"];
                var phone = qr == null ? Phone((string?)p["phone"]) : null;
                if (qr == null && phone == null) return State(o, sum, "bad_phone", "Это не похоже на телефон");
                var guest = qr != null ? Find("qr", qr) : Find("phone", phone!) ?? NewGuest(phone!);
                if (guest == null) return State(o, sum, "not_found", "QR не найден: гость не зарегистрирован");
                var method = qr != null ? "qr" : "phone";
                o = _orders[id] = new OrderGuest { Guest = guest, Method = method, Offer = Offers().FirstOrDefault(f => f["code"] == null) };
                _print($"guest {guest["phone"]} bound to order {id} by {method}", null);
                break;
            }
            case "unbind":
                _orders.Remove(id);
                return State(null, sum);
            case "spend":
            {
                var amount = (long?)p["amount"] ?? 0;
                var cap = Spendable(o!, sum);
                if (o!.Method == "phone") return State(o, sum, "code_required", "Списание по телефону — только по коду гостя");
                if (o.Spent > 0) return State(o, sum, "conflict", "Бонусы по этому заказу уже списаны");
                if (amount <= 0 || amount > cap) return State(o, sum, "too_much", $"Можно списать до {cap / 100m:0.##} ₽");
                o.Spent = amount;
                break;
            }
            case "cancel_spend":
                o!.Spent = 0;
                break;
            case "send_code":
                o!.Code = Random.Shared.Next(1000, 10000).ToString();
                _print($"notification to guest {o.Guest["phone"]}: code {o.Code}", null);
                break;
            case "verify_code":
                if (o!.Code == null) return State(o, sum, "code_missing", "Код ещё не отправлен");
                if ((string?)p["code"] != o.Code) return State(o, sum, "code_wrong", "Код не подошёл");
                o.Method = "code";
                o.Code = null;
                break;
            case "offer_apply":
            {
                var offer = (Guid?)p["offerId"] is { } offerId ? Offers().FirstOrDefault(f => (Guid?)f["id"] == offerId) : o!.Offer;
                if (offer == null) return State(o, sum, "no_offer", "У гостя нет такой скидки");
                o!.Offer = offer;
                o.OfferApplied = Discount(offer, sum);
                if (o.OfferApplied == 0) return State(o, sum, "no_discount", "Скидка к этому чеку не подходит");
                break;
            }
            case "offer_cancel":
                o!.OfferApplied = 0;
                break;
            case "promo_code":
            case "certificate":
            {
                var code = (string?)p["code"];
                var offer = Offers().FirstOrDefault(f => (string?)f["kind"] == action && string.Equals((string?)f["code"], code, StringComparison.OrdinalIgnoreCase));
                if (offer == null) return State(o, sum, "not_found", action == "certificate" ? "Сертификат не найден" : "Промокод не найден");
                o!.Offer = offer;
                break;
            }
            default:
                return State(o, sum, "unsupported", "Действие " + action + " облаку не известно");
        }
        return State(o, sum);
    }

    private JObject State(OrderGuest? o, long sum, string? code = null, string? message = null)
    {
        var answer = new JObject { ["online"] = true, ["ok"] = code == null, ["code"] = code, ["message"] = message ?? "" };
        if (o == null) return answer;
        var g = o.Guest;
        answer["guest"] = new JObject
        {
            ["phone"] = g["phone"], ["method"] = o.Method, ["name"] = g["name"], ["balance"] = Available(g),
            ["tier"] = g["tier"], ["earnPercent"] = g["earnPercent"],
        };
        var spendable = o.Spent > 0 ? 0 : Spendable(o, sum);
        answer["spent"] = o.Spent;
        answer["spendable"] = spendable;
        answer["needsCode"] = o.Method == "phone";
        if (spendable == 0 && o.Spent == 0) answer["spendNote"] = "Бонусов для списания нет";
        if (o.Code != null) answer["hints"] = new JArray("Гостю отправлен код из 4 цифр");
        if (o.Offer != null)
        {
            var discount = Discount(o.Offer, sum);
            answer["offer"] = new JObject
            {
                ["id"] = o.Offer["id"], ["title"] = o.Offer["title"], ["discount"] = discount, ["applied"] = o.OfferApplied,
                ["note"] = discount == 0 ? "к этому чеку не подходит" : null,
                ["parts"] = new JArray(new JObject { ["title"] = o.Offer["title"], ["sum"] = o.OfferApplied > 0 ? o.OfferApplied : discount }),
            };
        }
        return answer;
    }

    // The guest's balance less the bonuses held on open orders.
    private long Available(JObject guest) =>
        (long)guest["balance"]! - _orders.Values.Where(o => o.Guest == guest).Sum(o => o.Spent);

    private long Spendable(OrderGuest o, long sum) =>
        Math.Max(0, Math.Min(Available(o.Guest), (sum - o.OfferApplied) * ((long?)_data["maxSpendPercent"] ?? 100) / 100));

    private static long Discount(JObject offer, long sum) =>
        offer["percent"] != null ? sum * (long)offer["percent"]! / 100 : Math.Min(sum, (long?)offer["amount"] ?? 0);

    private IEnumerable<JObject> Offers() => (_data["offers"] as JArray ?? new JArray()).OfType<JObject>();

    private JObject? Find(string key, string value) =>
        _guests.OfType<JObject>().FirstOrDefault(g => (string?)g[key] == value);

    private JObject NewGuest(string phone)
    {
        var guest = new JObject { ["phone"] = phone, ["name"] = null, ["tier"] = null, ["earnPercent"] = _data["newGuestEarnPercent"], ["balance"] = 0L };
        _guests.Add(guest);
        _print($"new guest {phone} registered", null);
        return guest;
    }

    // +7 for ten digits or a leading 8, otherwise 11 to 15 digits with a plus; null when it is not a phone.
    private static string? Phone(string? raw)
    {
        if (raw == null || raw.Any(c => !char.IsAsciiDigit(c) && " +-()".IndexOf(c) < 0)) return null;
        var digits = new string(raw.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 10) return "+7" + digits;
        if (digits.Length == 11 && digits[0] == '8') return "+7" + digits[1..];
        return digits.Length is >= 11 and <= 15 ? "+" + digits : null;
    }

    private void Purchased(JObject p)
    {
        var id = (Guid)p["iikoOrderId"]!;
        var phone = Phone((string?)p["phone"]) ?? (string)p["phone"]!;
        _orders.TryGetValue(id, out var o);
        var guest = o?.Guest ?? Find("phone", phone) ?? NewGuest(phone);
        var amount = (long?)p["amount"] ?? 0;
        var spent = (long?)p["discount"] ?? o?.Spent ?? 0;
        var earned = amount * ((long?)guest["earnPercent"] ?? 0) / 100;
        _orders.Remove(id);
        var before = (long)guest["balance"]!;
        guest["balance"] = before - spent + earned;
        _purchases[id] = new Purchase { Guest = guest, Amount = amount, Spent = spent, Earned = earned };
        _print($"guest {guest["phone"]}: purchase {amount}, spent {spent}, earned {earned}, balance {before} -> {guest["balance"]}", null);
    }

    private void Reverted(JObject p)
    {
        var id = (Guid)p["iikoOrderId"]!;
        if (!_purchases.TryGetValue(id, out var purchase))
        {
            // An open order deleted before it closed: its held bonuses go back to the guest.
            if (_orders.Remove(id)) _print($"order {id} deleted, held bonuses released", null);
            return;
        }
        var returned = (long?)p["returned"] ?? 0;
        var before = (long)purchase.Guest["balance"]!;
        long back;
        if (returned >= purchase.Amount || returned == 0)
        {
            back = purchase.Spent - purchase.Earned;
            _purchases.Remove(id);
        }
        else
        {
            var lost = purchase.Earned * returned / purchase.Amount;
            back = -lost;
            purchase.Earned -= lost;
            purchase.Amount -= returned;
        }
        purchase.Guest["balance"] = before + back;
        _print($"guest {purchase.Guest["phone"]}: order {id} reverted ({p["change"]}, returned {returned}), balance {before} -> {purchase.Guest["balance"]}", null);
    }

    // ---- refunds ----

    private JObject Refund(JObject p)
    {
        var number = (string?)p["externalNumber"] ?? "";
        if (!_kiosk.TryGetValue(number, out var sum)) throw new CloudError("not_found", $"Заказ {number} облаку не известен: вернуть его нельзя.");
        if (_refunds.TryGetValue(number, out var issued)) throw new CloudError("conflict", $"По заказу {number} возврат уже начат, код {issued}.");
        var code = Random.Shared.Next(100000, 1000000).ToString();
        _refunds[number] = code;
        _print($"refund of {number} ({p["writeoff"]}, cashier {p["cashierName"]}): code {code}, sum {sum}", null);
        return new JObject { ["code"] = code, ["sum"] = sum, ["expiresAt"] = Time(DateTime.UtcNow.AddMinutes((int?)_settings["refundMinutes"] ?? 30)) };
    }

    // ---- waiter pairing ----

    private JObject PairStart(string? createdBy)
    {
        string code;
        do code = Random.Shared.Next(100000, 1000000).ToString();
        while (_pairings.Values.Any(x => x.Code == code && x.ExpiresAt > DateTime.UtcNow));
        var pairing = new Pairing { Id = Guid.NewGuid().ToString("N"), Code = code, ExpiresAt = DateTime.UtcNow.AddMinutes((int?)_settings["pairMinutes"] ?? 5) };
        _pairings[pairing.Id] = pairing;
        _print($"waiter pairing {pairing.Id} by {createdBy ?? "cashier"}: code {code} (console: pair {code} <device>)", null);
        var url = ((string?)_settings["waiterUrl"] ?? "http://127.0.0.1:8790/waiter") + "?code=" + code;
        return new JObject { ["pairingId"] = pairing.Id, ["url"] = url, ["code"] = code, ["expiresAt"] = Time(pairing.ExpiresAt) };
    }

    private JObject PairStatus(string? pairingId)
    {
        if (pairingId == null || !_pairings.TryGetValue(pairingId, out var pairing))
            throw new CloudError("not_found", "Привязка не найдена");
        var status = pairing.Device != null ? "paired" : pairing.ExpiresAt <= DateTime.UtcNow ? "expired" : "waiting";
        return new JObject { ["status"] = status, ["deviceLabel"] = pairing.Device };
    }

    // The console's stand-in for the waiter's phone entering the code.
    public string Pair(string code, string? device)
    {
        lock (_gate)
        {
            var pairing = _pairings.Values.FirstOrDefault(x => x.Code == code && x.Device == null && x.ExpiresAt > DateTime.UtcNow);
            if (pairing == null) return $"no live pairing with code {code}";
            pairing.Device = device ?? "телефон официанта";
            return $"pairing {pairing.Id} linked to {pairing.Device}";
        }
    }

    private static string Time(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
