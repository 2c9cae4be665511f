// Stand-in for the till front program's plug-in API: only the members this project calls.
// The stand-in till's operation service: reads and changes FrontState. The screen's instance may edit the order on screen.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    internal sealed class Operations : IOperationService, IIntegrationService
    {
        private readonly FrontState S;
        private readonly bool _screen;

        public Operations(FrontState state, bool screen) { S = state; _screen = screen; }

        private T Read<T>(Func<T> read) { lock (S.Gate) return read(); }

        public string GetApplicationVersion() => S.Version;

        // ---- Users.

        public ICredentials AuthenticateByPin(string pin) =>
            new Credentials(S.Users.FirstOrDefault(u => !string.IsNullOrEmpty(pin) && u.Pin == pin) ?? throw new AuthenticationException("wrong PIN"));

        public ICredentials GetDefaultCredentials() => new Credentials(S.PluginUser);

        public IUser GetUser(ICredentials credentials) => (credentials as Credentials)?.User ?? throw new AuthenticationException("unknown credentials");

        public IUser GetCurrentUser() => S.Current;

        public IReadOnlyList<IRole> GetUserRoles(IUser user) => (user as User)?.Roles ?? new List<IRole>();

        public void OpenPersonalSession(ICredentials credentials, IRole role, IUser user) => S.Change(() =>
        {
            var who = (User)GetUser(credentials);
            if (who.Id != user?.Id) throw new ArgumentException("the credentials are another user's");
            if (role == null ? who.Roles.Count > 0 : who.Roles.All(r => r.Id != role.Id)) throw new ArgumentException($"{who.Name} needs one of their roles for a session");
            S.NeedShift();
            who.IsSessionOpen = true;
        });

        public bool CheckPermission(IUser user, string permissionCode, ITerminal terminal)
        {
            if (!S.PluginUser.Rights.Contains(permissionCode)) throw new ArgumentException($"unknown permission {permissionCode}");
            return (user as User)?.Rights.Contains(permissionCode) == true;
        }

        // ---- Organization and dictionaries.

        public ITerminalsGroup GetHostTerminalsGroup() => S.Group;
        public ITerminal GetHostTerminal() => S.Terminal;
        public IReadOnlyList<IPointOfSale> GetTerminalsGroupPointsOfSale(ITerminalsGroup terminalsGroup) => terminalsGroup?.Id == S.Group.Id ? new[] { S.Pos } : Array.Empty<IPointOfSale>();
        public ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister) => cashRegister?.Id == S.Pos.CashRegister.Id ? S.Shift : null;
        public IReadOnlyList<ITable> GetTables(bool includeDeleted) => S.Tables.Where(t => includeDeleted || t.IsActive).ToList();
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => S.PaymentTypes;
        public IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey) =>
            S.PaymentTypes.Where(t => t.IsEnabled && string.Equals(t.PaymentSystemKey, paymentSystemKey, StringComparison.OrdinalIgnoreCase)).ToList();
        public string GetPaymentSystemKey(IPaymentType paymentType) => S.PaymentTypes.FirstOrDefault(t => t.Id == paymentType?.Id)?.PaymentSystemKey;
        public IReadOnlyList<IOrderType> GetOrderTypes() => S.OrderTypes;
        public IOrderType TryGetOrderTypeById(Guid id) => S.OrderTypes.FirstOrDefault(t => t.Id == id);
        public IReadOnlyList<IDiscountType> GetDiscountTypes() => S.DiscountTypes;
        public IReadOnlyList<IRemovalType> GetRemovalTypesToStornoPastOrderItems() => S.RemovalTypes;
        public IReadOnlyList<IPaymentType> GetPaymentTypesToStornoPastOrderItems() => S.PaymentTypes.Where(t => t.IsEnabled && t.UsableForStorno).ToList();
        public IReadOnlyList<TaxationSystem> GetTaxationSystemsToStornoPastOrderItems() => S.Taxations;

        // ---- Assortment.

        public IReadOnlyList<IProduct> GetAllProducts() => S.Products;
        public IProduct TryGetProductById(Guid id) => S.Products.FirstOrDefault(p => p.Id == id);
        public IProductSize GetProductSizeById(Guid id) => TryGetProductSizeById(id) ?? throw new EntityNotFoundException($"no size {id}");
        public IProductSize TryGetProductSizeById(Guid id) => S.Sizes.GetValueOrDefault(id);
        public IProductGroup GetProductGroupById(Guid id) => S.Groups.GetValueOrDefault(id) ?? throw new EntityNotFoundException($"no product group {id}");
        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) =>
            (scale == null ? null : S.Scales.GetValueOrDefault(scale.Id))?.Sizes ?? throw new EntityNotFoundException($"no scale {scale?.Id}");
        public IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product) => S.ProductOf(product).DisabledSizes;

        public decimal GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime at)
        {
            var p = S.ProductOf(product);
            var category = S.PriceCategories.FirstOrDefault(c => c.Id == priceCategory?.Id);
            if (category != null && category.Prices.TryGetValue((p.Id, size?.Id), out var price)) return price;
            if (size == null) return p.Price;
            return p.SizePrices.TryGetValue(size.Id, out price) ? price : throw new EntityNotFoundException($"«{p.Name}» has no price in size {size.Name}");
        }

        public IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IProductSize size) => S.ProductOf(product).Groups;
        public IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IProductSize size) => S.ProductOf(product).Simple;
        public IReadOnlyList<IGroupModifier> GetCommonGroupModifiers(ICompoundItemTemplate template, IProductSize size) => TemplateOf(template).CommonGroups;
        public IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(ICompoundItemTemplate template, IProductSize size) => TemplateOf(template).SplittableGroups;
        public IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers(ICompoundItemTemplate template, IProductSize size) => TemplateOf(template).CommonSimple;
        public IReadOnlyList<ITemplatedModifierParams> TryGetTemplatedModifiersParamsByProduct(IProduct product) =>
            S.Products.FirstOrDefault(p => p.Id == product?.Id)?.Params;

        private Template TemplateOf(ICompoundItemTemplate template) =>
            (template == null ? null : S.Templates.GetValueOrDefault(template.Id)) ?? throw new EntityNotFoundException($"no template {template?.Id}");

        // ---- Stop list.

        public IReadOnlyDictionary<ProductAndSize, (decimal Amount, DateTime? ChangedAt)> GetStopListProductsRemainingAmounts() =>
            Read(() => new Dictionary<ProductAndSize, (decimal, DateTime?)>(S.Stock));

        public void AddProductToStopList(IProduct product, IProductSize size, ICredentials credentials) => SetStock(product, size, 0, credentials);
        public void RemoveProductFromStopList(IProduct product, IProductSize size, ICredentials credentials) => SetStock(product, size, null, credentials);
        public void SetStopListProductRemainingAmount(IProduct product, IProductSize size, decimal amount, ICredentials credentials) =>
            SetStock(product, size, amount, credentials);

        public void SetStopListProductsRemainingAmounts(IReadOnlyDictionary<ProductAndSize, decimal> amounts, ICredentials credentials) => S.Change(() =>
        {
            S.Check(credentials);
            foreach (var entry in amounts) S.SetStock(entry.Key.Product, entry.Key.ProductSize, entry.Value);
        });

        public IReadOnlyList<ProductAndSize> GetChangedStopListItems(DateTime since) =>
            Read(() => S.Stock.Where(e => e.Value.ChangedAt >= since).Select(e => e.Key).ToList());

        private void SetStock(IProduct product, IProductSize size, decimal? amount, ICredentials credentials) => S.Change(() =>
        {
            S.Check(credentials);
            if (amount < 0) throw new ConstraintViolationException($"amount {amount} is negative");
            S.SetStock(product, size, amount);
        });

        // ---- Orders.

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed) => Read(() => S.Orders
            .Where(o => o.Open || includeDeleted && o.Status == OrderStatus.Deleted || includeClosed && o.Status == OrderStatus.Closed)
            .Select(o => (IOrder)o.Clone()).ToList());

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new EntityNotFoundException($"no order {id}");

        public IOrder TryGetOrderById(Guid id) => Read(() => S.Orders.FirstOrDefault(o => o.Id == id)?.Clone());

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            Read(() => S.LiveOrder(order.Id)?.Data.GetValueOrDefault(key)?.Value);

        public IEditSession CreateEditSession() => new EditSession();

        public IEditSessionResult SubmitChanges(IEditSession editSession, ICredentials credentials) => S.Change(() =>
        {
            var batch = ((EditSession)editSession).Apply(S, _screen, S.Check(credentials));
            S.OrderNumber += batch.Created.Count;
            foreach (var order in batch.Orders.Values) S.Commit(order, batch.Created.Contains(order.Id));
            return (IEditSessionResult)new SessionResult(batch.Orders.Values);
        });

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operations, IViewManager viewManager)> callback)
        {
            var order = S.ScreenOrderId is { } id ? TryGetOrderById(id) : null;
            if (order != null) callback((order, S.ScreenOps, S.View));
        }

        public void PrintBillCheque(IOrder order, ICredentials credentials, PrinterSelectionMode printerSelectionMode)
        {
            var copy = S.Change(() =>
            {
                S.Check(credentials);
                var live = S.Editable(order, _screen);
                if (live.Status != OrderStatus.New) throw new ConstraintViolationException($"order {live.Number} is billed already");
                return live.Clone();
            });
            S.Hub.BeforeOrderBill.Fire((copy, this, S.View));
            S.Change(() =>
            {
                var live = S.Editable(new NewStub(order.Id), _screen);
                live.Status = OrderStatus.Bill;
                S.Print("BILL", live);
                S.Commit(live, false);
            });
        }

        public void CancelBill(IOrder order, ICredentials credentials) => S.Change(() =>
        {
            S.Check(credentials);
            var live = S.Editable(order, _screen);
            if (live.Status != OrderStatus.Bill) throw new ConstraintViolationException($"order {live.Number} has no bill");
            live.Status = OrderStatus.New;
            S.Commit(live, false);
        });

        public void PayOrder(IOrder order, bool silently, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo) => S.Change(() =>
        {
            var user = S.Check(credentials);
            S.NeedShift();
            var live = S.Editable(order, _screen);
            var paid = live.PaymentList.Sum(p => p.Sum);
            if (paid < live.ResultSum) throw new ConstraintViolationException($"order {live.Number}: {paid} paid of {live.ResultSum}");
            var copy = live.Clone();
            var done = new List<(Payment Payment, IPaymentProcessor Processor, Guid Transaction)>();
            try
            {
                foreach (var payment in live.PaymentList.Where(p => !p.IsProcessed))
                {
                    var processor = S.ProcessorOf(payment.PaymentType);
                    var transaction = Guid.NewGuid();
                    if (processor != null && silently && processor.CanPaySilently(payment.Sum, live.Id, payment.PaymentType.Id, S.Context))
                        processor.PaySilently(payment.Sum, copy, payment.Clone(), transaction, S.Pos, user, S.Printer, S.Context);
                    else
                        processor?.Pay(payment.Sum, copy, payment.Clone(), transaction, S.Pos, user, this, S.Printer, S.View, S.Context);
                    done.Add((payment, processor, transaction));
                }
            }
            catch
            {
                foreach (var (payment, processor, transaction) in done)
                    processor?.EmergencyCancelPaymentSilently(payment.Sum, live.Id, payment.PaymentType.Id, transaction, S.Pos, user, S.Printer, S.Context);
                throw;
            }
            foreach (var entry in done) entry.Payment.IsProcessed = true;
            (live.Status, live.CloseTime, live.Cashier, live.Cheque) = (OrderStatus.Closed, DateTime.Now, user, chequeAdditionalInfo);
            S.Sold(live.ItemList, 1);
            if (chequeAdditionalInfo?.NeedReceipt != false) S.Print("RECEIPT", live);
            S.Commit(live, false);
        });

        public void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials) => S.Change(() =>
        {
            var user = S.Check(credentials);
            var live = S.Editable(order, _screen);
            var payment = live.PaymentList.FirstOrDefault(p => p.Id == paymentItem.Id) ?? throw new EntityNotFoundException($"no payment {paymentItem.Id}");
            if (!payment.IsProcessed) return;
            S.ProcessorOf(payment.PaymentType)?.EmergencyCancelPaymentSilently(payment.Sum, live.Id, payment.PaymentType.Id, Guid.NewGuid(), S.Pos, user, S.Printer, S.Context);
            payment.IsProcessed = false;
            S.Commit(live, false);
        });

        public void DeleteOrder(IOrder order, ICredentials credentials) => S.Change(() =>
        {
            var live = Deletable(order, credentials);
            live.Status = OrderStatus.Deleted;
            S.Commit(live, false);
        });

        public void DeleteOrderAndHideItemsFromOlap(IOrder order, ICredentials credentials) => S.Change(() =>
        {
            var live = Deletable(order, credentials);
            if (live.PaymentList.Count > 0) throw new ConstraintViolationException($"order {live.Number} has payments");
            S.Orders.Remove(live);
            var kitchen = S.Kitchen.FirstOrDefault(k => k.BaseOrderId == live.Id);
            if (kitchen != null) S.Kitchen.Remove(kitchen);
            var copy = live.Clone();
            S.Raise(() => S.Hub.OrderChanged.Fire(new EntityChangedEventArgs<IOrder>(copy, EntityEventType.Deleted)));
        });

        private Order Deletable(IOrder order, ICredentials credentials)
        {
            S.Check(credentials);
            var live = S.Editable(order, _screen);
            if (live.PaymentList.Any(p => p.IsProcessed)) throw new ConstraintViolationException($"order {live.Number} has processed payments");
            return live;
        }

        // ---- Past orders.

        /// <summary>Closed orders of any shift, and deleted orders of closed shifts.</summary>
        private IEnumerable<Order> Past() =>
            S.Orders.Where(o => o.Status == OrderStatus.Closed).Concat(S.PastShiftOrders.Where(o => o.Status is OrderStatus.Closed or OrderStatus.Deleted));

        public PastOrder GetPastOrder(Guid orderId) => Read(() => Past().FirstOrDefault(o => o.Id == orderId)?.ToPast());

        public IReadOnlyList<PastOrder> GetPastOrdersByExternalNumber(string externalNumber, DateTime from, DateTime? to, bool includeDeleted) => Read(() => Past()
            .Where(o => o.ExternalNumber == externalNumber && (includeDeleted || o.Status != OrderStatus.Deleted)
                && (o.CloseTime ?? o.OpenTime) >= from && (to == null || (o.CloseTime ?? o.OpenTime) <= to))
            .Select(o => o.ToPast()).ToList());

        public void StornoPastOrder(PastOrder pastOrder, IPaymentType paymentType, IRemovalType removalType, IRestaurantSection section,
            IOrderType orderType, ICredentials credentials, string comment, TaxationSystem? taxationSystem, ChequeAdditionalInfo chequeAdditionalInfo) =>
            Storno(pastOrder, null, paymentType, removalType, orderType, credentials, taxationSystem);

        public void StornoPastOrderItems(PastOrder pastOrder, IReadOnlyList<Guid> itemIds, IPaymentType paymentType, IRemovalType removalType,
            ICredentials credentials, TaxationSystem? taxationSystem) =>
            Storno(pastOrder, itemIds, paymentType, removalType, null, credentials, taxationSystem);

        /// <summary>
        /// A storno: a closed order with the items negated, the money returned by the payment type
        /// (through its payment processor when it has one), and PastOrderStorned told.
        /// </summary>
        private void Storno(PastOrder pastOrder, IReadOnlyList<Guid> itemIds, IPaymentType paymentType, IRemovalType removalType,
            IOrderType orderType, ICredentials credentials, TaxationSystem? taxation) => S.Change(() =>
        {
            var user = S.Check(credentials);
            S.NeedShift();
            var live = Past().FirstOrDefault(o => o.Id == pastOrder.OrderId) ?? throw new EntityNotFoundException($"no past order {pastOrder.OrderId}");
            if (live.Status != OrderStatus.Closed || live.StornedOrderId != null) throw new ConstraintViolationException($"order {live.Number} cannot be storned");
            if (live.Storned) throw new ConstraintViolationException($"order {live.Number} is storned already");
            var removal = S.RemovalTypes.FirstOrDefault(r => r.Id == removalType?.Id) ?? throw new EntityNotFoundException($"no removal type {removalType?.Id}");
            var type = S.PaymentTypes.FirstOrDefault(t => t.Id == paymentType?.Id && t.IsEnabled && t.UsableForStorno)
                ?? throw new ConstraintViolationException($"payment type {paymentType?.Name} cannot take a storno");
            if (taxation != null && S.FiscalTaxation != null && taxation != S.FiscalTaxation)
                throw new InvalidOperationException($"the fiscal register refused taxation system {taxation}");
            var items = live.ItemList.Where(i => !i.Deleted && (itemIds == null || itemIds.Contains(i.Id))).ToList();
            if (items.Count == 0) throw new ConstraintViolationException($"order {live.Number}: nothing to storno");
            var returned = items.Sum(Order.SumOf);

            var processor = S.ProcessorOf(type);
            if (processor != null)
            {
                if (!S.Processors.First(p => p.Processor == processor).Returns) throw new ConstraintViolationException($"«{type.Name}» takes no returns");
                processor.ReturnPaymentSilently(returned, live.Id, type.Id, Guid.NewGuid(), S.Pos, user, S.Printer, S.Context);
            }

            var storno = new Order
            {
                Id = Guid.NewGuid(), Number = ++S.OrderNumber, ExternalNumber = live.ExternalNumber, Status = OrderStatus.Closed, OpenTime = DateTime.Now,
                CloseTime = DateTime.Now, Cashier = user, Waiter = live.Waiter, StornedOrderId = live.Id, OrderType = orderType ?? live.OrderType,
                TableList = new List<ITable>(live.TableList), FullSum = -returned, ResultSum = -returned,
                ItemList = items.Select(i => Negated(i.Clone())).ToList(),
            };
            storno.PaymentList.Add(new Payment { Id = Guid.NewGuid(), Sum = -returned, PaymentType = type, IsProcessed = true });
            live.Storned = itemIds == null || live.ItemList.Where(i => !i.Deleted).All(i => itemIds.Contains(i.Id));
            live.Revision++;
            if (removal.WriteoffType == WriteoffType.None) S.Sold(items, -1);
            S.Print("STORNO", storno);
            S.Commit(storno, true);
            var info = new StornedPastOrderInfo
            {
                PastOrderInfo = new PastOrderInfo(live.Id, live.Number), StornoOrderInfo = new PastOrderInfo(storno.Id, storno.Number),
                Items = storno.ItemList.Select(i => new PastOrderItem(i.Id, i.MainProduct, i.Size, i.Amount, Order.SumOf(i))).ToList(),
                Payment = new PastPaymentItem(type, -returned),
            };
            S.Raise(() => S.Hub.PastOrderStorned.Fire(info));
        });

        private static Item Negated(Item item)
        {
            static void Modifiers(List<ModifierItem> list) => list.ForEach(m => m.ResultSum = -m.ResultSum);
            item.Amount = -item.Amount;
            switch (item)
            {
                case ProductItem p:
                    p.ResultSum = -p.ResultSum;
                    Modifiers(p.Modifiers);
                    break;
                case CompoundItem c:
                    foreach (var part in new[] { c.Primary, c.Secondary }.Where(x => x != null))
                    {
                        part.ResultSum = -part.ResultSum;
                        Modifiers(part.ModifierList);
                    }
                    Modifiers(c.Common);
                    break;
            }
            return item;
        }

        // ---- Kitchen.

        public IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted) =>
            Read(() => S.Kitchen.Where(k => includeDeleted || !k.BaseDeleted).Select(k => (IKitchenOrder)k.Clone()).ToList());

        public IKitchenOrder TryGetKitchenOrderById(Guid id) => Read(() => S.Kitchen.FirstOrDefault(k => k.Id == id)?.Clone());

        public void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderCookingItem> items,
            IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status) => S.Change(() =>
        {
            var live = LiveKitchen(kitchenOrder);
            var lines = items.Select(i => live.ItemList.FirstOrDefault(l => l.Id == i.Id) ?? throw new EntityNotFoundException($"no kitchen line {i.Id}")).ToList();
            var mods = modifiers.Select(m => live.ItemList.SelectMany(l => l.AllModifiers).FirstOrDefault(x => x.Id == m.Id)
                ?? throw new EntityNotFoundException($"no kitchen modifier {m.Id}")).ToList();
            if (lines.Any(l => l.Deleted) || mods.Any(m => m.Deleted)) throw new ConstraintViolationException("a deleted kitchen line keeps its status");
            foreach (var line in lines)
            {
                line.ProcessingStatus = status;
                line.ServeTime = status == KitchenOrderItemProcessingStatus.Served ? DateTime.Now : null;
            }
            mods.ForEach(m => m.ProcessingStatus = status);
            live.Recompute();
        });

        public void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus status) =>
            S.Change(() => { LiveKitchen(kitchenOrder).ProcessingStatus = status; });

        private KitchenOrder LiveKitchen(IKitchenOrder kitchenOrder) =>
            S.Kitchen.FirstOrDefault(k => k.Id == kitchenOrder?.Id) ?? throw new EntityNotFoundException($"no kitchen order {kitchenOrder?.Id}");

        // ---- What plug-ins add.

        public void AddNotificationMessage(string message, string source, TimeSpan? duration)
        {
            // This stub writes the message only to the console and to MessageList, and it ignores
            // duration; the real service shows the notification on the till's screen for the
            // duration given.
            var line = $"[{source}] {message}";
            lock (S.Gate) S.MessageList.Add(line);
            Console.WriteLine(line);
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback) =>
            S.AddButton(ButtonPlace.PluginsMenu, caption, _ => callback((S.View, S.Printer)));

        /// <summary>
        /// This stub ignores iconPath, so the button gets no icon; in the real service the path
        /// sets the picture shown on the button.
        /// </summary>
        public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operations, IViewManager viewManager)> callback, string iconPath) =>
            S.AddButton(ButtonPlace.OrderEdit, caption, id =>
            {
                if (id is { } wanted && wanted != S.ScreenOrderId) S.OpenOnScreen(wanted);
                var order = S.ScreenOrderId is { } onScreen ? GetOrderById(onScreen) : throw new InvalidOperationException("no order is on screen");
                callback((order, S.ScreenOps, S.View));
            });

        public IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IViewManager viewManager, IOrder order)> callback, string iconPath) =>
            S.AddButton(ButtonPlace.ClosedOrder, caption, id =>
            {
                var order = GetOrderById(id ?? throw new ArgumentException("a closed order button needs an order"));
                if (order.Status != OrderStatus.Closed) throw new ConstraintViolationException($"order {order.Number} is not closed");
                callback((S.View, order));
            });

        public IDisposable AddButtonToPastOrderScreen(string caption, Action<(IViewManager viewManager, PastOrder order)> callback, string iconPath) =>
            S.AddButton(ButtonPlace.PastOrder, caption, id =>
                callback((S.View, GetPastOrder(id ?? throw new ArgumentException("a past order button needs an order")) ?? throw new EntityNotFoundException($"no past order {id}"))));

        /// <summary>
        /// This stub keeps only the processor and its returns flag and ignores fiscalGroup, so the
        /// fiscal grouping never reaches a cheque; the real service applies that group to the
        /// payments when it prints fiscal cheques.
        /// </summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool supportsReturns, FiscalPaymentTypeGroup fiscalGroup)
        {
            lock (S.Gate)
            {
                if (S.Processors.Any(p => string.Equals(p.Processor.PaymentSystemKey, processor.PaymentSystemKey, StringComparison.OrdinalIgnoreCase)))
                    throw new ArgumentException($"payment system {processor.PaymentSystemKey} is registered already");
                S.Processors.Add((processor, supportsReturns));
            }
            return new Disposer(() => { lock (S.Gate) S.Processors.RemoveAll(p => p.Processor == processor); });
        }

        public IDisposable RegisterExternalOperation(string operationName, Func<string, string> handler)
        {
            lock (S.Gate)
            {
                if (!S.ExternalOperations.TryAdd(operationName, handler)) throw new ArgumentException($"operation {operationName} is registered already");
            }
            return new Disposer(() => { lock (S.Gate) S.ExternalOperations.Remove(operationName); });
        }
    }
}
