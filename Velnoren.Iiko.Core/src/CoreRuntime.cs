/*
 * Runs the plugin's core. The constructor builds the gateway channel, the reporters, the cashier
 * buttons and the till hooks. Start then launches the stock thread, the observer, the kitchen and
 * shift reporters, and finally the channel. Gateway requests come in through HandleAsync, which
 * dispatches them by name. Outbound data takes three paths: a dedicated thread turns bursts of
 * stock changes into one snapshot; a timer runs serialized passes over dictionaries, prices and
 * modifier schemes, skipping any payload equal to the last one sent; and the reporters publish the
 * rest themselves. The settings object is replaced whole and read through lambdas, so every
 * component sees the latest copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velnoren.Iiko.Hosting;
using Velnoren.Iiko.Core.Orders;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Till;
using Velnoren.Iiko.Core.Waiter;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Velnoren.Iiko.Core
{
    /// <summary>Wires the till channel, the prices publisher and the stock worker: answers the gateway's requests (orders, stock writes, settings, waiter, plugin state) and pushes this till's prices, modifier schemes, dictionaries, stock, kitchen, shift, guest orders and receipts.</summary>
    internal sealed class CoreRuntime : IRequestHandler, IDisposable
    {
        /// <summary>
        /// The stock worker sleeps this long after its first wake-up before reading, so changes
        /// within this window fold into one snapshot.
        /// </summary>
        private static readonly TimeSpan StockDebounce = TimeSpan.FromMilliseconds(300);
        // A stock write the till skipped because the cashier changed the item meanwhile
        // triggers one re-read of the stock, at most this often.
        private static readonly TimeSpan SkipResyncEvery = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Period of the prices timer. The timer only starts from the channel's Established handler
        /// or RefreshDictionaries, and both restart it with a zero due time.
        /// </summary>
        internal static TimeSpan PricesEvery = TimeSpan.FromMinutes(5);
        // Open orders of the Front: first snapshot at once, then at this interval,
        // while the channel is up.
        internal static TimeSpan KitchenEvery = TimeSpan.FromSeconds(5);
        internal static TimeSpan KitchenKeepalive = TimeSpan.FromSeconds(30);
        // The state of the shift in the Front: first reading at once, then at this
        // interval.
        internal static TimeSpan ShiftEvery = TimeSpan.FromSeconds(5);
        // How long Dispose waits for the gateway requests already running to finish,
        // short enough that a gateway with no connection cannot hold the Front up.
        internal static TimeSpan DrainTimeout = TimeSpan.FromSeconds(10);
        // How long Dispose waits for a prices pass still running when the plugin stops.
        private static readonly TimeSpan PricesStopWait = TimeSpan.FromSeconds(3);

        private readonly ICoreHost _host;
        private readonly ITill _till;
        private readonly TillChannel _channel;
        private readonly Disposables _subscriptions;
        /// <summary>
        /// Auto-reset signal raised by the till's stock hook, the Established handler, ApplyStock
        /// and Dispose. The stock worker is its only waiter.
        /// </summary>
        private readonly AutoResetEvent _stockChanged = new AutoResetEvent(false);
        /// <summary>
        /// Cancelled once, in Dispose. The stock loop, the prices pass, UpdateWaiter, the timer
        /// restarts and the guest-order resend all check it, so no new work starts once teardown
        /// has begun.
        /// </summary>
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private readonly Thread _stockWorker;
        /// <summary>
        /// Time of the last stock re-read triggered by skipped writes. MinValue lets the first one
        /// through at once; only ApplyStock writes it.
        /// </summary>
        private DateTime _skipResyncAt = DateTime.MinValue;
        private readonly TillIdentity _identity;
        private readonly OrderHandlers _orders;
        private readonly OrderObserver _observer;
        private readonly RefundButton _refunds;
        private readonly LoyaltyButton _loyalty;
        private readonly LoyaltyReporter _loyaltyReporter;
        private readonly ReceiptReporter _receipts;
        private readonly GuestOrderReporter _guestOrders;
        private readonly KitchenReporter _kitchen;
        private readonly ShiftReporter _shift;
        /// <summary>
        /// One guard is shared by the loyalty button, the waiter service and CheckBill. The first
        /// two confirm a bonus sum for an order, and the bill check compares the bill's discount
        /// against that sum.
        /// </summary>
        private readonly BonusDiscountGuard _guard = new BonusDiscountGuard();
        private readonly WaiterService _waiter;
        private readonly WaiterPairing _pairing;
        /// <summary>
        /// Guards _waiterButton between UpdateWaiter and Dispose.
        /// </summary>
        private readonly object _waiterGate = new object();
        private IDisposable _waiterButton;
        private readonly Timer _prices;
        /// <summary>
        /// Volatile because it is swapped whole by the Established handler and by settings.update,
        /// while the timer, the stock hooks, the reporters and the buttons read it from other
        /// threads. Until a welcome arrives, these defaults apply with ShowHoldsOnTill set.
        /// </summary>
        private volatile WelcomeSettings _settings = new WelcomeSettings { ShowHoldsOnTill = true };
        /// <summary>
        /// Comparison keys of the last prices, modifier and dictionaries payloads, with null
        /// meaning the next read is sent whatever it holds. All three keys are read and written
        /// under a lock on the _prices timer object, not under _pricesGate.
        /// </summary>
        private string _pricesSent;
        // The prices publisher's serialization: the welcome, the timer and a settings
        // change all run it, so a second pass may only run after the first has finished.
        private readonly object _pricesGate = new object();
        /// <summary>
        /// True while a pass runs. _pricesAgain records that at least one more tick arrived
        /// meanwhile, so any number of overlapping ticks collapse into one extra pass.
        /// </summary>
        private bool _pricesRunning;
        private bool _pricesAgain;
        private string _modifiersSent;
        private string _dictionariesSent;
        // The recently seen lines of the plugin's log - read by the gateway through the
        // logs handler.
        private readonly LogRing _ring;

        /// <summary>Wraps the host so the plugin's own log lines are kept for the logs request, then builds the channel, the reporters and the till's hooks.</summary>
        public CoreRuntime(ICoreHost host, ITill till, Uri gateway, Func<string> token)
        {
            // An already wrapped host is reused; otherwise a RecordingHost with a 2000-line ring
            // is put in front. Every component below gets the wrapped host's Log, so their lines
            // land in the ring that plugin.logs serves.
            var wrapped = host as RecordingHost ?? new RecordingHost(host, new LogRing(2000));
            host = wrapped;
            _ring = wrapped.Ring;
            _host = host;
            _till = till;
            _identity = till.Identity();
            // One storno journal and one own-operations instance go to both the order handlers and
            // the order observer. The journal also goes to the loyalty reporter, so all of them
            // work on the same record.
            var stornos = new StornoJournal(host.DataDirectory, host.Log);
            var own = new OwnOrderOperations();
            _orders = new OrderHandlers(till.Orders, host.Log, stornos, own);
            var capabilities = till.Capabilities();
            // The hello is built by a factory, so each connection attempt sends a fresh token from
            // the delegate. FailedCoreVersions is sent as null when it is empty. The runtime
            // itself is passed as the request handler.
            _channel = new TillChannel(gateway, () => new PluginHello
            {
                Token = token(),
                Loader = new ComponentVersion(host.LoaderVersion),
                Core = new ComponentVersion(host.CoreVersion),
                Iiko = new IikoInfo { FrontVersion = _identity.FrontVersion },
                Terminal = new TerminalInfo
                {
                    TerminalGroupId = _identity.TerminalGroupId,
                    TerminalId = _identity.TerminalId,
                    IsMainTerminal = _identity.IsMainTerminal,
                },
                Capabilities = capabilities,
                FailedCoreVersions = host.FailedCoreVersions.Count > 0 ? host.FailedCoreVersions : null,
                Host = HostInfo.Current(),
            }, this, host.Log);
            // Kitchen reporting is turned on only when the till's capabilities contain
            // GetKitchenOrders. The served and orders switches are lambdas over _settings, so a
            // later settings change applies without rebuilding the reporter.
            _kitchen = new KitchenReporter(capabilities.Contains("GetKitchenOrders"),
                () => till.ReadKitchen(), (name, payload, key) => _channel.Publish(name, payload, key),
                host.Log, KitchenEvery, KitchenKeepalive,
                () => _settings.KitchenServed, () => _settings.KitchenOrders);
            // Reads the guest-order settings through a lambda on each use and takes the till's
            // current-orders and single-order reads as delegates.
            _guestOrders = new GuestOrderReporter((name, payload, key) => _channel.Publish(name, payload, key),
                host.Log, () => _settings, till.CurrentGuestOrders,
                till.ReadGuestOrder, null);
            _shift = new ShiftReporter(till.ShiftOpen,
                (name, payload, key) => _channel.Publish(name, payload, key),
                host.Log, ShiftEvery);
            // Created stopped, with an infinite due time and period; the first pass waits for a
            // connection.
            _prices = new Timer(_ => PricesTick(), null, Timeout.Infinite, Timeout.Infinite);
            // Runs on every connection, not just the first.
            _channel.Established += () =>
            {
                // With a welcome, its settings replace the current ones before the cashier PIN and
                // the waiter button are updated, so both follow the gateway's latest state.
                if (_channel.Welcome != null)
                {
                    _settings = _channel.Welcome.Settings;
                    _till.UseCashierPin(_settings.CashierPin);
                    UpdateWaiter();
                }
                // Stock, kitchen, shift and guest orders are pushed anew for the fresh connection.
                _stockChanged.Set();
                _kitchen.Resend();
                _shift.Resend();
                ResendGuestOrders();
                // A fresh connection gets everything again, even if the reads come out
                // the same as what was sent before.
                lock (_prices)
                {
                    _pricesSent = null;
                    _modifiersSent = null;
                    _dictionariesSent = null;
                }
                // Checked after the resends, so a reconnect during Dispose does not restart the
                // timer. A timer that is already disposed is tolerated below.
                if (_stop.IsCancellationRequested)
                    return;
                // A zero due time runs a pass at once and then every PricesEvery; repeated
                // reconnects only reschedule the same timer.
                try { _prices.Change(TimeSpan.Zero, PricesEvery); } catch (ObjectDisposedException) { }
            };

            _observer = new OrderObserver(till.Orders, own, stornos,
                (name, payload) => _channel.Publish(name, payload, null), host.Log);
            // The buttons reach the gateway by blocking on RequestAsync with the caller's timeout,
            // so a click waits for the gateway's answer on the calling thread.
            _refunds = new RefundButton((name, payload, timeout) =>
                    _channel.RequestAsync(name, payload, timeout).GetAwaiter().GetResult(),
                host.Log);
            // After a guest is attached, the loyalty button refreshes that guest's orders,
            // confirms the bonus sum in the shared guard, and opens its view and notifications
            // through the till.
            _loyalty = new LoyaltyButton((name, payload, timeout) =>
                    _channel.RequestAsync(name, payload, timeout).GetAwaiter().GetResult(),
                host.Log,
                () => _settings,
                guestId => _guestOrders.Refresh(guestId),
                (id, sum) => _guard.Confirm(id, sum),
                (intent, closed) => till.OpenGuestView(intent, closed),
                (level, text) => till.Notify(level, text),
                null, null, TimeSpan.FromSeconds(1));
            // Reads the waiter switches from the current settings, and shares the bonus guard and
            // the guest-order refresh with the loyalty button.
            _waiter = new WaiterService(till.Waiter, new WaiterSessions(null),
                () => _settings, host.Log, _guard, guestId => _guestOrders.Refresh(guestId), null, null);
            _pairing = new WaiterPairing((name, payload, timeout) =>
                    _channel.RequestAsync(name, payload, timeout).GetAwaiter().GetResult(),
                (renew, closed) => till.OpenPairingView(renew, closed),
                (level, text) => till.Notify(level, text),
                host.Log, null, TimeSpan.FromSeconds(1));
            // Publishes through PublishTracked, which takes a sent callback. It reads the settings
            // and the shift state per event.
            _loyaltyReporter = new LoyaltyReporter(host.DataDirectory,
                (name, payload, sent) => _channel.PublishTracked(name, payload, sent),
                host.Log,
                () => _settings, till.ShiftOpen,
                // An order the storno journal knows as done or interrupted is not reported
                // as an ordinary order.
                iikoOrderId => { var seen = stornos.Find(Guid.Empty, iikoOrderId); return seen.Done || seen.Interrupted; });
            _receipts = new ReceiptReporter(host.DataDirectory,
                (name, payload) => _channel.Publish(name, payload, null), host.Log,
                // Read at every send, so the current settings decide what goes out.
                () => _settings, ReceiptReporter.Keep);
            // Each hook returns a disposable, and Dispose releases them all together.
            _subscriptions = new Disposables(
                // Stock changes only wake the worker; reading is deferred to it, so a cart
                // being edited produces a single read and a single payload.
                till.OnStockChanged(() => _stockChanged.Set()),
                till.OnOrderEvents(_observer.OnEvent),
                till.AddClosedOrderButton("Возврат киоск", _refunds.OnClick),
                till.RegisterKioskPayments(),
                till.AddOrderEditButton("Гость Galrara", _loyalty.OnClick),
                till.OnOrderEditScan(_loyalty.OnScan),
                till.OnLoyaltyOrders(_loyaltyReporter.OnEvent),
                till.OnReceipts(_receipts.OnReceipt),
                till.OnGuestOrders(() => _settings.GuestOrders, _guestOrders.OnOrder),
                till.OnBeforeBill(CheckBill));
            // A background thread, so it cannot keep the process alive. It is started in Start and
            // joined in Dispose with a 5-second limit.
            _stockWorker = new Thread(StockLoop) { IsBackground = true, Name = "galrara-stock" };
        }

        /// <summary>The channel this runtime publishes through.</summary>
        public TillChannel Channel => _channel;

        /// <summary>The settings last received from the gateway - the defaults until the first welcome arrives.</summary>
        public WelcomeSettings Settings => _settings;

        /// <summary>No gateway request is being handled right now.</summary>
        public bool IsIdle => _channel.InFlight == 0;

        /// <summary>Starts the stock worker, the order observer, the kitchen and shift reporters and the channel.</summary>
        public void Start()
        {
            // The plugin still starts on a non-main till; this case is only logged.
            if (!_identity.IsMainTerminal)
                _host.Log(LogLevel.Warning, "plugin is installed on a non-main till of the group");
            // The channel starts last, so the stock worker, the observer and the reporters are
            // already running when the first Established handler signals them.
            _stockWorker.Start();
            _observer.Start();
            _kitchen.Start();
            _shift.Start();
            _channel.Start();
        }

        /// <summary>
        /// Order matters here. Draining first lets running requests finish on a live channel.
        /// Cancelling _stop next stops new timer, stock and waiter work. The timer is disposed
        /// before WaitPrices, so no new tick can start a pass while the runtime waits for the
        /// current one.
        /// </summary>
        public void Dispose()
        {
            // Gives the gateway requests already running a moment to finish before the
            // channel is abandoned.
            if (!_channel.Drain(DrainTimeout))
                _host.Log(LogLevel.Warning, $"core stops with {_channel.InFlight} gateway requests still running");
            _stop.Cancel();
            _prices.Dispose();
            // A prices pass already running is waited for, bounded.
            WaitPrices(PricesStopWait);
            _kitchen.Dispose();
            _shift.Dispose();
            // Wakes the stock worker blocked in WaitOne; it sees the cancelled token and returns,
            // which lets the final Join end early.
            _stockChanged.Set();
            _subscriptions.Dispose();
            // Under the gate, so an UpdateWaiter racing with the stop has either added its button
            // before this sweep or sees the cancelled token and adds none.
            lock (_waiterGate)
            { _waiterButton?.Dispose(); _waiterButton = null; }
            _pairing.Dispose();
            _loyalty.CloseWindow();
            _observer.Dispose();
            _channel.Dispose();
            _stockWorker.Join(TimeSpan.FromSeconds(5));
        }

        // Resent in the background, so the plugin's handling of the channel does not
        // wait for it.
        private void ResendGuestOrders()
        {
            // Nothing is resent while the guest-orders switch is off or the runtime is stopping;
            // the token is checked again inside the task.
            if (_stop.IsCancellationRequested || !_settings.GuestOrders)
                return;
            Task.Run(() => { if (!_stop.IsCancellationRequested) _guestOrders.Resend(); });
        }

        /// <summary>The publisher's serialization: a caller that finds a pass still
        /// running only flags one more pass - this call never waits - and the pass that
        /// finds the flag set runs once more. The runtime's own stop ends the loop.</summary>
        private void PricesTick()
        {
            // Example: a tick arriving during a running pass sets _pricesAgain and returns. When
            // the pass ends, it clears the flag and runs once more. A third tick during that
            // repeat again only sets the flag.
            lock (_pricesGate)
            {
                if (_pricesRunning) { _pricesAgain = true; return; }
                _pricesRunning = true;
            }
            try
            {
                for (; ; )
                {
                    // Each publisher catches its own failures, so a failed dictionaries read does
                    // not stop prices or modifier schemes in the same pass.
                    PublishDictionaries();
                    PublishPrices();
                    PublishModifierSchemes();
                    lock (_pricesGate)
                    {
                        // Ends the loop when no further tick came in or the runtime is stopping; a
                        // flag set during the stop is dropped.
                        if (!_pricesAgain || _stop.IsCancellationRequested)
                            return;
                        _pricesAgain = false;
                    }
                }
            }
            finally
            {
                // Clears both flags and pulses WaitPrices, even when the loop leaves through an
                // exception.
                lock (_pricesGate)
                { _pricesRunning = false; _pricesAgain = false; System.Threading.Monitor.PulseAll(_pricesGate); }
            }
        }

        /// <summary>Waits, bounded, until no prices pass is running any more.</summary>
        private void WaitPrices(TimeSpan timeout)
        {
            // The deadline is fixed once, so repeated wake-ups do not extend the total wait.
            // Monitor.Wait releases the gate while waiting, which lets the finishing pass enter
            // and pulse.
            var until = DateTime.UtcNow + timeout;
            lock (_pricesGate)
            {
                while (_pricesRunning)
                {
                    var left = until - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    { _host.Log(LogLevel.Warning, "till prices read still running at stop"); return; }
                    System.Threading.Monitor.Wait(_pricesGate, left);
                }
            }
        }

        private void StockLoop()
        {
            while (!_stop.IsCancellationRequested)
            {
                // Blocks until a stock change, the Established handler, a skipped stock write or
                // Dispose sets the event.
                _stockChanged.WaitOne();
                if (_stop.IsCancellationRequested)
                    return;
                // Coalesce a burst of change events into one read.
                Thread.Sleep(StockDebounce);
                // Resetting after the sleep discards signals raised during the debounce, since the
                // read below already covers them. A change after the reset sets the event again
                // and causes one more read.
                _stockChanged.Reset();
                // A failed read or publish is logged, and the loop goes back to waiting for the
                // next signal.
                try { _channel.Publish("stock.snapshot", new { items = _till.ReadStock() }, "stock"); }
                catch (Exception e) { _host.Log(LogLevel.Error, "stock read failed", e); }
            }
        }

        private void PublishPrices()
        {
            if (_stop.IsCancellationRequested)
                return;
            try
            {
                // The stop token lets Dispose cancel a long read; that cancellation is swallowed
                // only while stopping, and any other exception is logged.
                var snapshot = _till.ReadPrices(_stop.Token);
                // Comparison key first: an unchanged menu is not sent again.
                var key = string.Join(";", snapshot.Select(
                    p => $"{p.ProductId}|{p.SizeId}|{p.Price}").OrderBy(s => s, StringComparer.Ordinal));
                // The key is stored before publishing, so a read equal to it is skipped from then
                // on, until the content changes or a reconnect clears the key.
                lock (_prices)
                {
                    if (key == _pricesSent)
                        return;
                    _pricesSent = key;
                }
                _channel.Publish("till.prices", new { items = snapshot }, "prices");
                _host.Log(LogLevel.Information, $"till prices sent: {snapshot.Count}");
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            catch (Exception e) { _host.Log(LogLevel.Error, "till prices read failed", e); }
        }

        /// <summary>The modifier schemes of the till's products, sent only while the settings ask for them and only when they changed.</summary>
        private void PublishModifierSchemes()
        {
            // While the switch is off, schemes are not read at all; settings.update clears their
            // key, so turning the switch on sends them on the next pass.
            if (_stop.IsCancellationRequested || !_settings.ModifierSchemes)
                return;
            try
            {
                var schemes = _till.ReadModifierSchemes(_stop.Token);
                // The key is the schemes serialized in product-id order, so the same content
                // returned in another product order compares equal.
                var key = JsonConvert.SerializeObject(
                    schemes.OrderBy(s => s.ProductId));
                lock (_prices)
                {
                    if (key == _modifiersSent)
                        return;
                    _modifiersSent = key;
                }
                _channel.Publish("till.modifiers", new { items = schemes }, "modifiers");
                _host.Log(LogLevel.Information, $"till modifier schemes sent: {schemes.Count}");
            }
            catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
            catch (Exception e) { _host.Log(LogLevel.Error, "till modifier schemes read failed", e); }
        }

        /// <summary>The dictionaries payload - payment, order and removal types, and the tables while the settings ask for them - sent only when it changed.</summary>
        private void PublishDictionaries()
        {
            if (_stop.IsCancellationRequested)
                return;
            try
            {
                var owned = _till.ReadDictionaries();
                // Tables are read only while DictionaryTables is on. A failed table read also
                // yields null, so the payload then goes out without tables instead of failing.
                var dict = new TillDictionaries
                {
                    PaymentTypes = owned.PaymentTypes,
                    OrderTypes = owned.OrderTypes,
                    RemovalTypes = owned.RemovalTypes,
                    Tables = _settings.DictionaryTables ? ReadTables() : null,
                };
                // The key covers the tables too, so a change in them alone triggers a send.
                var key = JsonConvert.SerializeObject(dict);
                lock (_prices)
                {
                    if (key == _dictionariesSent)
                        return;
                    _dictionariesSent = key;
                }
                _channel.Publish("till.dictionaries", dict, "dictionaries");
                var more = dict.Tables == null ? "" : $", {dict.Tables.Count} tables";
                _host.Log(LogLevel.Information, $"till dictionaries sent: {dict.PaymentTypes.Count} payment types, {dict.OrderTypes.Count} order types{more}");
            }
            catch (Exception e) { _host.Log(LogLevel.Error, "till dictionaries read failed", e); }
        }

        /// <summary>The till's tables for the dictionaries payload; a failed read sends none.</summary>
        private List<TillTable> ReadTables()
        {
            try
            {
                // dropped counts the tables left out of the payload, and the warning reports the
                // till's total as kept plus dropped.
                var tables = TillTables.ForDictionaries(_till.ReadTables(), out var dropped);
                if (dropped > 0)
                    _host.Log(LogLevel.Warning, $"till has {tables.Count + dropped} tables, only the first {TillTables.MaxSent} go to the gateway");
                return tables;
            }
            catch (Exception e)
            {
                _host.Log(LogLevel.Error, "till tables read failed", e);
                return null;
            }
        }

        /// <summary>Forgets what was sent for the dictionaries payload and asks for a fresh pass at once.</summary>
        private void RefreshDictionaries()
        {
            // Clears only the dictionaries key; prices and modifier schemes still compare against
            // theirs.
            lock (_prices)
            {
                _dictionariesSent = null;
            }
            if (_stop.IsCancellationRequested)
                return;
            // A zero due time queues a tick that either runs a pass now or flags one more behind a
            // running pass.
            try { _prices.Change(TimeSpan.Zero, PricesEvery); } catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Every branch runs synchronously and returns a completed task, and ct is not consulted. A
        /// payload that fails to parse throws out of this method rather than returning a failed
        /// result.
        /// </summary>
        public Task<HandlerResult> HandleAsync(InboundRequest request, CancellationToken ct)
        {
            switch (request.Name)
            {
                case "order.create":
                    return Task.FromResult(_orders.Create(OrderHandlers.Parse<OrderCreateRequest>(request.Payload)));
                case "order.pay":
                    return Task.FromResult(_orders.Pay(OrderHandlers.Parse<OrderPayRequest>(request.Payload)));
                case "order.delete":
                    return Task.FromResult(_orders.Delete(OrderHandlers.Parse<OrderDeleteRequest>(request.Payload)));
                case "order.storno":
                    return Task.FromResult(_orders.Storno(OrderHandlers.Parse<OrderStornoRequest>(request.Payload)));
                case "stock.apply":
                    return Task.FromResult(ApplyStock(request.Payload));
                case "settings.update":
                {
                    // The old switches are captured before the swap, so the follow-ups below react
                    // to transitions only.
                    var wasGuestOrders = _settings.GuestOrders;
                    var wasTables = _settings.DictionaryTables;
                    // A new object replaces the old one, so a field absent from the payload takes
                    // WelcomeSettings' default instead of keeping its old value.
                    _settings = request.Payload["settings"].ToObject<WelcomeSettings>(Json.Serializer);
                    // The modifier schemes go out again with the next pass.
                    lock (_prices) { _modifiersSent = null; }
                    _till.UseCashierPin(_settings.CashierPin);
                    // ResendGuestOrders returns unless the switch is on now, so together with this
                    // check a resend happens only on an off-to-on change.
                    if (!wasGuestOrders)
                        ResendGuestOrders(); // the new switch state goes with the guests publisher again
                    // A change in either direction clears the dictionaries key and runs a pass at
                    // once, so the tables are added or dropped without waiting for the next tick.
                    if (wasTables != _settings.DictionaryTables)
                        RefreshDictionaries(); // the publish reads the sitting tables only while requested
                    UpdateWaiter();
                    // The cashier PIN itself is never logged, only whether one is set.
                    _host.Log(LogLevel.Information, $"settings updated: showHoldsOnTill={_settings.ShowHoldsOnTill}, loyaltyOrders={_settings.LoyaltyOrders}, bonus discount type={_settings.LoyaltyDiscountTypeId?.ToString() ?? "none"}, offers={_settings.LoyaltyOffers}, offer discount type={_settings.LoyaltyOfferDiscountTypeId?.ToString() ?? "none"}, receipts={_settings.Receipts}, receipt cashier={_settings.ReceiptCashier}, guestOrders={_settings.GuestOrders}, kitchenOrders={_settings.KitchenOrders}, dictionaryTables={_settings.DictionaryTables}, waiter={_settings.WaiterEnabled}, waiter benefits={_settings.WaiterBenefits}, cashier pin={(string.IsNullOrEmpty(_settings.CashierPin) ? "none" : "set")}");
                    return Done(new { });
                }
                case "waiter.auth":
                    return Task.FromResult(_waiter.Auth(request.Payload));
                case "waiter.logout":
                    return Task.FromResult(_waiter.Logout(request.Payload));
                case "waiter.orders":
                    return Task.FromResult(_waiter.Orders(request.Payload));
                case "waiter.apply":
                    return Task.FromResult(_waiter.Apply(request.Payload));
                case "ui.notify":
                    // A message from the gateway, shown on the till.
                    _till.Notify((string)request.Payload["level"], (string)request.Payload["text"]);
                    return Done(new { });
                case "plugin.update":
                {
                    var started = _host.RequestCoreUpdate((string)request.Payload["version"], out var refusal);
                    // The refusal reason goes into the answer only when the host declined; an
                    // accepted update answers with just accepted: true.
                    return Done(started ? (object)new { accepted = started } : new { accepted = started, reason = refusal });
                }
                case "plugin.logs":
                {
                    // Defaults to 300 when the field is absent or null. The same count is taken
                    // from the ring's tail and passed to the merge with the loader log read from
                    // the data directory.
                    var lines = (int?)request.Payload["lines"] ?? 300;
                    return Done(new
                    {
                        lines = LoaderLog.Merge(_ring.Tail(lines), LoaderLog.Read(_host.DataDirectory), lines),
                    });
                }
                case "plugin.restart":
                    _host.RequestHostRestart((string)request.Payload["reason"]);
                    return Done(new { });
                // An unknown request name gets an Unsupported failure rather than an exception.
                default:
                    return Task.FromResult(HandlerResult.Fail(TillError.Unsupported(request.Name)));
            }
        }

        /// <summary>Adds or removes the waiter pairing button of the plugins menu to match the settings; turning the waiter off also closes the pairing and resets the waiter service.</summary>
        private void UpdateWaiter()
        {
            // The button is added or detached under the gate, while disposing a detached button,
            // closing the pairing and resetting the waiter happen outside it. With the waiter off,
            // every call closes the pairing and resets the waiter even when no button existed;
            // with it on, a button is added only when none is there.
            bool enabled = _settings.WaiterEnabled;
            IDisposable disposed = null;
            lock (_waiterGate)
            {
                // Dispose's sweep has the gate too: an update arriving while the runtime
                // is being taken down must not add a button nobody would remove.
                if (_stop.IsCancellationRequested)
                    return;
                if (enabled && _waiterButton == null)
                {
                    _waiterButton = _till.AddPluginsMenuButton("Привязать официанта", _pairing.OnClick);
                    _host.Log(LogLevel.Information, "waiter pairing button added");
                }
                else if (!enabled && _waiterButton != null)
                { disposed = _waiterButton; _waiterButton = null; }
            }
            if (enabled) return;
            if (disposed != null) { disposed.Dispose(); _host.Log(LogLevel.Information, "waiter pairing button removed"); }
            _pairing.Dispose();
            _waiter.Reset();
        }

        /// <summary>Checks the bill's bonus discount when the bill is about to be printed; a mismatch is only logged.</summary>
        private void CheckBill(TillBillEvent bill)
        {
            // With no bonus discount type configured, bills are not checked.
            var discountTypeId = _settings.LoyaltyDiscountTypeId;
            if (discountTypeId == null)
                return;
            // A bill without that discount leaves spent at its default value, and the guard
            // compares that against what was confirmed for the order.
            bill.Discounts.TryGetValue(discountTypeId.Value, out var spent);
            var check = _guard.Check(bill.OrderId, spent);
            if (check != null)
                _host.Log(LogLevel.Warning, $"bill of order {bill.Number}: {check}, no bonuses were spent for it (logged only, bill not blocked)");
        }

        private HandlerResult ApplyStock(JObject payload)
        {
            // Parsed with the invariant culture; a value without an offset is taken as UTC, and
            // every result is adjusted to UTC. Parse errors here are outside the try below and
            // leave the method as exceptions.
            var snapshotAt = DateTime.Parse((string)payload["snapshotAt"], CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            var items = payload["items"].ToObject<List<StockTarget>>(Json.Serializer);
            try
            {
                var result = _till.ApplyStock(snapshotAt, items);
                _host.Log(LogLevel.Information, $"stock applied: {result.Written.Count} written, {result.Skipped.Count} skipped");
                // Items the cashier changed meanwhile were skipped: one re-read of the
                // stock, at most every SkipResyncEvery, sends their true state back.
                if (result.Skipped.Exists(s => s.Reason == "changed_by_cashier") &&
                    DateTime.UtcNow - _skipResyncAt >= SkipResyncEvery)
                {
                    _skipResyncAt = DateTime.UtcNow;
                    _stockChanged.Set();
                }
                // Both lists go back to the gateway, so it sees which targets the till left
                // untouched.
                return HandlerResult.Ok(new { written = result.Written, skipped = result.Skipped });
            }
            catch (Exception e)
            {
                // The till's exception is classified into a code, kind, message and retryable
                // flag, and the failure is returned to the gateway instead of being thrown.
                var source = TillErrors.Classify(e);
                _host.Log(LogLevel.Warning, "stock.apply: " + source.Kind + "/" + source.Code, e);
                return HandlerResult.Fail(new TillError(source.Code, source.Message, source.Kind, source.Retryable));
            }
        }

        /// <summary>
        /// Wraps a successful payload in an already completed task.
        /// </summary>
        private static Task<HandlerResult> Done(object payload) => Task.FromResult(HandlerResult.Ok(payload));
    }
}
