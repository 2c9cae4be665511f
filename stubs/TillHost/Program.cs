/*
 * Stand-in for the till front program (host example). It loads the till's data from till.json
 * (or the path given as the argument) into the stand-in till, creates the loader plug-in as the
 * till program does, and then plays the cashier: each line typed is a command run on the till,
 * and what comes back (the order, the kitchen, the plug-in's answer or the error) is printed.
 * Products, sizes, payment types and buttons are named by their number in a list or a name
 * prefix; orders by their number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Host;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.TillHost;

/// <summary>
/// Main loads the data, builds the till and the loader, then reads commands until the input ends or
/// quit is typed. Run dispatches each line, and any exception a command throws is printed, so the
/// loop goes on. Arguments are read with plain int and decimal parsing, so a malformed or missing
/// argument ends only that one command. Numbers maps order numbers to ids and is filled by Show and
/// Order, so orders can still be named after they leave CurrentOrders.
/// </summary>
internal static class Program
{
    private const string Help = """
        menu                                    products, payment types, tables
        buttons | press <n> [order]             plug-in buttons; press one (on an order)
        scan <code> | card <track>              on the order on screen
        order [table]                           new order
        add <order> <product> [amount] [size] [+modifier ...]
        open [order]                            put the order on screen (none: close the screen)
        discount <order> <type> <sum>           a cashier's discount on the order
        bill <order> | pay <order> <payment> | close <order> | delete <order>
        storno <order> <payment>                storno a closed order
        stock [<product> [size] <amount|none>]  the stop list; set what is left
        kitchen <order> <status> [line]         Idle, Cooking, Processed, Served
        shift open|close | pin <pin> | orders | quit
        """;

    private static FrontData _data = null!;
    private static FrontState _till = null!;
    // Order numbers seen, so closed orders of a closed shift can still be named.
    private static readonly Dictionary<int, Guid> Numbers = new();

    private static void Main(string[] args)
    {
        var path = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "till.json");
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };
        _data = JsonSerializer.Deserialize<FrontData>(File.ReadAllText(path), options)!;
        _till = new FrontState(_data);
        Console.WriteLine($"till «{_data.TerminalName}» loaded from {path}; shift {(_till.ShiftOpen ? "open" : "closed")}");

        // A plug-in that fails to start leaves the till working without it.
        CoreLoader? loader = null;
        try { loader = new CoreLoader(); }
        catch (Exception e) { Console.WriteLine("plug-in not started: " + e); }

        Console.WriteLine(Help);
        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (words.Length == 0) continue;
            if (words[0] == "quit") break;
            try { Run(words[0], words.Skip(1).ToArray()); }
            catch (Exception e) { Console.WriteLine($"! {e.GetType().Name}: {e.Message}"); }
        }
        loader?.Dispose();
    }

    private static void Run(string command, string[] a)
    {
        switch (command)
        {
            case "help": Console.WriteLine(Help); break;
            case "menu": Menu(); break;
            case "buttons":
                var buttons = _till.Buttons;
                for (var i = 0; i < buttons.Count; i++) Console.WriteLine($"  {i + 1}. {buttons[i]}");
                break;
            case "press":
                _till.Press(Pick(_till.Buttons, a[0], b => b.Caption, "button"), a.Length > 1 ? Order(a[1]) : null);
                break;
            case "scan":
                Console.WriteLine(_till.ScanBarcode(a[0]) ? "scan taken" : "nobody took the scan");
                Show(_till.OrderOnScreen);
                break;
            case "card":
                Console.WriteLine(_till.SlideCard(string.Join(' ', a)) ? "card taken" : "nobody took the card");
                break;
            case "order": Show(_till.CreateOrder(a.Length > 0 ? int.Parse(a[0]) : null)); break;
            case "add": Add(a); break;
            case "open":
                if (a.Length == 0) _till.CloseScreen(); else _till.OpenOnScreen(Order(a[0]));
                Show(_till.OrderOnScreen);
                break;
            case "discount": Then(Order(a[0]), id => _till.AddDiscount(id, Pick(_data.DiscountTypes, a[1], t => t.Name, "discount type").Id, decimal.Parse(a[2]))); break;
            case "bill": Then(Order(a[0]), _till.Bill); break;
            case "pay": Then(Order(a[0]), id => _till.Pay(id, Payment(a[1]))); break;
            case "close": Then(Order(a[0]), id => _till.Close(id)); break;
            case "delete": Then(Order(a[0]), _till.DeleteOrder); break;
            case "storno": Show(_till.Storno(Order(a[0]), Payment(a[1]))); break;
            case "stock": Stock(a); break;
            case "kitchen":
                var order = Order(a[0]);
                _till.SetKitchenStatus(order, Enum.Parse<KitchenOrderItemProcessingStatus>(a[1], true), a.Length > 2 ? int.Parse(a[2]) - 1 : null);
                Kitchen(order);
                break;
            case "shift":
                if (a[0] == "open") _till.OpenShift(); else _till.CloseShift();
                Console.WriteLine("shift " + (_till.ShiftOpen ? "open" : "closed"));
                break;
            case "pin":
                var user = _till.LoginByPin(a[0]);
                if (!user.IsSessionOpen) _till.SetPersonalSession(true);
                Console.WriteLine($"{user.Name} logged in, personal session open");
                break;
            case "orders":
                foreach (var o in _till.CurrentOrders) Show(o.Id);
                break;
            default: Console.WriteLine("unknown command; help lists them"); break;
        }
    }

    private static void Menu()
    {
        for (var i = 0; i < _data.Products.Count; i++)
        {
            var p = _data.Products[i];
            var sizes = Sizes(p).Select(z => $"{z.Name} {p.SizePrices?.GetValueOrDefault(z.Id)}");
            Console.WriteLine($"  {i + 1}. {p.Name} ({p.Type}) {(p.ScaleId == null ? p.Price.ToString() : string.Join(", ", sizes))}"
                + (p.Barcode == null ? "" : " barcode " + p.Barcode));
        }
        Console.WriteLine("payment types: " + string.Join(", ", _data.PaymentTypes.Select((t, i) => $"{i + 1}. {t.Name}")));
        Console.WriteLine("tables: " + string.Join(", ", _data.Tables.Select(t => $"{t.Number} {t.Name}")));
    }

    private static void Add(string[] a)
    {
        var order = Order(a[0]);
        var product = Pick(_data.Products, a[1], p => p.Name, "product");
        var rest = a.Skip(2).Where(w => !w.StartsWith('+')).ToArray();
        var amount = rest.Length > 0 ? decimal.Parse(rest[0].Replace(',', '.'), CultureInfo.InvariantCulture) : 1;
        // A product with sizes is taken in its first size unless one is named.
        var size = product.ScaleId == null ? null : rest.Length > 1 ? Pick(Sizes(product), rest[1], z => z.Name, "size") : Sizes(product).First();
        var modifiers = a.Skip(2).Where(w => w.StartsWith('+')).Select(w => Pick(_data.Products, w[1..], p => p.Name, "modifier").Id).ToArray();
        _till.AddItem(order, product.Id, amount, size?.Id, modifiers);
        Show(order);
    }

    private static void Stock(string[] a)
    {
        if (a.Length > 0)
        {
            var product = Pick(_data.Products, a[0], p => p.Name, "product");
            var size = a.Length > 2 ? Pick(Sizes(product), a[1], z => z.Name, "size") : null;
            var value = a[^1];
            _till.SetStock(product.Id, size?.Id, value == "none" ? null : decimal.Parse(value.Replace(',', '.'), CultureInfo.InvariantCulture));
        }
        foreach (var (key, left) in _till.StopList)
            Console.WriteLine($"  {key.Product.Name}{(key.ProductSize == null ? "" : " " + key.ProductSize.Name)}: {left.Amount} left");
    }

    /// <summary>Runs a command on an order and shows the order after it.</summary>
    private static void Then(Guid order, Action<Guid> command)
    {
        command(order);
        Show(order);
    }

    private static void Show(Guid? orderId)
    {
        if (orderId is not { } id) { Console.WriteLine("no order on screen"); return; }
        var o = _till.FindOrder(id);
        if (o == null) { Console.WriteLine($"order {id} is not in this shift"); return; }
        Numbers[o.Number] = o.Id;
        var tables = string.Join(",", o.Tables.Select(t => t.Number));
        Console.WriteLine($"#{o.Number} {o.Status}{(tables == "" ? "" : " table " + tables)}{(string.IsNullOrEmpty(o.ExternalNumber) ? "" : " " + o.ExternalNumber)}"
            + $"{(o.StornedOrderId == null ? "" : " storno")}{(_till.OrderOnScreen == o.Id ? " [on screen]" : "")}: {o.ResultSum:0.00} of {o.FullSum:0.00}");
        var line = 0;
        foreach (var item in o.Items.Where(i => !i.Deleted))
        {
            var (name, sum, modifiers) = item switch
            {
                IOrderProductItem p => (p.Product.Name, p.ResultSum, p.AssignedModifiers),
                IOrderCompoundItem c => (c.PrimaryComponent.Product.Name, c.PrimaryComponent.ResultSum, c.CommonModifiers),
                _ => ("?", 0m, (IReadOnlyList<IOrderModifierItem>)Array.Empty<IOrderModifierItem>()),
            };
            var mods = modifiers.Where(m => !m.Deleted).Select(m => $" +{m.Product.Name}{(m.Amount == 1 ? "" : " x" + m.Amount)}{(m.ResultSum == 0 ? "" : $" {m.ResultSum:0.00}")}");
            Console.WriteLine($"  {++line}. {name}{(item.Size == null ? "" : " " + item.Size.Name)} x{item.Amount:0.###} = {sum:0.00}{string.Concat(mods)}");
        }
        foreach (var d in o.AppliedDiscounts) Console.WriteLine($"  discount {d.Discount.DiscountType.Name} -{d.DiscountSum:0.00}");
        foreach (var p in o.Payments) Console.WriteLine($"  paid {p.PaymentType.Name} {p.Sum:0.00}{(p.IsProcessed ? "" : " (not processed)")}");
    }

    private static void Kitchen(Guid orderId)
    {
        var kitchen = _till.KitchenOrders.FirstOrDefault(k => k.BaseOrderId == orderId);
        if (kitchen == null) { Console.WriteLine("no kitchen order"); return; }
        Console.WriteLine($"kitchen #{kitchen.Number} {kitchen.ProcessingStatus}");
        var line = 0;
        foreach (var item in kitchen.Items.Where(i => !i.Deleted))
        {
            var name = item is IKitchenOrderProductItem p ? p.Product.Name : ((IKitchenOrderCompoundItem)item).PrimaryComponent.Product.Name;
            Console.WriteLine($"  {++line}. {name}{(item.Size == null ? "" : " " + item.Size.Name)}: {item.ProcessingStatus}");
        }
    }

    /// <summary>An order by its number: one of this shift, or one shown before.</summary>
    private static Guid Order(string number)
    {
        foreach (var o in _till.CurrentOrders) Numbers[o.Number] = o.Id;
        return Numbers.TryGetValue(int.Parse(number), out var id) ? id : throw new ArgumentException($"no order #{number}");
    }

    private static Guid Payment(string key) => Pick(_data.PaymentTypes, key, t => t.Name, "payment type").Id;

    private static IReadOnlyList<SizeData> Sizes(ProductData product) =>
        _data.Scales.FirstOrDefault(s => s.Id == product.ScaleId)?.Sizes ?? new List<SizeData>();

    /// <summary>The entry numbered <paramref name="key"/> in the list (from 1), or the first whose name starts with it.</summary>
    private static T Pick<T>(IReadOnlyList<T> list, string key, Func<T, string> name, string what) =>
        int.TryParse(key, out var n) && n >= 1 && n <= list.Count ? list[n - 1]
            : list.FirstOrDefault(x => name(x).StartsWith(key, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"no {what} «{key}»");
}
