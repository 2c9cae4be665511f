/*
 * Adapts iikoFront's PluginContext operations and notifications to the ITill contract. It reads
 * prices, modifier schemes, tables, dictionaries, stop-list stock and the kitchen board. It writes
 * stop-list amounts, guest phones and bonus discounts, and turns order-change and past-storno
 * notifications into contract events for loyalty, receipts, guest screens and kiosk order
 * tracking. Calls to iiko members that an older iikoFront may lack sit in small NoInlining
 * methods, and callers either catch MissingMemberException or TypeLoadException around them or
 * check Capabilities() first, so a missing feature becomes a log line and an empty Disposables.
 * Order edits go either through the edit screen's operation service handed to a button or,
 * detached, through IikoWaiterTill when the order is on screen, else by rereading the order by id
 * with retries. Apart from the two price-failure log fields, every field is set once in the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Velnoren.Iiko.Core.Orders;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Waiter;
using Velnoren.Iiko.Hosting;
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// iikoFront behind the contract, and the only place iiko types appear.
    /// </summary>
    internal sealed class IikoTill : ITill
    {
        /// <summary>
        /// Sink for every log line of the class; the same delegate is handed to CashierAuth,
        /// IikoOrders, IikoWaiterTill, KioskPaymentSystem and each ResubscribingObserver created
        /// here.
        /// </summary>
        private readonly Action<LogLevel, string, Exception?> _log;
        /// <summary>
        /// Built on the first read of Orders, so the capability list given to IikoOrders is probed
        /// at that moment, not at construction.
        /// </summary>
        private readonly Lazy<ITillOrders> _orders;
        /// <summary>
        /// Holds the cashier PIN and resolves credentials through the delegates passed in the
        /// constructor; UseCashierPin feeds it and ApplyStock takes its write credentials from it.
        /// </summary>
        private readonly CashierAuth<Resto.Front.Api.Data.Security.ICredentials> _cashier;
        /// <summary>
        /// The same instance as Waiter, kept with its concrete type because EditDetached calls its
        /// OnScreen method.
        /// </summary>
        private readonly IikoWaiterTill _waiterTill;

        /// <summary>
        /// Key of the order external-data entry that holds the guest phone; GuestPhoneOf reads it,
        /// and both SavePhone paths delete an existing entry under it before adding the new one, so
        /// a save replaces rather than adds.
        /// </summary>
        internal const string GuestPhoneKey = "veya.guest.phone";

        public IikoTill(Action<LogLevel, string, Exception?> log)
        {
            _log = log;
            // CashierAuth receives its iiko calls as delegates: PIN authentication, default
            // credentials, personal-session opening, the current shift number and a UTC clock,
            // plus the log and a warning shown as a till notification.
            _cashier = new CashierAuth<Resto.Front.Api.Data.Security.ICredentials>(
                pin => PluginContext.Operations.AuthenticateByPin(pin),
                () => PluginContext.Operations.GetDefaultCredentials(),
                OpenPersonalSession,
                CurrentShift,
                () => DateTime.UtcNow,
                log,
                text => Notify("warn", text));
            // The factory captures the same log and cashier holder, so the order service and this
            // till share one set of cashier credentials.
            _orders = new Lazy<ITillOrders>(() => new IikoOrders(log, Capabilities(), _cashier));
            // IikoWaiterTill is given this till and the log; Waiter exposes it under the contract
            // interface.
            _waiterTill = new IikoWaiterTill(this, log);
            Waiter = _waiterTill;
        }

        public IWaiterTill Waiter { get; }

        /// <summary>
        /// The pairing window. The factory lives in the WPF assembly, loaded by name so that this
        /// assembly does not reference WPF.
        /// </summary>
        public IPairingView? OpenPairingView(Action renew, Action closed)
        {
            try
            {
                // The WPF assembly is resolved by display name at run time; when it is absent,
                // Assembly.Load throws and the catch below turns that into a null view.
                var assembly = Assembly.Load(new AssemblyName(PairingAssembly));
                // GetType with throwOnError true makes a missing factory type an exception instead
                // of a null handed to Activator.CreateInstance.
                var factory = (IPairingViewFactory)Activator.CreateInstance(assembly.GetType(PairingFactory, true)!)!;
                return factory.Open(renew, closed);
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "waiter pairing window unavailable, code shown as text", e);
                // Callers get null on any failure, including one thrown inside factory.Open, and
                // have to fall back to showing the code another way.
                return null;
            }
        }

        private const string PairingAssembly = "Velnoren.Iiko.Core.Wpf";
        private const string PairingFactory = "Velnoren.Iiko.Core.Wpf.PairingWindowFactory";
        private const string GuestFactory = "Velnoren.Iiko.Core.Wpf.GuestWindowFactory";

        public IGuestView? OpenGuestView(Action<GuestIntent> intent, Action<Exception?>? closed)
        {
            try
            {
                // Same assembly as the pairing window with a different factory type; any load,
                // type or Open failure ends in the catch with a null view.
                var factory = (IGuestViewFactory)Activator.CreateInstance(
                    Assembly.Load(new AssemblyName(PairingAssembly)).GetType(GuestFactory, true)!)!;
                return factory.Open(intent, closed);
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "guest window unavailable, iiko dialogs instead", e);
                return null;
            }
        }

        public IDisposable OnOrderEditScan(Func<string, bool> handler)
        {
            // Collects only the subscriptions that succeeded; barcode and card are tried
            // separately so that one missing notification does not cost the other.
            var subscriptions = new List<IDisposable>();
            try
            {
                subscriptions.Add(SubscribeBarcode(handler));
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "order edit barcode notifications are not available on this iikoFront", e);
            }

            try
            {
                subscriptions.Add(SubscribeCard(handler));
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "order edit card notifications are not available on this iikoFront", e);
            }

            // The bundle may hold two, one or no subscriptions; disposing it ends whichever were
            // made.
            return new Disposables(subscriptions.ToArray());
        }

        /// <summary>
        /// Kept out of line so that on an iikoFront without this notification the failure surfaces
        /// when this method is compiled on its first call, inside the caller's try, instead of
        /// breaking the caller itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable SubscribeBarcode(Func<string, bool> handler)
            => PluginContext.Notifications.OrderEditBarcodeScanned
                .Subscribe(x => Scanned(handler, x.Item1));

        /// <summary>
        /// Out of line for the same reason as SubscribeBarcode. A card read prefers the full track,
        /// then track 2, then track 1; a card with none of them gives null, which Scanned rejects.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable SubscribeCard(Func<string, bool> handler)
            => PluginContext.Notifications.OrderEditCardSlided
                .Subscribe(x => Scanned(handler, x.Item1?.FullCardTrack ?? x.Item1?.Track2 ?? x.Item1?.Track1));

        /// <summary>
        /// Null, empty or whitespace-only scans answer false without reaching the handler;
        /// otherwise the trimmed text goes in and the handler's answer goes back to the
        /// notification. A throwing handler is logged and answered with false, so its exception
        /// never reaches iikoFront.
        /// </summary>
        private bool Scanned(Func<string, bool> handler, string? text)
        {
            try
            {
                return !string.IsNullOrWhiteSpace(text) && handler(text.Trim());
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "order edit scan handler failed", e);
                return false;
            }
        }

        public IDisposable AddPluginsMenuButton(string caption, Action<PluginsMenuClick> onClick)
        {
            try
            {
                // Any failure while adding returns an empty Disposables, so callers can always
                // dispose the result.
                return AddMenuButton(caption, onClick);
            }
            catch (Exception e)
            {
                _log(LogLevel.Error, "plugins menu button not added", e);
                return new Disposables();
            }
        }

        /// <summary>
        /// Out of line for the missing-member reason. Each click builds a PluginsMenuClick with the
        /// current user's name and a wrapper of the click's UI.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable AddMenuButton(string caption, Action<PluginsMenuClick> onClick)
            => PluginContext.Operations.AddButtonToPluginsMenu(
                caption,
                args =>
                {
                    try
                    {
                        // A throwing onClick is logged below and kept out of iikoFront's callback.
                        onClick(new PluginsMenuClick { UserName = CurrentUserName(), Ui = new IikoUi(args.Item1) });
                    }
                    catch (Exception e)
                    {
                        _log(LogLevel.Error, "plugins menu button failed", e);
                    }
                });

        /// <summary>
        /// Only missing-API exceptions are turned into an empty subscription; any other exception
        /// from subscribing reaches the caller.
        /// </summary>
        public IDisposable OnBeforeBill(Action<TillBillEvent> handler)
        {
            try
            {
                return SubscribeBeforeBill(handler);
            }
            catch (Exception e) when (e is MissingMemberException or TypeLoadException)
            {
                _log(LogLevel.Warning, "bill notifications are not available on this iikoFront", e);
                return new Disposables();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable SubscribeBeforeBill(Action<TillBillEvent> handler)
            => PluginContext.Notifications.BeforeOrderBill
                .Subscribe(args =>
                {
                    try
                    {
                        // Item1 is the order about to be billed; a null order is ignored. The
                        // event carries per-type discount totals from DiscountsByType.
                        var order = args.Item1;
                        if (order is null)
                        {
                            return;
                        }

                        handler(new TillBillEvent
                        {
                            OrderId = order.Id,
                            Number = order.Number,
                            Discounts = DiscountsByType(order),
                        });
                    }
                    catch (Exception e)
                    {
                        // A failing handler is logged as a warning and does not stop later bill
                        // notifications.
                        _log(LogLevel.Warning, "bill check failed", e);
                    }
                });

        public void UseCashierPin(string pin)
        {
            // The PIN is stored synchronously; WarmUp then runs on the thread pool and its
            // failures are only logged, so the caller neither waits for it nor sees its errors.
            _cashier.Use(pin);
            _ = Task.Run(() =>
            {
                try { _cashier.WarmUp(); }
                catch (Exception e) { _log(LogLevel.Warning, "cashier warm-up failed", e); }
            });
        }

        /// <summary>
        /// Opens the cashier's personal session without a role first, and with the user's first role
        /// when iikoFront refuses that.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string? OpenPersonalSession(Resto.Front.Api.Data.Security.ICredentials credentials)
        {
            var operations = PluginContext.Operations;
            // GetUser resolves the user behind the credentials; the same user is passed to both
            // session attempts.
            var user = operations.GetUser(credentials);
            try
            {
                // Tried first with a null role; an ArgumentException, and only that, leads to the
                // retry with a role.
                operations.OpenPersonalSession(credentials, null!, user);
            }
            catch (ArgumentException)
            {
                var role = operations.GetUserRoles(user).FirstOrDefault();
                // Exceptions from the retry are not caught here and reach the caller;
                // FirstOrDefault gives null when the user has no roles.
                operations.OpenPersonalSession(credentials, role!, user);
            }
            // The user's name, or null when GetUser returned no user.
            return user?.Name;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object? CurrentShift()
        {
            var operations = PluginContext.Operations;
            // The first point of sale of the host terminal group stands for this terminal; without
            // one, or without a cash register on it, there is no shift to read.
            var point = operations.GetTerminalsGroupPointsOfSale(operations.GetHostTerminalsGroup()).FirstOrDefault();
            if (point?.CashRegister is null)
            {
                return null;
            }

            // The open cafe session's number, or null when no session runs on that register;
            // ProbeShift makes the same lookup but answers only whether a session exists.
            return operations.TryGetCafeSessionByCashRegister(point.CashRegister)?.Number;
        }

        public ITillOrders Orders => _orders.Value;

        public TillIdentity Identity()
        {
            var operations = PluginContext.Operations;
            var group = operations.GetHostTerminalsGroup();
            var terminal = operations.GetHostTerminal();

            // IsMainTerminal is true when the group names no main terminal at all, as well as when
            // this terminal is that main terminal.
            return new TillIdentity
            {
                TerminalGroupId = group.Id,
                TerminalId = terminal.Id,
                IsMainTerminal = group.MainTerminal is null || group.MainTerminal.Id == terminal.Id,
                FrontVersion = FrontVersion(),
            };
        }

        private string FrontVersion()
        {
            try
            {
                // Any failure, a missing method included, falls back to the placeholder version
                // with a warning.
                return ApplicationVersion();
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "front version unavailable", e);
                return "unknown";
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string? ApplicationVersion() => PluginContext.Integration.GetApplicationVersion();

        /// <summary>
        /// Probed on every call; the names checked elsewhere in this class, such as
        /// RegisterPaymentSystem, AddOrderExternalData, AddFlexibleSumDiscount and
        /// AddButtonToClosedOrderScreen, must match what Capabilities.Probe returns.
        /// </summary>
        public IReadOnlyList<string> Capabilities() => Velnoren.Iiko.Core.Till.Capabilities.Probe();

        public TillDictionaries ReadDictionaries()
        {
            var operations = PluginContext.Operations;
            var result = new TillDictionaries();

            // Payment types keep their enum kind as its name and a null name as an empty string;
            // failures in this loop and the next are not caught and reach the caller.
            foreach (var type in operations.GetPaymentTypes())
            {
                result.PaymentTypes.Add(new TillPaymentType
                {
                    Id = type.Id,
                    Name = type.Name ?? "",
                    Kind = type.Kind.ToString(),
                    Enabled = type.IsEnabled,
                });
            }

            // Order types are copied the same way, with the service type as its enum name.
            foreach (var type in operations.GetOrderTypes())
            {
                result.OrderTypes.Add(new TillOrderType
                {
                    Id = type.Id,
                    Name = type.Name ?? "",
                    ServiceType = type.OrderServiceType.ToString(),
                    Active = type.IsActive,
                });
            }

            // Removal types exist only on iikoFront that support them; absence is not an error.
            try
            {
                // Only MissingMemberException is tolerated and leaves the list empty; a
                // TypeLoadException or any other failure reaches the caller.
                result.RemovalTypes.AddRange(RemovalTypesToStorno());
            }
            catch (MissingMemberException)
            {
            }

            return result;
        }

        /// <summary>
        /// Inactive tables and tables without a restaurant section are dropped, so every returned
        /// table has a section name and id.
        /// </summary>
        public IReadOnlyList<TillTable> ReadTables()
            => PluginContext.Operations.GetTables(false)
                .Where(t => t.RestaurantSection is not null && t.IsActive)
                .Select(t => new TillTable
                {
                    Id = t.Id,
                    Number = t.Number,
                    Name = t.Name ?? "",
                    Section = t.RestaurantSection.Name,
                    SectionId = t.RestaurantSection.Id,
                })
                .ToList();

        /// <summary>
        /// Out of line so that a missing removal-types call fails inside ReadDictionaries' try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<TillRemovalType> RemovalTypesToStorno()
            => PluginContext.Operations.GetRemovalTypesToStornoPastOrderItems()
                .Select(r => new TillRemovalType
                {
                    Id = r.Id,
                    Name = r.Name ?? "",
                    Writeoff = r.WriteoffType.ToString(),
                })
                .ToList();

        /// <summary>
        /// Prices of active products through the terminal group's price category, per enabled size.
        /// A product whose price cannot be read is skipped and reported, without aborting the whole pass.
        /// </summary>
        public IReadOnlyList<TillPrice> ReadPrices(CancellationToken ct)
        {
            var operations = PluginContext.Operations;
            // One timestamp for the whole pass, so every price is asked for as of the same moment.
            var at = DateTime.Now;
            // Null when the group's category cannot be read; GetPrice then receives a null
            // category for every product.
            IPriceCategory? category = PriceCategory();

            var result = new List<TillPrice>();
            var failed = new List<Guid>();
            Exception? firstError = null;

            foreach (var product in operations.GetAllProducts())
            {
                // Checked before each product and outside the try below, so cancellation ends the
                // pass with OperationCanceledException instead of being counted as a failed
                // product.
                ct.ThrowIfCancellationRequested();
                // Only active dishes, goods and modifiers are priced; every other product type is
                // skipped without a log line.
                if (!product.IsActive || (product.Type != ProductType.Dish && product.Type != ProductType.Goods && product.Type != ProductType.Modifier))
                {
                    continue;
                }

                try
                {
                    // A product without a scale has one price, stored with a null size.
                    if (product.Scale is null)
                    {
                        Add(result, product.Id, null, operations.GetPrice(product, null, category, at));
                        continue;
                    }

                    // Sizes disabled for this product are skipped; each other size of its scale
                    // gets its own price row.
                    var disabled = new HashSet<Guid>(operations.GetDisabledSizesByProduct(product).Select(s => s.Id));
                    foreach (var size in operations.GetProductScaleSizes(product.Scale))
                    {
                        if (disabled.Contains(size.Id))
                        {
                            continue;
                        }

                        Add(result, product.Id, size.Id, operations.GetPrice(product, size, category, at));
                    }
                }
                catch (Exception e)
                {
                    // A product fails as a whole, but rows already added for its earlier sizes
                    // stay in the result; only the first exception of the pass is kept for the
                    // log.
                    failed.Add(product.Id);
                    firstError ??= e;
                }
            }

            // Called on every pass, clean passes included, so the log can report when prices
            // become readable again.
            LogPriceFailures(failed, firstError);
            return result;
        }

        /// <summary>
        /// Which modifiers a product can take, with bounds and free allowance.
        /// </summary>
        public IReadOnlyList<TillModifierScheme> ReadModifierSchemes(CancellationToken ct)
        {
            var operations = PluginContext.Operations;
            var result = new List<TillModifierScheme>();
            var unreadable = 0;
            Exception? firstError = null;

            foreach (var product in operations.GetAllProducts())
            {
                // As in ReadPrices, cancellation is checked outside the try and so is never
                // counted as an unreadable product.
                ct.ThrowIfCancellationRequested();
                // Only active dishes and goods get schemes; modifiers and other types are skipped.
                if (!product.IsActive || product.Type != ProductType.Dish && product.Type != ProductType.Goods)
                {
                    continue;
                }

                try
                {
                    var scheme = SchemeOf(product);
                    // A product with neither group nor simple modifiers is left out of the result.
                    if (scheme.Groups.Count > 0 || scheme.Simple.Count > 0)
                    {
                        result.Add(scheme);
                    }
                }
                catch (Exception e)
                {
                    // One product with an unreadable scheme must not cost the catalogue the others.
                    unreadable++;
                    firstError ??= e;
                }
            }

            if (unreadable > 0)
            {
                // One warning per pass, carrying the count and the first exception only.
                _log(LogLevel.Warning, $"till modifier schemes: {unreadable} products unreadable", firstError);
            }

            return result;
        }

        /// <summary>
        /// Out of line so that missing modifier calls fail on the first SchemeOf call, inside
        /// ReadModifierSchemes' try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TillModifierScheme SchemeOf(IProduct product)
        {
            var operations = PluginContext.Operations;
            var scheme = new TillModifierScheme { ProductId = product.Id };

            // Group modifiers: each group with its active child modifiers.
            foreach (var group in operations.GetGroupModifiers(product, null) ?? System.Array.Empty<IGroupModifier>())
            {
                // A null list from iikoFront counts as empty, and a group without a product group
                // is skipped.
                if (group?.ProductGroup is null)
                {
                    continue;
                }

                // Min, Max and Free are copied as iikoFront gives them; no bounds are checked
                // here.
                var entry = new TillModifierGroup
                {
                    GroupId = group.ProductGroup.Id,
                    Min = group.MinimumAmount,
                    Max = group.MaximumAmount,
                    Free = group.FreeOfChargeAmount,
                };
                // Null or inactive child products are skipped, but the group is kept even when
                // none of its children remain.
                foreach (var child in group.Items ?? System.Array.Empty<IChildModifier>())
                {
                    if (child?.Product is null || !child.Product.IsActive)
                    {
                        continue;
                    }

                    entry.Items.Add(new TillModifierChild
                    {
                        ProductId = child.Product.Id,
                        Min = child.MinimumAmount,
                        Max = child.MaximumAmount,
                        Default = child.DefaultAmount,
                        Free = child.FreeOfChargeAmount,
                        Independent = child.AmountIndependentOfParentAmount,
                    });
                }

                scheme.Groups.Add(entry);
            }

            // Simple (single) modifiers.
            foreach (var modifier in operations.GetSimpleModifiers(product, null) ?? System.Array.Empty<ISimpleModifier>())
            {
                // Simple modifiers follow the same rule: null or inactive products are skipped.
                if (modifier?.Product is null || !modifier.Product.IsActive)
                {
                    continue;
                }

                scheme.Simple.Add(new TillModifierChild
                {
                    ProductId = modifier.Product.Id,
                    Min = modifier.MinimumAmount,
                    Max = modifier.MaximumAmount,
                    Default = modifier.DefaultAmount,
                    Free = modifier.FreeOfChargeAmount,
                    Independent = modifier.AmountIndependentOfParentAmount,
                });
            }

            return scheme;
        }

        private IPriceCategory? PriceCategory()
        {
            try
            {
                // Any exception, not only a missing member, falls back to a null category with one
                // warning per pass.
                return HostPriceCategory();
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "till prices: price category unavailable, base price list used", e);
                return null;
            }
        }

        /// <summary>
        /// The terminal group's price category, read alone so that a missing one only falls back to the base price list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IPriceCategory? HostPriceCategory()
            => PluginContext.Operations.GetHostTerminalsGroup().PriceCategory;

        /// <summary>Logs only changes of the failing set (and repeats a failure hourly), so the price pass stays quiet.</summary>
        private void LogPriceFailures(List<Guid> failed, Exception? firstError)
        {
            // The failing set becomes one key, sorted by id so the same products read in a
            // different order compare equal; an empty set is null.
            var key = failed.Count == 0 ? null : string.Join(",", failed.OrderBy(id => id));
            var hourPassed = DateTime.UtcNow - _priceFailuresLogged > TimeSpan.FromHours(1);
            // Stays silent when the set is unchanged, unless it is non-empty and an hour has
            // passed. Example: a first pass failing A and B has key "A,B", unlike the initial
            // null, and logs; the same pair ten minutes later returns here; the same pair after an
            // hour logs again; a clean pass then has key null, differs, and logs recovery. A clean
            // first pass matches the initial null and logs nothing.
            if (key == _priceFailures && !(key is not null && hourPassed))
            {
                return;
            }

            // Stored before logging, so the next pass compares against this set and its time.
            _priceFailures = key;
            _priceFailuresLogged = DateTime.UtcNow;
            if (key is null)
            {
                _log(LogLevel.Information, "till prices: all prices readable again", null);
                return;
            }

            // The sample holds up to five ids in the order the products were read, not sorted.
            var sample = string.Join(", ", failed.Take(5));
            _log(LogLevel.Warning, $"till prices: {failed.Count} products unavailable (e.g. {sample})", firstError);
        }

        private static void Add(List<TillPrice> result, Guid productId, Guid? sizeId, decimal price)
        {
            // Non-positive prices after conversion are dropped, so a missing row may mean no price
            // or a price of zero or less.
            var money = Money.FromTill(price);
            if (money > 0)
            {
                result.Add(new TillPrice { ProductId = productId, SizeId = sizeId, Price = money });
            }
        }

        /// <summary>
        /// Key of the failing set last logged; null before any failure and after a recovery was
        /// logged.
        /// </summary>
        private string? _priceFailures;
        /// <summary>
        /// UTC time of the last price-failure log line; it starts at DateTime.MinValue, so the hour
        /// test is true on the first pass.
        /// </summary>
        private DateTime _priceFailuresLogged;

        /// <summary>
        /// Registers the kiosk payment system so the till confirms its payments through the plugin.
        /// </summary>
        public IDisposable RegisterKioskPayments()
        {
            // Without the capability nothing is registered and the caller gets an empty
            // Disposables.
            if (!Capabilities().Contains("RegisterPaymentSystem"))
            {
                _log(LogLevel.Warning, "payment systems are not available on this iikoFront", null);
                return new Disposables();
            }

            try
            {
                // The handle iikoFront returns for the registration goes back to the caller
                // unchanged.
                var registration = RegisterPaymentSystem(new KioskPaymentSystem(_log));
                // The log line lists the active payment types bound to the kiosk system's id, so a
                // missing binding is visible in the log.
                _log(LogLevel.Information, "payment system «Veya киоск» registered (veya-kiosk), payment types bound: " + BoundPaymentTypes(), null);
                return registration;
            }
            catch (Exception e)
            {
                _log(LogLevel.Error, "kiosk payment system not registered", e);
                return new Disposables();
            }
        }

        private static string BoundPaymentTypes()
        {
            // Never throws: an empty list is logged as none, and a failure as its exception type
            // name in parentheses.
            try
            {
                var types = ActivePaymentTypes();
                return types.Count == 0 ? "нет" : string.Join(", ", types.Select(t => $"«{t.Name}» {t.Id}"));
            }
            catch (Exception e)
            {
                return "? (" + e.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Out of line for the missing-member reason; looks types up by the kiosk system's id
        /// string.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IReadOnlyList<IPaymentType> ActivePaymentTypes()
            => PluginContext.Operations.GetActivePaymentTypes(KioskPaymentSystem.Key);

        /// <summary>
        /// Out of line so that a missing RegisterPaymentSystem fails inside RegisterKioskPayments'
        /// try.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static IDisposable RegisterPaymentSystem(KioskPaymentSystem system)
            => PluginContext.Operations.RegisterPaymentSystem(
                system, true, FiscalPaymentTypeGroup.Sale);

        public IDisposable AddOrderEditButton(string caption, Action<OrderEditClick> onClick)
        {
            // The guest phone lives in order external data, so without that capability the button
            // is not added at all.
            if (!Capabilities().Contains("AddOrderExternalData"))
            {
                _log(LogLevel.Warning, "order external data is not available on this iikoFront — no guest button", null);
                return new Disposables();
            }

            try
            {
                return AddEditButton(caption, onClick);
            }
            catch (Exception e)
            {
                _log(LogLevel.Error, "order edit button not added", e);
                return new Disposables();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable AddEditButton(string caption, Action<OrderEditClick> onClick)
            => PluginContext.Operations.AddButtonToOrderEditScreen(caption, args =>
            {
                try
                {
                    var order = args.Item1;
                    // The edit screen's operation service; every screen-bound edit below is
                    // submitted through it with its default credentials.
                    var ops = args.Item2;
                    onClick(new OrderEditClick
                    {
                        OrderId = order.Id,
                        Number = order.Number,
                        ExternalNumber = order.ExternalNumber ?? "",
                        Closed = order.Status == OrderStatus.Closed,
                        Ui = new IikoUi(args.Item3),
                        CurrentPhone = () => GuestPhone(Fresh(order)),
                        SavePhone = phone =>
                        {
                            // An existing phone is deleted first so the save replaces it; deletion
                            // and addition go in one session and one SubmitChanges.
                            var current = Fresh(order);
                            var session = ops.CreateEditSession();
                            if (GuestPhone(current) is not null)
                            {
                                session.DeleteOrderExternalData(GuestPhoneKey, current);
                            }

                            session.AddOrderExternalData(GuestPhoneKey, new ExternalDataItem(phone, false), current);
                            ops.SubmitChanges(session, ops.GetDefaultCredentials());
                        },
                        ClearPhone = () =>
                        {
                            var current = Fresh(order);
                            // Clearing an order that has no phone submits nothing.
                            if (GuestPhone(current) is null)
                            {
                                return;
                            }

                            var session = ops.CreateEditSession();
                            session.DeleteOrderExternalData(GuestPhoneKey, current);
                            ops.SubmitChanges(session, ops.GetDefaultCredentials());
                        },
                        SumWithoutBonus = typeId =>
                        {
                            var current = Fresh(order);
                            var resultSum = Money.FromTill(current.ResultSum);
                            // The result sum plus what this discount type already took off gives
                            // the sum before the bonus; with no type it is the plain result sum.
                            // Example: a result of 900 after 100 of type T gives FromTill(900)
                            // plus the converted 100 for T, and FromTill(900) for null.
                            return typeId is null ? resultSum : resultSum + DiscountOfType(current, typeId.Value);
                        },
                        BonusDiscount = typeId => DiscountOfType(Fresh(order), typeId),
                        ApplyBonusDiscount = (typeId, sum) => ApplyBonusDiscount(ops, Fresh(order), typeId, sum),
                        RemoveBonusDiscount = typeId => RemoveBonusDiscount(ops, Fresh(order), typeId),
                        Lines = () => TillReceipt.Sum(ReceiptItems(Fresh(order))),
                        StillOpen = () => StillOpen(order.Id),
                        // The same order without the edit screen's operation service, for use after the screen is gone.
                        Detach = () => Detached(order.Id, order.Number, order.ExternalNumber ?? ""),
                    });
                }
                catch (Exception e)
                {
                    // A failure while building the click or inside onClick is logged and kept out
                    // of iikoFront's callback.
                    _log(LogLevel.Error, "order edit button failed", e);
                }
            }, null!);

        /// <summary>
        /// The button bound to an order by its id, without the edit screen: reads go through GetOrderById
        /// and edits through <see cref="EditDetached"/>.
        /// </summary>
        private OrderEditClick Detached(Guid orderId, int number, string externalNumber)
        {
            // Detach is left unset here, and Ui is the no-screen instance because no edit screen
            // backs this click.
            return new OrderEditClick
            {
                OrderId = orderId,
                Number = number,
                ExternalNumber = externalNumber,
                Ui = NoTillUi.Instance,
                CurrentPhone = () => GuestPhone(PluginContext.Operations.GetOrderById(orderId)),
                SavePhone = phone => EditDetached(orderId, (operations, order, session) =>
                {
                    if (GuestPhone(order) is not null)
                    {
                        session.DeleteOrderExternalData(GuestPhoneKey, order);
                    }

                    session.AddOrderExternalData(GuestPhoneKey, new ExternalDataItem(phone, false), order);
                    return true;
                }),
                ClearPhone = () => EditDetached(orderId, (operations, order, session) =>
                {
                    // Returning false makes EditDetached skip SubmitChanges when there is nothing
                    // to clear.
                    if (GuestPhone(order) is null)
                    {
                        return false;
                    }

                    session.DeleteOrderExternalData(GuestPhoneKey, order);
                    return true;
                }),
                SumWithoutBonus = typeId =>
                {
                    var current = PluginContext.Operations.GetOrderById(orderId);
                    var resultSum = Money.FromTill(current.ResultSum);
                    return typeId is null ? resultSum : resultSum + DiscountOfType(current, typeId.Value);
                },
                BonusDiscount = typeId => DiscountOfType(PluginContext.Operations.GetOrderById(orderId), typeId),
                ApplyBonusDiscount = (typeId, sum) => TryEditDetached(orderId, $"bonus discount not applied to order {orderId}", (operations, order, session) =>
                {
                    // Problems with the discount type are thrown so that TryEditDetached logs them
                    // and returns GuestErrors.Describe's text, like any other failure.
                    var problem = BonusTypeProblem(operations, typeId, out var type);
                    if (problem is not null)
                    {
                        throw new InvalidOperationException(problem);
                    }

                    // Existing discounts of the same type are deleted in the same session, so
                    // applying again replaces the bonus instead of stacking it.
                    foreach (var discount in order.Discounts ?? System.Array.Empty<IDiscountItem>())
                    {
                        if (discount is not null && discount.DiscountType?.Id == typeId)
                        {
                            session.DeleteDiscount(discount, order);
                        }
                    }

                    // Money.ToTill turns the contract sum back into iikoFront's decimal before the
                    // flexible-sum discount is added.
                    AddFlexibleSum(session, Money.ToTill(sum), type!, order);
                    return true;
                }),
                RemoveBonusDiscount = typeId => TryEditDetached(orderId, $"bonus discount not removed from order {orderId}", (operations, order, session) =>
                {
                    var ours = (order.Discounts ?? System.Array.Empty<IDiscountItem>())
                        .Where(d => d is not null && d.DiscountType?.Id == typeId)
                        .ToList();
                    foreach (var discount in ours)
                    {
                        session.DeleteDiscount(discount!, order);
                    }

                    // With nothing to delete this returns false, so no empty change is submitted.
                    return ours.Count > 0;
                }),
                Lines = () => TillReceipt.Sum(ReceiptItems(PluginContext.Operations.GetOrderById(orderId))),
                StillOpen = () => StillOpen(orderId),
            };
        }

        private static bool StillOpen(Guid orderId)
        {
            var order = PluginContext.Operations.TryGetOrderById(orderId);
            // New and Bill count as open; closed, deleted and missing orders do not.
            return order is not null && order.Status is OrderStatus.New or OrderStatus.Bill;
        }

        private string? TryEditDetached(Guid orderId, string what, Func<IOperationService, IOrder, IEditSession, bool> fill)
        {
            // Returns null on success; on failure the exception is logged under what and described
            // for the guest instead of being thrown.
            try
            {
                EditDetached(orderId, fill);
                return null;
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, what, e);
                return GuestErrors.Describe(e);
            }
        }

        /// <summary>
        /// Writes one edit: through the order's screen when a cashier has it open right now, and
        /// detached otherwise.
        /// </summary>
        private void EditDetached(Guid orderId, Func<IOperationService, IOrder, IEditSession, bool> fill)
        {
            OnScreenEdit onScreen;
            try
            {
                // The waiter side is tried first: it gets up to GuestScreenWait for the order's
                // screen and runs the same fill through that screen's operation service,
                // submitting only when fill reports a change.
                onScreen = _waiterTill.OnScreen(orderId, GuestScreenWait, (order, operations) =>
                {
                    var session = operations.CreateEditSession();
                    if (fill(operations, order, session))
                    {
                        operations.SubmitChanges(session, operations.GetDefaultCredentials());
                    }
                });
            }
            catch (Exception e) when (e is NotSupportedException or OperationCanceledException)
            {
                // NotSupportedException and OperationCanceledException from OnScreen are read as
                // the order not being on screen, so the detached write below runs.
                onScreen = OnScreenEdit.NotOnScreen;
            }

            // Done means the screen path wrote the edit; TimedOut gives up with TimeoutException;
            // any other value falls through to the detached write.
            switch (onScreen)
            {
                case OnScreenEdit.Done:
                    return;
                case OnScreenEdit.TimedOut:
                    throw new TimeoutException("экран заказа не освободился");
            }

            // An order changed by someone else between the read and the save throws EntityModifiedException:
            // reread and replay, and let the last attempt's exception reach the caller.
            const int Attempts = 3;
            // Each attempt rereads the order and opens a fresh session, so fill is replayed on
            // current state. Example: attempts 1 and 2 hit the modified-entity exception and are
            // logged; on attempt 3 the filter is false and the exception propagates. Any other
            // exception leaves at once.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var operations = PluginContext.Operations;
                    var order = operations.GetOrderById(orderId);
                    var session = operations.CreateEditSession();
                    if (fill(operations, order, session))
                    {
                        operations.SubmitChanges(session, operations.GetDefaultCredentials());
                    }

                    return;
                }
                catch (Exception e) when (attempt < Attempts && e.GetType().Name == "EntityModifiedException")
                {
                    // The exception is matched by its type name, so this code needs no reference
                    // to the exception type itself.
                    _log(LogLevel.Information, $"order {orderId} changed while editing, retrying", null);
                }
            }
        }

        private static IOrder Fresh(IOrder order)
        {
            try
            {
                // On any failure to reread, the click-time snapshot is used instead.
                return PluginContext.Operations.GetOrderById(order.Id);
            }
            catch (Exception)
            {
                return order;
            }
        }

        /// <summary>
        /// Everything already discounted with one discount type, in kopecks, read through AppliedDiscounts.
        /// </summary>
        internal static long DiscountOfType(IOrder order, Guid typeId)
        {
            var sum = 0m;
            // A null list counts as empty, and entries without a matching type id are skipped.
            foreach (var discount in order.AppliedDiscounts ?? System.Array.Empty<IAppliedDiscountItem>())
            {
                if (discount?.Discount?.DiscountType?.Id == typeId)
                {
                    // Absolute values are summed, so the result is the same whether a discount sum
                    // is stored as positive or negative; FromTill converts once, on the total.
                    sum += System.Math.Abs(discount.DiscountSum);
                }
            }

            return Money.FromTill(sum);
        }

        private string ApplyBonusDiscount(IOperationService ops, IOrder order, Guid typeId, long sum)
        {
            try
            {
                // Returns null on success, the type problem unlogged, or a logged exception's
                // message.
                var problem = BonusTypeProblem(ops, typeId, out var type);
                if (problem is not null)
                {
                    return problem;
                }

                var session = ops.CreateEditSession();
                // Old discounts of the type are deleted in the same session as the new one is
                // added, so the new sum replaces them.
                foreach (var discount in order.Discounts ?? System.Array.Empty<IDiscountItem>())
                {
                    if (discount is not null && discount.DiscountType?.Id == typeId)
                    {
                        session.DeleteDiscount(discount, order);
                    }
                }

                AddFlexibleSum(session, Money.ToTill(sum), type!, order);
                ops.SubmitChanges(session, ops.GetDefaultCredentials());
                return null;
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, $"bonus discount not applied to order {order.Id}", e);
                return e.Message;
            }
        }

        /// <summary>
        /// Why this till cannot be used for the discount type, so the button can say why instead of failing silently.
        /// </summary>
        internal string? BonusTypeProblem(IOperationService ops, Guid typeId, out IDiscountType? type)
        {
            // type stays null unless every check passes.
            type = null;
            // Checks run in order: capability, existence and not deleted, active, then flexible
            // sum; the first failing check names the reason.
            if (!Capabilities().Contains("AddFlexibleSumDiscount"))
            {
                return "эта версия iikoFront не ставит скидку на сумму из плагина";
            }

            // Looks the type up by id among the discount types of the operation service passed in.
            var discountType = ops.GetDiscountTypes().FirstOrDefault(d => d.Id == typeId);
            if (discountType is null || discountType.Deleted)
            {
                return "типа скидки из настроек точки нет на кассе";
            }

            if (!discountType.IsActive)
            {
                return $"тип скидки «{discountType.Name}» выключен";
            }

            if (!discountType.DiscountByFlexibleSum)
            {
                return $"тип скидки «{discountType.Name}» не на гибкую сумму";
            }

            type = discountType;
            return null;
        }

        /// <summary>
        /// Takes <paramref name="sum"/> off the order as a flexible-sum discount of the given type.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void AddFlexibleSum(IEditSession session, decimal sum, IDiscountType type, IOrder order)
            => session.AddFlexibleSumDiscount(sum, type, order);

        private string RemoveBonusDiscount(IOperationService ops, IOrder order, Guid typeId)
        {
            try
            {
                // Gathers the type's discounts first; with none, it returns null without opening a
                // session.
                var ours = (order.Discounts ?? System.Array.Empty<IDiscountItem>())
                    .Where(d => d is not null && d.DiscountType?.Id == typeId)
                    .ToList();
                if (ours.Count == 0)
                {
                    return null;
                }

                var session = ops.CreateEditSession();
                foreach (var discount in ours)
                {
                    session.DeleteDiscount(discount, order);
                }

                // Every matching discount goes in one session and one SubmitChanges.
                ops.SubmitChanges(session, ops.GetDefaultCredentials());
                return null;
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, $"bonus discount not removed from order {order.Id}", e);
                return e.Message;
            }
        }

        /// <summary>The guest's phone from the order, when one was recorded.</summary>
        internal static string? GuestPhone(IOrder order)
        {
            try
            {
                // Any failure reading the phone, including a missing external-data call, reads as
                // no phone.
                return GuestPhoneOf(order);
            }
            catch (Exception)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string? GuestPhoneOf(IOrder order)
        {
            // Out of line so a missing external-data call fails inside its caller's try; a
            // whitespace-only value is returned as null.
            var phone = PluginContext.Operations.TryGetOrderExternalDataByKey(order, GuestPhoneKey);
            return string.IsNullOrWhiteSpace(phone) ? null : phone;
        }

        public IDisposable OnLoyaltyOrders(Action<LoyaltyOrderEvent> handler)
        {
            var subscriptions = new List<IDisposable>();

            // OrderChanged notifications for deletions and closings become loyalty events; every
            // other change is ignored.
            TrySubscribe(subscriptions, "loyalty orders", () =>
            {
                Func<System.IObservable<EntityChangedEventArgs<IOrder>>> subscribe =
                    () => PluginContext.Notifications.OrderChanged;
                return new ResubscribingObserver<EntityChangedEventArgs<IOrder>>(subscribe, args =>
                {
                    var order = args.Entity;
                    if (order is null)
                    {
                        return;
                    }

                    // Kiosk orders are recognised by the external-number prefix and are never
                    // reported with a phone.
                    var kiosk = IsVeya(order.ExternalNumber);
                    // Either a Deleted event or an order in Deleted status counts as a reversal.
                    if (args.EventType == EntityEventType.Deleted || order.Status == OrderStatus.Deleted)
                    {
                        // Removed is true only when the entity itself was removed while its status
                        // was not Deleted, which tells that case from an order merely marked
                        // deleted.
                        handler(new LoyaltyOrderEvent
                        {
                            IikoOrderId = order.Id,
                            Number = order.Number,
                            Phone = kiosk ? null : GuestPhone(order),
                            Reverted = true,
                            Change = "deleted",
                            Removed = args.EventType == EntityEventType.Deleted && order.Status != OrderStatus.Deleted,
                            Kiosk = kiosk,
                        });
                        return;
                    }

                    // Open orders are not reported, while each change notification of a closed
                    // order is, so the handler can see the same closed order more than once.
                    if (order.Status != OrderStatus.Closed)
                    {
                        return;
                    }

                    // Closed kiosk orders go out with amount and close time, without phone or
                    // discounts.
                    if (kiosk)
                    {
                        handler(new LoyaltyOrderEvent
                        {
                            IikoOrderId = order.Id,
                            Number = order.Number,
                            Amount = Money.FromTill(order.ResultSum),
                            ClosedAt = Protocol.Json.Timestamp(order.CloseTime ?? DateTime.Now),
                            Closed = true,
                            Kiosk = true,
                        });
                        return;
                    }

                    var phone = GuestPhone(order);
                    // A closed till order without a guest phone produces no loyalty event.
                    if (phone is null)
                    {
                        return;
                    }

                    // ClosedAt falls back to local now when iikoFront has no close time.
                    handler(new LoyaltyOrderEvent
                    {
                        IikoOrderId = order.Id,
                        Number = order.Number,
                        Phone = phone,
                        Amount = Money.FromTill(order.ResultSum),
                        ClosedAt = Protocol.Json.Timestamp(order.CloseTime ?? DateTime.Now),
                        Closed = true,
                        Discounts = DiscountsByType(order),
                    });
                }, _log, "loyalty orders");
            });

            TrySubscribe(subscriptions, "loyalty past storno", () =>
            {
                Func<System.IObservable<StornedPastOrderInfo>> subscribe =
                    () => PluginContext.Notifications.PastOrderStorned;
                // A past-order storno becomes a reversal for the original order id, without number
                // or phone; Returned is null when iikoFront cannot report the sum.
                return new ResubscribingObserver<StornedPastOrderInfo>(subscribe, info =>
                {
                    var orderInfo = info.PastOrderInfo;
                    if (orderInfo is null)
                    {
                        return;
                    }

                    handler(new LoyaltyOrderEvent
                    {
                        IikoOrderId = orderInfo.OrderId,
                        Reverted = true,
                        Change = "storned",
                        StornoId = info.StornoOrderInfo?.OrderId,
                        Returned = StornoReturned(info, _log),
                    });
                }, _log, "loyalty past storno");
            });

            // Either loyalty feed may be missing; the bundle holds whichever subscribed.
            return new Disposables(subscriptions.ToArray());
        }

        /// <summary>
        /// The kopecks the storno took back of the order; null when this iikoFront cannot report it.
        /// </summary>
        internal static long? StornoReturned(StornedPastOrderInfo info, Action<LogLevel, string, Exception?> log)
        {
            try
            {
                // Only missing-API exceptions become null with a warning; other failures reach the
                // notification handler.
                return ReadStornoReturned(info);
            }
            catch (Exception e) when (e is MissingMemberException or TypeLoadException)
            {
                log(LogLevel.Warning, "storno sum is not available on this iikoFront, storno taken for the whole receipt", e);
                return null;
            }
        }

        /// <summary>
        /// Out of line so that missing storno members fail inside StornoReturned's try; null items
        /// are skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static long? ReadStornoReturned(StornedPastOrderInfo info)
            => StornoSum(
                info.Items?.Where(i => i is not null).Select(i => i.SumWithDiscounts),
                info.Payment?.Sum);

        /// <summary>
        /// What the storno took back: the items' sum first, the payment's sum when the items report zero.
        /// Zero only when items were reported and summed to zero; null when nothing was reported.
        /// </summary>
        internal static long? StornoSum(IEnumerable<decimal>? itemSums, decimal? payment)
        {
            // Materialised once so the sums can be both added up and counted.
            var sums = itemSums?.ToList();
            // Example: items of -100 and -20 give 120 and return FromTill(120); items 5 and -5
            // with a payment of -30 give 0, then 30, so FromTill(30); items 5 and -5 with no
            // payment give 0; no items and no payment give null.
            var returned = sums is null ? 0m : System.Math.Abs(sums.Sum());
            if (returned != 0)
            {
                return Money.FromTill(returned);
            }

            var remaining = System.Math.Abs(payment ?? 0);
            if (remaining != 0)
            {
                return Money.FromTill(remaining);
            }

            return sums is { Count: > 0 } ? 0L : null;
        }

        /// <summary>The cashier who closed this order.</summary>
        internal static TillUser? CashierOf(IOrder order)
        {
            try
            {
                // Any failure reading the cashier gives null.
                return ReadCashier(order);
            }
            catch (Exception)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TillUser? ReadCashier(IOrder order)
        {
            var user = order.Cashier;
            // An empty id counts as no cashier.
            if (user is null || user.Id == Guid.Empty)
            {
                return null;
            }

            return new TillUser { Id = user.Id, Name = user.Name ?? "" };
        }

        public IDisposable OnReceipts(Action<TillReceipt> handler)
        {
            var subscriptions = new List<IDisposable>();

            // Every OrderChanged notification of a closed, not removed order produces a receipt,
            // so the same receipt can be sent again on later changes.
            TrySubscribe(subscriptions, "receipts", () =>
            {
                Func<System.IObservable<EntityChangedEventArgs<IOrder>>> subscribe =
                    () => PluginContext.Notifications.OrderChanged;
                return new ResubscribingObserver<EntityChangedEventArgs<IOrder>>(subscribe, args =>
                {
                    var order = args.Entity;
                    if (order is null || args.EventType == EntityEventType.Deleted || order.Status != OrderStatus.Closed)
                    {
                        return;
                    }

                    // Source is kiosk for prefixed external numbers and till otherwise; Total is
                    // the absolute result sum; StornoOf is set only when StornedOrderId names
                    // another order.
                    handler(new TillReceipt
                    {
                        IikoOrderId = order.Id,
                        Number = order.Number,
                        ClosedAt = Protocol.Json.Timestamp(order.CloseTime ?? DateTime.Now),
                        Source = IsVeya(order.ExternalNumber) ? "kiosk" : "till",
                        Phone = GuestPhone(order),
                        Lines = TillReceipt.Sum(ReceiptItems(order)),
                        Total = Money.FromTill(System.Math.Abs(order.ResultSum)),
                        StornoOf = order.StornedOrderId == order.Id ? null : order.StornedOrderId,
                        Cashier = CashierOf(order),
                    });
                }, _log, "receipts");
            });

            return new Disposables(subscriptions.ToArray());
        }

        /// <summary>One line per ordered item, modifiers folded in — a compound is folded into its primary component.</summary>
        private static IEnumerable<TillReceiptLine> ReceiptItems(IOrder order)
        {
            // Items that are neither product nor compound, deleted items and items without a
            // product are left out.
            foreach (var root in order.Items ?? System.Array.Empty<IOrderRootItem>())
            {
                switch (root)
                {
                    case IOrderProductItem item when !item.Deleted && item.Product is not null:
                    {
                        // The line sum is the item's result sum plus its non-deleted modifiers.
                        var sum = item.ResultSum + ModifiersSum(item.AssignedModifiers);
                        yield return new TillReceiptLine
                        {
                            ProductId = item.Product.Id,
                            SizeId = item.Size?.Id,
                            Amount = System.Math.Abs(item.Amount),
                            Sum = ReceiptMoney(sum),
                        };
                        break;
                    }
                    // A compound line is reported under its primary component's product, with the
                    // compound's own size.
                    case IOrderCompoundItem item when !item.Deleted && item.PrimaryComponent?.Product is { } product:
                    {
                        // The components' and the composite's own modifiers carry the whole line.
                        var sum = (item.PrimaryComponent?.ResultSum ?? 0)
                            + ModifiersSum(item.PrimaryComponent?.Modifiers)
                            + (item.SecondaryComponent?.ResultSum ?? 0)
                            + ModifiersSum(item.SecondaryComponent?.Modifiers)
                            + ModifiersSum(item.CommonModifiers);
                        yield return new TillReceiptLine
                        {
                            ProductId = product.Id,
                            SizeId = item.Size?.Id,
                            Amount = System.Math.Abs(item.Amount),
                            Sum = ReceiptMoney(sum),
                        };
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Absolute value before conversion, so negative sums appear as positive amounts.
        /// </summary>
        private static long ReceiptMoney(decimal sum) => Money.FromTill(System.Math.Abs(sum));

        public IDisposable OnGuestOrders(Func<bool> enabled, Action<TillGuestOrder> handler)
        {
            // The phone lives in order external data, so without that capability there is nothing
            // to feed.
            if (!Capabilities().Contains("AddOrderExternalData"))
            {
                _log(LogLevel.Warning, "order external data is not available on this iikoFront — no guest orders for the order card", null);
                return new Disposables();
            }

            var subscriptions = new List<IDisposable>();

            TrySubscribe(subscriptions, "guest orders", () =>
            {
                Func<System.IObservable<EntityChangedEventArgs<IOrder>>> subscribe =
                    () => PluginContext.Notifications.OrderChanged;
                return new ResubscribingObserver<EntityChangedEventArgs<IOrder>>(subscribe, args =>
                {
                    // enabled is asked on each notification, so the feed can be switched off and
                    // on without resubscribing.
                    if (!enabled())
                    {
                        return;
                    }

                    var order = args.Entity;
                    // Kiosk orders never reach the guest feed.
                    if (order is null || IsVeya(order.ExternalNumber))
                    {
                        return;
                    }

                    var removed = args.EventType == EntityEventType.Deleted;
                    // A Deleted event is reported as deleted whatever the status; GuestOrderOf may
                    // return null, and then nothing is sent.
                    var guest = GuestOrderOf(order, removed);
                    if (guest is not null)
                    {
                        handler(guest);
                    }
                }, _log, "guest orders");
            });

            TrySubscribe(subscriptions, "guest past storno", () =>
            {
                Func<System.IObservable<StornedPastOrderInfo>> subscribe =
                    () => PluginContext.Notifications.PastOrderStorned;
                return new ResubscribingObserver<StornedPastOrderInfo>(subscribe, info =>
                {
                    if (!enabled())
                    {
                        return;
                    }

                    var orderInfo = info.PastOrderInfo;
                    if (orderInfo is null)
                    {
                        return;
                    }

                    // A past storno is sent as a deletion of the original order with Storned set,
                    // without number or phone.
                    handler(new TillGuestOrder
                    {
                        IikoOrderId = orderInfo.OrderId,
                        Status = TillOrderStatus.Deleted,
                        Storned = true,
                    });
                }, _log, "guest past storno");
            });

            return new Disposables(subscriptions.ToArray());
        }

        /// <summary>
        /// The open guest orders that carry a phone.
        /// </summary>
        public IReadOnlyList<TillGuestOrder> CurrentGuestOrders()
        {
            var result = new List<TillGuestOrder>();
            if (!Capabilities().Contains("AddOrderExternalData"))
            {
                return result;
            }

            // Deleted and kiosk orders are skipped, as are null entries.
            foreach (var order in PluginContext.Operations.GetOrders(false, true))
            {
                if (order is null || IsVeya(order.ExternalNumber) || StatusOf(order.Status) == TillOrderStatus.Deleted)
                {
                    continue;
                }

                var guest = GuestOrderOf(order, false);
                // Orders without a phone are left out, including those whose phone could not be
                // read.
                if (guest?.Phone is not null)
                {
                    result.Add(guest);
                }
            }

            return result;
        }

        /// <summary>One guest order by id; null when it is gone or a kiosk order.</summary>
        public TillGuestOrder? ReadGuestOrder(Guid iikoOrderId)
        {
            if (!Capabilities().Contains("AddOrderExternalData"))
            {
                return null;
            }

            // Unlike CurrentGuestOrders, an order without a phone is still returned, with neither
            // lines nor total.
            var order = PluginContext.Operations.TryGetOrderById(iikoOrderId);
            if (order is null || IsVeya(order.ExternalNumber))
            {
                return null;
            }

            return GuestOrderOf(order, false);
        }

        private static TillGuestOrder? GuestOrderOf(IOrder order, bool removed)
        {
            // A removed order is reported as deleted whatever its status says.
            var status = removed ? TillOrderStatus.Deleted : StatusOf(order.Status);

            string? phone;
            try
            {
                // Unlike GuestPhone, a read failure is seen here, so it can be treated by status.
                phone = GuestPhoneOf(order);
            }
            catch (Exception)
            {
                // A deleted order is still reported without its phone; any other order is skipped.
                if (status != TillOrderStatus.Deleted)
                {
                    return null;
                }

                phone = null;
            }

            // ClosedAt is converted to UTC; StornoCopy marks an order whose StornedOrderId names a
            // different order.
            var guest = new TillGuestOrder
            {
                IikoOrderId = order.Id,
                Number = order.Number,
                ExternalNumber = order.ExternalNumber ?? "",
                Phone = phone,
                Status = status,
                ClosedAt = order.CloseTime?.ToUniversalTime(),
                StornoCopy = order.StornedOrderId is not null && order.StornedOrderId != order.Id,
            };
            // Lines and Total are filled only for orders with a phone.
            if (phone is null)
            {
                return guest;
            }

            guest.Lines = GuestLines(order).ToList();
            guest.Total = Money.FromTill(order.ResultSum);
            return guest;
        }

        /// <summary>
        /// Lines for the guest, not the receipt: with the item's name and size.
        /// </summary>
        internal static IEnumerable<TillGuestLine> GuestLines(IOrder order)
        {
            foreach (var root in order.Items ?? System.Array.Empty<IOrderRootItem>())
            {
                switch (root)
                {
                    // Only positive amounts are shown, unlike receipts, which use absolute values;
                    // the sum is the item plus its non-deleted modifiers, without absolute value.
                    case IOrderProductItem item when !item.Deleted && item.Product is not null && item.Amount > 0:
                    {
                        yield return new TillGuestLine
                        {
                            ProductId = item.Product.Id,
                            SizeId = item.Size?.Id,
                            Name = ItemName(item.ProductCustomName, item.Product.Name),
                            Size = SizeName(item.Size),
                            Amount = item.Amount,
                            Sum = Money.FromTill(item.ResultSum + ModifiersSum(item.AssignedModifiers)),
                        };
                        break;
                    }
                    case IOrderCompoundItem item when !item.Deleted && item.PrimaryComponent?.Product is not null:
                    {
                        var primary = item.PrimaryComponent;
                        // A compound with an amount of zero or less is skipped; continue moves on
                        // to the next root item.
                        if (item.Amount <= 0)
                        {
                            continue;
                        }

                        // The components' and the composite's own modifiers carry the whole line.
                        var secondary = item.SecondaryComponent;
                        // The secondary component is optional and adds nothing when absent.
                        var sum = primary.ResultSum + ModifiersSum(primary.Modifiers) + ModifiersSum(item.CommonModifiers)
                            + (secondary is null ? 0 : secondary.ResultSum + ModifiersSum(secondary.Modifiers));
                        yield return new TillGuestLine
                        {
                            ProductId = primary.Product.Id,
                            SizeId = item.Size?.Id,
                            Name = ItemName(primary.ProductCustomName, primary.Product.Name),
                            Size = SizeName(item.Size),
                            Amount = item.Amount,
                            Sum = Money.FromTill(sum),
                        };
                        break;
                    }
                }
            }
        }

        private static decimal ModifiersSum(IReadOnlyList<IOrderModifierItem>? modifiers)
        {
            decimal sum = 0;
            // A null list sums to zero, and deleted modifiers are ignored.
            foreach (var modifier in modifiers ?? System.Array.Empty<IOrderModifierItem>())
            {
                if (modifier is not null && !modifier.Deleted)
                {
                    sum += modifier.ResultSum;
                }
            }

            return sum;
        }

        /// <summary>The custom name for the line first, the catalogue name otherwise.</summary>
        private static string ItemName(string? custom, string? name)
            => string.IsNullOrWhiteSpace(custom) ? (name ?? "").Trim() : custom!.Trim();

        /// <summary>
        /// Blank size names become null, so the guest line shows no size; other names are trimmed.
        /// </summary>
        private static string? SizeName(Resto.Front.Api.Data.Assortment.IProductSize? size)
            => size is not null && !string.IsNullOrWhiteSpace(size.Name) ? size.Name!.Trim() : null;

        /// <summary>
        /// Everything discounted on the order, per discount type (<see cref="TillBillEvent.Discounts"/>), read
        /// through AppliedDiscounts. A read that iikoFront cannot answer is an empty dictionary.
        /// </summary>
        internal static Dictionary<Guid, long> DiscountsByType(IOrder order)
        {
            var result = new Dictionary<Guid, long>();
            try
            {
                // Applied discounts without a type id are skipped, and sums of one type add up as
                // absolute values. Example: two applied discounts of type T with -50 and 30 give
                // FromTill(50) plus FromTill(30) under T.
                foreach (var applied in order.AppliedDiscounts ?? System.Array.Empty<IAppliedDiscountItem>())
                {
                    if (applied?.Discount?.DiscountType?.Id is not { } typeId)
                    {
                        continue;
                    }

                    result[typeId] = (result.TryGetValue(typeId, out var current) ? current : 0)
                        + Money.FromTill(System.Math.Abs(applied.DiscountSum));
                }
            }
            catch (Exception)
            {
                // Reported without discounts.
            }

            return result;
        }

        public IDisposable AddClosedOrderButton(string caption, Action<ClosedOrderClick> onClick)
        {
            // Without the capability no button is added and an empty Disposables is returned.
            if (!Capabilities().Contains("AddButtonToClosedOrderScreen"))
            {
                _log(LogLevel.Warning, "closed order button is not available on this iikoFront", null);
                return new Disposables();
            }

            return AddButton(caption, onClick);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable AddButton(string caption, Action<ClosedOrderClick> onClick)
            => PluginContext.Operations.AddButtonToClosedOrderScreen(caption, args =>
            {
                try
                {
                    // Item2 is the closed order and Item1 its UI; CashierName is the user logged
                    // in now, not the order's cashier.
                    onClick(new ClosedOrderClick
                    {
                        OrderId = args.Item2.Id,
                        ExternalNumber = args.Item2.ExternalNumber ?? "",
                        CashierName = CurrentUserName(),
                        Ui = new IikoUi(args.Item1),
                    });
                }
                catch (Exception e)
                {
                    _log(LogLevel.Error, "closed order button failed", e);
                }
            }, null!);

        private string CurrentUserName()
        {
            try
            {
                // No current user, or any failure reading one, gives an empty name.
                return PluginContext.Operations.GetCurrentUser()?.Name ?? "";
            }
            catch (Exception e)
            {
                _log(LogLevel.Warning, "current user unavailable", e);
                return "";
            }
        }

        /// <summary>
        /// Negative remaining amounts are reported as zero.
        /// </summary>
        private static decimal StopAmount(decimal amount) => amount < 0 ? 0 : amount;

        /// <summary>
        /// Upper bound for amounts written by ApplyStock; larger targets are cut to it.
        /// </summary>
        private const decimal MaxAmount = 999999.999m;

        public IReadOnlyList<StockItem> ReadStock()
        {
            // One item per stop-list entry, keyed by product and optional size; OperationAt is
            // null when iikoFront has no time for the entry.
            return PluginContext.Operations.GetStopListProductsRemainingAmounts()
                .Select(kv => new StockItem
                {
                    ProductId = kv.Key.Product.Id,
                    SizeId = kv.Key.ProductSize?.Id,
                    Amount = StopAmount(kv.Value.Item1),
                    OperationAt = kv.Value.Item2 is { } when
                        ? Protocol.Json.Timestamp(when)
                        : null,
                })
                .ToArray();
        }

        /// <summary>
        /// The live kitchen. A hosting without the kitchen orders call answers with
        /// <see cref="TillApiMissingException"/>.
        /// </summary>
        public KitchenBoard ReadKitchen()
        {
            try
            {
                // KitchenOrders sets complete, and the board is built with it and local now.
                return KitchenBoard.From(KitchenOrders(out var complete), DateTime.Now, complete);
            }
            catch (Exception e) when (e is MissingMemberException or TypeLoadException)
            {
                // A missing kitchen API becomes TillApiMissingException, so callers handle one
                // exception type; other failures pass unchanged.
                throw new TillApiMissingException("kitchen orders are not available on this iikoFront", e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<TillKitchenOrder> KitchenOrders(out bool complete)
        {
            // Starts true and is cleared by any line whose product or amount cannot be read.
            complete = true;
            var result = new List<TillKitchenOrder>();
            foreach (var order in PluginContext.Operations.GetKitchenOrders(false))
            {
                // Null orders and orders whose base order id is in StornedKitchen are left off the
                // board.
                if (order is null || StornedKitchen.Contains(order.BaseOrderId))
                {
                    continue;
                }

                var tile = new TillKitchenOrder
                {
                    BaseOrderId = order.BaseOrderId,
                    Number = order.Number,
                    Status = KitchenStatusOf(order.ProcessingStatus),
                };
                foreach (var line in order.Items ?? System.Array.Empty<IKitchenOrderCookingItem>())
                {
                    if (line is null)
                    {
                        continue;
                    }

                    // Status, deletion and serve time are read before the try, so a line that
                    // fails later still carries them.
                    var item = new TillKitchenItem
                    {
                        Status = KitchenItemStatusOf(line.ProcessingStatus),
                        Deleted = line.Deleted,
                        ServedAt = line.ServeTime,
                    };
                    try
                    {
                        item.SizeId = line.Size?.Id;
                        // A product line takes its product and amount; a line of any other type
                        // keeps only status, size and serve time.
                        if (line is IKitchenOrderProductItem product)
                        {
                            item.ProductId = product.Product?.Id;
                            item.Amount = product.Amount;
                        }
                        else if (line is IKitchenOrderCompoundItem compound)
                        {
                            // A compound's amount is its components' together.
                            item.ProductId = compound.PrimaryComponent?.Product?.Id;
                            item.Amount = (compound.PrimaryComponent?.Amount ?? 0)
                                + (compound.SecondaryComponent?.Amount ?? 0);
                        }
                    }
                    catch (Exception)
                    {
                        // The line stays, unnamed, and the board is marked incomplete.
                        complete = false;
                    }

                    // Every non-null line is added, read fully or not.
                    tile.Items.Add(item);
                }

                result.Add(tile);
            }

            return result;
        }

        /// <summary>
        /// Mapped by enum name through TillKitchenStatuses.FromIiko, so the mapping does not depend
        /// on iikoFront's numeric enum values.
        /// </summary>
        private static TillKitchenStatus KitchenStatusOf(KitchenOrderProcessingStatus status)
            => TillKitchenStatuses.FromIiko(status.ToString());

        /// <summary>
        /// Idle, Processed and Served map one to one; every other status counts as cooking.
        /// </summary>
        private static TillKitchenItemStatus KitchenItemStatusOf(KitchenOrderItemProcessingStatus status)
            => status switch
            {
                KitchenOrderItemProcessingStatus.Idle => TillKitchenItemStatus.Idle,
                KitchenOrderItemProcessingStatus.Processed => TillKitchenItemStatus.Processed,
                KitchenOrderItemProcessingStatus.Served => TillKitchenItemStatus.Served,
                _ => TillKitchenItemStatus.Cooking,
            };

        /// <summary>
        /// Fires on every change of the stop list, this terminal's own saves included.
        /// Resubscribing, so the stop list does not go dark when iiko ends the subscription.
        /// </summary>
        public IDisposable OnStockChanged(Action handler)
        {
            Func<System.IObservable<Resto.Front.Api.VoidValue>> subscribe =
                () => PluginContext.Notifications.StopListProductsRemainingAmountsChanged;
            // The void payload is ignored; the handler takes no arguments.
            return new ResubscribingObserver<Resto.Front.Api.VoidValue>(
                subscribe, _ => handler(), _log, "stop-list");
        }

        /// <summary>
        /// Whether a cafe session runs on this terminal's register. Null while iikoFront cannot be asked.
        /// </summary>
        public bool? ShiftOpen()
        {
            try
            {
                // Any failure, a missing API included, gives null.
                return ProbeShift();
            }
            catch (Exception)
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool? ProbeShift()
        {
            // The same lookup as CurrentShift: no point of sale or no register gives null.
            var operations = PluginContext.Operations;
            var point = operations.GetTerminalsGroupPointsOfSale(operations.GetHostTerminalsGroup()).FirstOrDefault();
            if (point?.CashRegister is null)
            {
                return null;
            }

            return operations.TryGetCafeSessionByCashRegister(point.CashRegister) is not null;
        }

        /// <summary>Orders this plugin created are marked by this prefix in the external number.</summary>
        internal static bool IsVeya(string? externalNumber)
            => externalNumber is not null && externalNumber.StartsWith(VeyaPrefix, StringComparison.Ordinal);

        /// <summary>
        /// Compared ordinally, so the prefix match is case-sensitive.
        /// </summary>
        private const string VeyaPrefix = "VEY-";

        public IDisposable OnOrderEvents(Action<TillOrderEvent> handler)
        {
            var subscriptions = new List<IDisposable>();

            // Order changes and past stornos subscribe independently; a missing notification skips
            // only its own feed.
            TrySubscribe(subscriptions, "order changes", () => SubscribeOrderChanged(handler));
            TrySubscribe(subscriptions, "past order storno", () => SubscribePastOrderStorned(handler));

            // Kiosk orders that already exist are reported once, so they are known after a restart.
            _ = Task.Run(() =>
            {
                // Runs on the thread pool after both subscriptions exist, so these Initial events
                // may interleave with live ones and the handler must cope with that.
                try
                {
                    foreach (var @event in CurrentVeyaOrders())
                    {
                        handler(@event);
                    }
                }
                catch (Exception e)
                {
                    _log(LogLevel.Warning, "current orders unavailable for order events", e);
                }
            });

            return new Disposables(subscriptions.ToArray());
        }

        /// <summary>
        /// One notification subscription that may not be available on every iikoFront build must not
        /// prevent the others from being established.
        /// </summary>
        private void TrySubscribe(List<IDisposable> subscriptions, string what, Func<IDisposable> subscribe)
        {
            // Only missing-API exceptions are swallowed; any other exception from subscribe
            // reaches the caller.
            try
            {
                subscriptions.Add(subscribe());
            }
            catch (Exception e) when (e is MissingMemberException or TypeLoadException)
            {
                _log(LogLevel.Warning, $"{what} notifications are not available on this iikoFront", e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable SubscribeOrderChanged(Action<TillOrderEvent> handler)
        {
            Func<System.IObservable<EntityChangedEventArgs<IOrder>>> subscribe =
                () => PluginContext.Notifications.OrderChanged;
            return new ResubscribingObserver<EntityChangedEventArgs<IOrder>>(subscribe, args =>
            {
                var order = args.Entity;
                // Only orders with the kiosk prefix in their external number are reported.
                if (order is null || !IsVeya(order.ExternalNumber))
                {
                    return;
                }

                var deleted = args.EventType == EntityEventType.Deleted;
                // Removed marks an entity removed while its status was not Deleted, as in the
                // loyalty feed.
                handler(new TillOrderEvent
                {
                    IikoOrderId = order.Id,
                    ExternalNumber = order.ExternalNumber!,
                    Status = deleted ? TillOrderStatus.Deleted : StatusOf(order.Status),
                    Removed = deleted && order.Status != OrderStatus.Deleted,
                });
            }, _log, "orders");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private IDisposable SubscribePastOrderStorned(Action<TillOrderEvent> handler)
        {
            Func<System.IObservable<StornedPastOrderInfo>> subscribe =
                () => PluginContext.Notifications.PastOrderStorned;
            return new ResubscribingObserver<StornedPastOrderInfo>(subscribe, info =>
            {
                var orderInfo = info.PastOrderInfo;
                if (orderInfo is null)
                {
                    return;
                }

                // Stornos of any past order are reported, kiosk or not; matching the id is left to
                // the handler.
                handler(new TillOrderEvent
                {
                    IikoOrderId = orderInfo.OrderId,
                    Storned = true,
                    StornoOrderId = info.StornoOrderInfo?.OrderId,
                });
            }, _log, "past order storno");
        }

        /// <summary>Kiosk orders that already exist, so the contract learns them after a restart.</summary>
        private static List<TillOrderEvent> CurrentVeyaOrders()
        {
            // Only orders with the kiosk prefix, each marked Initial so the handler can tell them
            // from live changes.
            return PluginContext.Operations.GetOrders(true, true)
                .Where(o => IsVeya(o.ExternalNumber))
                .Select(order => new TillOrderEvent
                {
                    IikoOrderId = order.Id,
                    ExternalNumber = order.ExternalNumber!,
                    Status = StatusOf(order.Status),
                    Initial = true,
                })
                .ToList();
        }

        /// <summary>
        /// New, Bill and any other status map to Open.
        /// </summary>
        private static TillOrderStatus StatusOf(OrderStatus status)
            => status switch
            {
                OrderStatus.Deleted => TillOrderStatus.Deleted,
                OrderStatus.Closed => TillOrderStatus.Closed,
                _ => TillOrderStatus.Open,
            };

        public StockApplyResult ApplyStock(DateTime snapshotAt, IReadOnlyList<StockTarget> items)
        {
            var operations = PluginContext.Operations;
            // Credentials are resolved once and used for every write of this call.
            var credentials = _cashier.Get();

            // Current state, so that entries the cashier changed after the snapshot are left alone.
            var stop = new Dictionary<(Guid product, Guid? size), (decimal amount, DateTime? at)>();
            foreach (var kv in operations.GetStopListProductsRemainingAmounts())
            {
                // Negative amounts are stored as zero, so the cashier check sees the same values
                // ReadStock reports.
                stop[(kv.Key.Product.Id, kv.Key.ProductSize?.Id)] = (StopAmount(kv.Value.Item1), kv.Value.Item2);
            }

            var result = new StockApplyResult();
            // Entries given an amount here, reported back with what iiko stored for them.
            var touched = new HashSet<(Guid product, Guid? size)>();
            foreach (var target in items)
            {
                var key = (target.ProductId, target.SizeId);
                var known = stop.TryGetValue(key, out var existing);
                // A target without an amount for an entry not on the stop list needs nothing and
                // is not reported.
                if (!target.Amount.HasValue && !known)
                {
                    continue;
                }

                // StockGuard decides from the target, whether and how the entry exists now, and
                // the snapshot time; an entry it flags is reported as changed_by_cashier and left
                // as it is.
                if (StockGuard.ChangedByCashier(target, known, existing.amount, existing.at, snapshotAt))
                {
                    result.Skipped.Add(new StockSkip { ProductId = target.ProductId, SizeId = target.SizeId, Reason = "changed_by_cashier" });
                    continue;
                }

                var product = operations.TryGetProductById(target.ProductId);
                var size = target.SizeId is { } sizeId ? operations.TryGetProductSizeById(sizeId) : null;
                // A missing product, or a size id that does not resolve, is reported as
                // unknown_product.
                if (product is null || (target.SizeId is not null && size is null))
                {
                    result.Skipped.Add(new StockSkip { ProductId = target.ProductId, SizeId = target.SizeId, Reason = "unknown_product" });
                    continue;
                }

                if (!target.Amount.HasValue)
                {
                    // No amount means the entry is taken off the stop list; such entries are not
                    // added to touched and so are absent from Written.
                    operations.RemoveProductFromStopList(product, size, credentials);
                }
                else
                {
                    if (target.Amount.Value <= 0)
                    {
                        // Zero or less puts the product on the stop list instead of giving it an
                        // amount.
                        operations.AddProductToStopList(product, size, credentials);
                    }
                    else
                    {
                        // Positive amounts are capped: a target of 1500000 is written as
                        // 999999.999.
                        operations.SetStopListProductRemainingAmount(
                            product, size, Math.Min(target.Amount.Value, MaxAmount), credentials);
                    }

                    touched.Add(key);
                }
            }

            // The saved state of every entry written, read after the writes.
            foreach (var kv in operations.GetStopListProductsRemainingAmounts())
            {
                var key = (kv.Key.Product.Id, kv.Key.ProductSize?.Id);
                // Only entries written in this call are reported, with what iikoFront stored; an
                // entry no longer on the stop list does not appear.
                if (touched.Contains(key))
                {
                    result.Written.Add(new StockItem
                    {
                        ProductId = key.Item1,
                        SizeId = key.Item2,
                        Amount = StopAmount(kv.Value.Item1),
                        OperationAt = kv.Value.Item2 is { } at ? Protocol.Json.Timestamp(at) : null,
                    });
                }
            }

            // The result carries both the skipped entries and the written ones.
            return result;
        }

        public void Notify(string level, string text)
        {
            // info messages are shown with a 30-second duration; every other level passes no
            // duration.
            PluginContext.Operations.AddNotificationMessage(
                text, "Veya", level == "info" ? TimeSpan.FromSeconds(30) : null);
        }

        /// <summary>
        /// How long EditDetached lets IikoWaiterTill wait for the order's screen before the edit is
        /// given up with TimeoutException.
        /// </summary>
        private static readonly TimeSpan GuestScreenWait = TimeSpan.FromSeconds(8);
    }
}
