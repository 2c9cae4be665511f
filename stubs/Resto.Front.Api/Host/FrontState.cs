// Stand-in for the till front program's plug-in API: only the members this project calls.
// The stand-in till: its in-memory state, and the methods a host program (a console till) drives it with.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    /// <summary>Where a plug-in put a button.</summary>
    public enum ButtonPlace { PluginsMenu, OrderEdit, ClosedOrder, PastOrder }

    /// <summary>A button a plug-in added; FrontState.Press presses it.</summary>
    public sealed class FrontButton
    {
        public ButtonPlace Place { get; init; }
        public string Caption { get; init; }
        internal Action<Guid?> OnPress { get; init; }
        public override string ToString() => $"{Place}: {Caption}";
    }

    /// <summary>
    /// The till a plug-in runs in. Creating it loads the data and sets PluginContext; the host then
    /// plays the cashier through the methods below, which go through the same operation service the
    /// plug-in uses (as the logged-in user, or the plug-in user when nobody is logged in).
    /// </summary>
    public sealed class FrontState
    {
        internal readonly object Gate = new object();
        internal readonly Notifications Hub = new Notifications();
        internal readonly Operations Ops, ScreenOps;
        internal readonly IViewManager View = new ConsoleViewManager();
        internal readonly ReceiptPrinter Printer = new ReceiptPrinter();
        internal readonly IPaymentDataContext Context = new PaymentDataContext();
        internal readonly string Version;
        internal readonly Terminal Terminal;
        internal readonly TerminalsGroup Group;
        internal readonly PointOfSale Pos;
        internal readonly List<Product> Products;
        internal readonly Dictionary<Guid, Size> Sizes;
        internal readonly Dictionary<Guid, Scale> Scales;
        internal readonly Dictionary<Guid, Group> Groups;
        internal readonly Dictionary<Guid, Template> Templates;
        internal readonly List<PriceCategory> PriceCategories;
        internal readonly List<Table> Tables;
        internal readonly List<PaymentTypeData> PaymentTypes;
        internal readonly List<DiscountTypeData> DiscountTypes;
        internal readonly List<OrderTypeData> OrderTypes;
        internal readonly List<RemovalTypeData> RemovalTypes;
        internal readonly List<User> Users;
        internal readonly User PluginUser;
        internal readonly List<TaxationSystem> Taxations;
        internal readonly TaxationSystem? FiscalTaxation;
        internal readonly Dictionary<ProductAndSize, (decimal Amount, DateTime? ChangedAt)> Stock = new();
        internal readonly List<Order> Orders = new();
        internal readonly List<Order> PastShiftOrders = new();
        internal readonly List<KitchenOrder> Kitchen = new();
        internal readonly List<(IPaymentProcessor Processor, bool Returns)> Processors = new();
        internal readonly Dictionary<string, Func<string, string>> ExternalOperations = new();
        internal readonly List<FrontButton> ButtonList = new();
        internal readonly List<string> MessageList = new();
        internal CafeSession Shift;
        internal int ShiftNumber, OrderNumber;
        internal Guid? ScreenOrderId;
        internal User Current;
        private readonly List<Action> _events = new();

        public FrontState(FrontData data)
        {
            Version = data.ApplicationVersion;
            Scales = data.Scales.ToDictionary(s => s.Id, s => new Scale(s.Id, s.Name, s.Sizes.Select(z => (IProductSize)new Size(z.Id, z.Name)).ToList()));
            Sizes = Scales.Values.SelectMany(s => s.Sizes).Cast<Size>().ToDictionary(s => s.Id);
            Groups = data.ProductGroups.ToDictionary(g => g.Id, g => new Group(g.Id, g.Name));
            Products = data.Products.Select(p => new Product
            {
                Id = p.Id, Name = p.Name, Type = p.Type, Price = p.Price, IsActive = p.Active, Barcode = p.Barcode,
                SizePrices = p.SizePrices ?? new(), Scale = p.ScaleId is { } s ? Scales[s] : null,
            }).ToList();
            var byId = Products.ToDictionary(p => p.Id);
            Modifier Child(ModifierData m) => new Modifier(byId[m.ProductId], m.Min, m.Max, m.Default, m.Free, m.Independent);
            List<IGroupModifier> GroupsOf(List<GroupModifierData> list) => (list ?? new()).Select(g =>
                (IGroupModifier)new GroupModifier(Groups[g.GroupId], g.Min, g.Max, g.Free, g.Items.Select(c => (IChildModifier)Child(c)).ToList())).ToList();
            Templates = data.Templates.ToDictionary(t => t.Id, t => new Template(t.Id, t.Name, t.ScaleId is { } s ? Scales[s] : null,
                GroupsOf(t.CommonGroups), GroupsOf(t.SplittableGroups), (t.CommonSimple ?? new()).Select(c => (ISimpleModifier)Child(c)).ToList()));
            foreach (var p in data.Products)
            {
                var product = byId[p.Id];
                product.Template = p.TemplateId is { } t ? Templates[t] : null;
                product.DisabledSizes = (p.DisabledSizes ?? new()).Select(z => (IProductSize)Sizes[z]).ToList();
                product.Groups = GroupsOf(p.GroupModifiers);
                product.Simple = (p.SimpleModifiers ?? new()).Select(c => (ISimpleModifier)Child(c)).ToList();
                product.Params = (p.TemplatedParams ?? new()).Select(x => (ITemplatedModifierParams)new TemplatedParams(
                    x.GroupId is { } g ? Groups[g] : null, x.ProductId is { } q ? byId[q] : null, x.Default, x.Min, x.Max)).ToList();
            }
            PriceCategories = data.PriceCategories.Select(c => new PriceCategory(c.Id, c.Name,
                (c.Prices ?? new()).ToDictionary(x => (x.ProductId, x.SizeId), x => x.Price))).ToList();
            var sections = data.Sections.ToDictionary(s => s.Id);
            Tables = data.Tables.Select(t => new Table(t.Id, t.Number, t.Name, sections[t.SectionId], t.Active)).ToList();
            (PaymentTypes, DiscountTypes, OrderTypes, RemovalTypes) = (data.PaymentTypes, data.DiscountTypes, data.OrderTypes, data.RemovalTypes);
            Users = data.Users.Select(u => new User
            {
                Id = u.Id, Name = u.Name, Pin = u.Pin, IsSessionOpen = u.SessionOpen,
                Roles = (u.Roles ?? new()).Select(r => (IRole)new Role(Guid.NewGuid(), r)).ToList(), Rights = new HashSet<string>(u.Rights ?? new()),
            }).ToList();
            PluginUser = new User { Id = new Guid("00000000-0000-0000-0000-00000000f001"), Name = "Plug-in", IsSessionOpen = true,
                Rights = new HashSet<string>(Users.SelectMany(u => u.Rights)) };
            (Taxations, FiscalTaxation) = (data.StornoTaxations, data.FiscalTaxation);
            foreach (var s in data.Stock)
                Stock[new ProductAndSize(byId[s.ProductId], s.SizeId is { } z ? Sizes[z] : null)] = (s.Amount, DateTime.Now);
            // Terminal and terminal group ids here are new each time a FrontState is built, so
            // they differ between runs, whereas a real till's terminal keeps the id it is
            // registered under.
            Terminal = new Terminal(Guid.NewGuid(), data.TerminalName);
            Group = new TerminalsGroup(Guid.NewGuid(), data.MainTerminal ? Terminal : new Terminal(Guid.NewGuid(), "main"),
                PriceCategories.FirstOrDefault(c => c.Id == data.PriceCategoryId), Tables.FirstOrDefault(t => t.Id == data.DefaultTableId));
            Pos = new PointOfSale(new CashRegister(Guid.NewGuid(), "ККМ " + data.TerminalName));
            if (data.ShiftOpen) Shift = new CafeSession(++ShiftNumber, DateTime.Now);
            Ops = new Operations(this, false);
            ScreenOps = new Operations(this, true);
            PluginContext.Operations = Ops;
            PluginContext.Notifications = Hub;
            PluginContext.Integration = Ops;
        }

        // ---- What the host reads.

        public IReadOnlyList<IOrder> CurrentOrders { get { lock (Gate) return Orders.Select(o => (IOrder)o.Clone()).ToList(); } }
        public IOrder FindOrder(Guid orderId) => Ops.TryGetOrderById(orderId);
        public IReadOnlyList<IKitchenOrder> KitchenOrders => Ops.GetKitchenOrders(true);
        public IReadOnlyDictionary<ProductAndSize, (decimal Amount, DateTime? ChangedAt)> StopList => Ops.GetStopListProductsRemainingAmounts();
        public IReadOnlyList<FrontButton> Buttons { get { lock (Gate) return ButtonList.ToList(); } }
        public IReadOnlyList<IPaymentProcessor> PaymentProcessors { get { lock (Gate) return Processors.Select(p => p.Processor).ToList(); } }
        public IReadOnlyList<string> ExternalOperationNames { get { lock (Gate) return ExternalOperations.Keys.ToList(); } }
        /// <summary>The notifications plug-ins showed, oldest first.</summary>
        public IReadOnlyList<string> Messages { get { lock (Gate) return MessageList.ToList(); } }
        public IUser CurrentUser => Current;
        public bool ShiftOpen => Shift != null;
        public Guid? OrderOnScreen => ScreenOrderId;

        // ---- Users and the shift.

        /// <summary>Logs the user with this PIN in; throws AuthenticationException for a wrong PIN.</summary>
        public IUser LoginByPin(string pin)
        {
            var user = ((Credentials)Ops.AuthenticateByPin(pin)).User;
            lock (Gate) Current = user;
            return user;
        }

        public void Logout() { lock (Gate) Current = null; }

        /// <summary>Opens or closes the logged-in user's personal session.</summary>
        public void SetPersonalSession(bool open)
        {
            var user = Current ?? throw new InvalidOperationException("nobody is logged in");
            if (open) Ops.OpenPersonalSession(new Credentials(user), user.Roles.FirstOrDefault(), user);
            else lock (Gate) user.IsSessionOpen = false;
        }

        public void OpenShift() => Change(() =>
        {
            if (Shift != null) throw new CafeSessionException($"shift {Shift.Number} is already open");
            Shift = new CafeSession(++ShiftNumber, DateTime.Now);
        });

        /// <summary>Closes the cash shift; its orders become past orders. Refused while an order is open.</summary>
        public void CloseShift() => Change(() =>
        {
            NeedShift();
            var open = Orders.Where(o => o.Open).Select(o => o.Number).ToList();
            if (open.Count > 0) throw new CafeSessionException("open orders remain: " + string.Join(", ", open));
            PastShiftOrders.AddRange(Orders);
            Orders.Clear();
            Kitchen.Clear();
            Shift = null;
        });

        // ---- Orders, as the cashier works them.

        public Guid CreateOrder(int? tableNumber = null, string externalNumber = null)
        {
            var session = Ops.CreateEditSession();
            var table = tableNumber is { } n ? Tables.FirstOrDefault(t => t.Number == n && t.IsActive) ?? throw new EntityNotFoundException($"no table {n}") : null;
            var stub = session.CreateOrder(table == null ? null : new[] { table }, true, true, Current);
            if (externalNumber != null) session.ChangeOrderExternalNumber(externalNumber, stub);
            return Ops.SubmitChanges(session, Credentials()).Get(stub).Id;
        }

        /// <summary>Adds a product (a compound item when it has a template) with its modifiers; returns the item's id.</summary>
        public Guid AddItem(Guid orderId, Guid productId, decimal amount = 1, Guid? sizeId = null, params Guid[] modifierProductIds)
        {
            var ops = OpsFor(orderId);
            var order = ops.GetOrderById(orderId);
            var product = ops.TryGetProductById(productId) ?? throw new EntityNotFoundException($"no product {productId}");
            var size = sizeId is { } z ? ops.GetProductSizeById(z) : null;
            var session = ops.CreateEditSession();
            var id = Guid.NewGuid();
            IOrderItemStub parent;
            IReadOnlyList<IGroupModifier> groups;
            if (product.Template is { } template)
            {
                var compound = session.AddOrderCompoundItem(id, product, order, null, size);
                if (amount != 1) session.ChangeOrderCookingItemAmount(amount, compound, order);
                parent = session.AddPrimaryComponent(product, order, compound);
                groups = ops.GetSplittableGroupModifiers(template, size);
            }
            else
            {
                parent = session.AddOrderProductItem(id, amount, product, order, null, size);
                groups = ops.GetGroupModifiers(product, size);
            }
            foreach (var modifierId in modifierProductIds)
            {
                var modifier = ops.TryGetProductById(modifierId) ?? throw new EntityNotFoundException($"no product {modifierId}");
                var group = groups.FirstOrDefault(g => g.Items.Any(c => c.Product.Id == modifierId))?.ProductGroup;
                session.AddOrderModifierItem(1, modifier, group, order, parent, null, null);
            }
            ops.SubmitChanges(session, Credentials());
            return id;
        }

        public void AddDiscount(Guid orderId, Guid discountTypeId, decimal sum)
        {
            var ops = OpsFor(orderId);
            var session = ops.CreateEditSession();
            var type = ops.GetDiscountTypes().FirstOrDefault(t => t.Id == discountTypeId) ?? throw new EntityNotFoundException($"no discount type {discountTypeId}");
            session.AddFlexibleSumDiscount(sum, type, ops.GetOrderById(orderId));
            ops.SubmitChanges(session, Credentials());
        }

        /// <summary>Prints the bill (plug-ins may stop it in BeforeOrderBill).</summary>
        public void Bill(Guid orderId) => OpsFor(orderId).PrintBillCheque(Ops.GetOrderById(orderId), Credentials(), PrinterSelectionMode.Default);

        public void CancelBill(Guid orderId) => OpsFor(orderId).CancelBill(Ops.GetOrderById(orderId), Credentials());

        /// <summary>Adds an unprocessed payment (the whole remaining sum when none given); the type's payment processor collects its data first.</summary>
        public Guid AddPayment(Guid orderId, Guid paymentTypeId, decimal? sum = null)
        {
            var ops = OpsFor(orderId);
            var order = ops.GetOrderById(orderId);
            var type = ops.GetPaymentTypes().FirstOrDefault(t => t.Id == paymentTypeId) ?? throw new EntityNotFoundException($"no payment type {paymentTypeId}");
            var processor = ProcessorOf(type);
            var user = ops.GetUser(Credentials());
            processor?.CollectData(orderId, type.Id, user, Printer, View, Context);
            var id = Guid.NewGuid();
            var session = ops.CreateEditSession();
            session.AddExternalPaymentItem(id, sum ?? order.ResultSum - order.Payments.Sum(p => p.Sum), false, null, null, type, order, null, null);
            ops.SubmitChanges(session, Credentials());
            order = ops.GetOrderById(orderId);
            processor?.OnPaymentAdded(order, order.Payments.First(p => p.Id == id), user, ops, Printer, View, Context);
            return id;
        }

        /// <summary>Processes the order's payments (through plug-in processors where bound) and closes it.</summary>
        public void Close(Guid orderId, bool needReceipt = true) =>
            OpsFor(orderId).PayOrder(Ops.GetOrderById(orderId), false, Credentials(), new ChequeAdditionalInfo(needReceipt, null, null, null, null, false));

        /// <summary>Pays the whole remaining sum with one payment type and closes the order; a refused payment is dropped, as the cashier would.</summary>
        public void Pay(Guid orderId, Guid paymentTypeId)
        {
            var id = AddPayment(orderId, paymentTypeId);
            try { Close(orderId); }
            catch { Change(() => LiveOrder(orderId).PaymentList.RemoveAll(p => p.Id == id && !p.IsProcessed)); throw; }
        }

        public void DeleteOrder(Guid orderId) => OpsFor(orderId).DeleteOrder(Ops.GetOrderById(orderId), Credentials());

        /// <summary>Storns a closed order, returning the money by the payment type; returns the storno order's id.</summary>
        public Guid Storno(Guid orderId, Guid paymentTypeId, Guid? removalTypeId = null)
        {
            var past = Ops.GetPastOrder(orderId) ?? throw new EntityNotFoundException($"order {orderId} is not closed");
            var removal = RemovalTypes.FirstOrDefault(r => removalTypeId == null || r.Id == removalTypeId) ?? throw new EntityNotFoundException("no removal type");
            var type = PaymentTypes.FirstOrDefault(t => t.Id == paymentTypeId) ?? throw new EntityNotFoundException($"no payment type {paymentTypeId}");
            Ops.StornoPastOrder(past, type, removal, past.RestaurantSection, past.OrderType, Credentials(), null, null, null);
            lock (Gate) return Orders.Last(o => o.StornedOrderId == orderId).Id;
        }

        // ---- Stock and kitchen.

        /// <summary>Sets what is left of a product; null takes it off the stop list.</summary>
        public void SetStock(Guid productId, Guid? sizeId, decimal? amount)
        {
            var product = Ops.TryGetProductById(productId) ?? throw new EntityNotFoundException($"no product {productId}");
            var size = sizeId is { } z ? Ops.GetProductSizeById(z) : null;
            if (amount is { } a) Ops.SetStopListProductRemainingAmount(product, size, a, Credentials());
            else Ops.RemoveProductFromStopList(product, size, Credentials());
        }

        /// <summary>Moves the order's kitchen lines (one line, by its index, or all) to a status.</summary>
        public void SetKitchenStatus(Guid orderId, KitchenOrderItemProcessingStatus status, int? lineIndex = null)
        {
            var kitchen = Ops.GetKitchenOrders(false).FirstOrDefault(k => k.BaseOrderId == orderId) ?? throw new EntityNotFoundException($"order {orderId} has no kitchen order");
            var lines = kitchen.Items.Where(i => !i.Deleted).ToList();
            Ops.ChangeKitchenOrderItemsProcessingStatus(kitchen, lineIndex is { } n ? new[] { lines[n] } : lines, Array.Empty<IKitchenOrderModifierItem>(), status);
        }

        // ---- The order screen, scans, buttons and plug-in operations.

        public void OpenOnScreen(Guid orderId) => Change(() => { ScreenOrderId = (LiveOrder(orderId) ?? throw new EntityNotFoundException($"no order {orderId}")).Id; });

        public void CloseScreen() { lock (Gate) ScreenOrderId = null; }

        /// <summary>
        /// A barcode scanned on the order screen. Plug-ins get it first; when none takes it, a product
        /// with that barcode is added to the order (in its first size). True when someone used it.
        /// </summary>
        public bool ScanBarcode(string barcode)
        {
            var order = ScreenOrder();
            if (Hub.OrderEditBarcodeScanned.Fire((barcode, order, ScreenOps, View))) return true;
            var product = Products.FirstOrDefault(p => p.Barcode == barcode && p.IsActive);
            if (product == null) return false;
            var size = product.Scale == null ? null : Scales[product.Scale.Id].Sizes.First(z => product.DisabledSizes.All(x => x.Id != z.Id));
            AddItem(order.Id, product.Id, 1, size?.Id);
            return true;
        }

        /// <summary>A card slid on the order screen; true when a plug-in took it.</summary>
        public bool SlideCard(string track) =>
            Hub.OrderEditCardSlided.Fire((new CardSlideInfo { FullCardTrack = track }, ScreenOrder(), ScreenOps, View));

        /// <summary>Presses a plug-in's button; an order edit button works on the given order (opened on screen) or the one on screen.</summary>
        public void Press(FrontButton button, Guid? orderId = null) => button.OnPress(orderId);

        public string CallExternalOperation(string name, string input)
        {
            Func<string, string> handler;
            lock (Gate) handler = ExternalOperations.TryGetValue(name, out var h) ? h : throw new EntityNotFoundException($"no operation {name}");
            return handler(input);
        }

        // ---- Internals shared by the operation service and the edit session.

        private ICredentials Credentials() => new Credentials(Current ?? PluginUser);

        private Operations OpsFor(Guid orderId) => ScreenOrderId == orderId ? ScreenOps : Ops;

        private IOrder ScreenOrder() => ScreenOrderId is { } id ? Ops.GetOrderById(id) : throw new InvalidOperationException("no order is on screen");

        internal void Change(Action body) => Change(() => { body(); return 0; });

        /// <summary>Runs a change under the till's lock, then fires the notifications it raised, outside the lock.</summary>
        internal T Change<T>(Func<T> body)
        {
            T result;
            lock (Gate)
            {
                try { result = body(); }
                catch { _events.Clear(); throw; }
            }
            while (true)
            {
                Action[] batch;
                lock (Gate)
                {
                    if (_events.Count == 0) return result;
                    batch = _events.ToArray();
                    _events.Clear();
                }
                foreach (var e in batch) e();
            }
        }

        internal void Raise(Action notification) => _events.Add(notification);

        internal User Check(ICredentials credentials)
        {
            var user = (credentials as Credentials)?.User ?? throw new AuthenticationException("unknown credentials");
            if (!user.IsSessionOpen) throw new UserPersonalSessionNotOpenedException($"{user.Name} has no open personal session");
            return user;
        }

        internal void NeedShift()
        {
            if (Shift == null) throw new CafeSessionException("no cash shift is open");
        }

        internal Order LiveOrder(Guid id) => Orders.FirstOrDefault(o => o.Id == id) ?? PastShiftOrders.FirstOrDefault(o => o.Id == id);

        /// <summary>The live order an edit may change: unchanged since the caller read it, open, and not held by the screen.</summary>
        internal Order Editable(IOrderStub stub, bool screen)
        {
            var live = Orders.FirstOrDefault(o => o.Id == stub.Id) ?? throw new EntityNotFoundException($"no open-shift order {stub.Id}");
            if (stub is Order seen && seen.Revision != live.Revision) throw new EntityModifiedException($"order {live.Number} changed since it was read");
            if (!screen && ScreenOrderId == live.Id) throw new EntityAlreadyInUseException($"order {live.Number} is open on {Terminal.Name}", Terminal.Name);
            if (!live.Open) throw new ConstraintViolationException($"order {live.Number} is {live.Status}");
            return live;
        }

        internal Product ProductOf(IProduct product) =>
            Products.FirstOrDefault(p => p.Id == product?.Id) ?? throw new EntityNotFoundException($"no product {product?.Id}");

        internal decimal Price(IProduct product, IProductSize size) => Ops.GetPrice(product, size, Group.PriceCategory, DateTime.Now);

        internal IPaymentProcessor ProcessorOf(IPaymentType type)
        {
            var key = PaymentTypes.FirstOrDefault(t => t.Id == type.Id)?.PaymentSystemKey;
            lock (Gate) return key == null ? null : Processors.FirstOrDefault(p => string.Equals(p.Processor.PaymentSystemKey, key, StringComparison.OrdinalIgnoreCase)).Processor;
        }

        /// <summary>
        /// Refuses a line when the stop list leaves less of the product than the open orders already
        /// hold plus the amount asked (the line itself, when it changes, not counted twice).
        /// </summary>
        internal void CheckStock(IProduct product, IProductSize size, decimal amount, Guid? lineId = null)
        {
            var key = new ProductAndSize(product, size);
            if (!Stock.ContainsKey(key)) key = new ProductAndSize(product, null);
            if (!Stock.TryGetValue(key, out var left)) return;
            var held = Orders.Where(o => o.Open).SelectMany(o => o.ItemList)
                .Where(i => !i.Deleted && i.Id != lineId && i.MainProduct.Id == product.Id && (key.ProductSize == null || i.Size?.Id == key.ProductSize.Id))
                .Sum(i => i.Amount);
            if (left.Amount < held + amount)
                throw new ConstraintViolationException($"«{product.Name}» is on the stop list: {left.Amount} left, {held} in open orders");
        }

        internal void SetStock(IProduct product, IProductSize size, decimal? amount)
        {
            var key = new ProductAndSize(ProductOf(product), size == null ? null : Sizes[size.Id]);
            if (amount is { } a) Stock[key] = (a, DateTime.Now);
            else if (!Stock.Remove(key)) return;
            Raise(() => Hub.StopListProductsRemainingAmountsChanged.Fire(VoidValue.Instance));
        }

        /// <summary>Takes what a closed order sold off the stop list (or puts a storno's back).</summary>
        internal void Sold(IEnumerable<Item> items, int sign)
        {
            foreach (var item in items.Where(i => !i.Deleted))
            {
                var key = new ProductAndSize(item.MainProduct, item.Size);
                if (!Stock.ContainsKey(key)) key = new ProductAndSize(item.MainProduct, null);
                if (Stock.TryGetValue(key, out var left)) SetStock(key.Product, key.ProductSize, left.Amount - sign * item.Amount);
            }
        }

        /// <summary>Stores a changed order (or a new one), sends its new lines to the kitchen and tells the plug-ins.</summary>
        internal void Commit(Order order, bool created)
        {
            order.Recalculate();
            order.Revision++;
            var index = Orders.FindIndex(o => o.Id == order.Id);
            if (index >= 0) Orders[index] = order; else Orders.Add(order);
            if (order.StornedOrderId == null) SyncKitchen(order);
            var copy = order.Clone();
            Raise(() => Hub.OrderChanged.Fire(new EntityChangedEventArgs<IOrder>(copy, created ? EntityEventType.Created : EntityEventType.Updated)));
        }

        internal void SyncKitchen(Order order)
        {
            var kitchen = Kitchen.FirstOrDefault(k => k.BaseOrderId == order.Id);
            var gone = order.Status == OrderStatus.Deleted;
            foreach (var item in order.ItemList.Where(i => i.MainProduct.Type == ProductType.Dish))
            {
                var line = kitchen?.ItemList.FirstOrDefault(k => k.Id == item.Id);
                if (line != null)
                {
                    line.Deleted = item.Deleted || gone;
                    line.Amount = item.Amount;
                    continue;
                }
                if (item.Deleted || gone) continue;
                if (kitchen == null) Kitchen.Add(kitchen = new KitchenOrder { Id = Guid.NewGuid(), BaseOrderId = order.Id, Number = order.Number });
                kitchen.ItemList.Add(KitchenLine(item));
            }
            if (kitchen == null) return;
            kitchen.BaseDeleted = gone;
            kitchen.Recompute();
        }

        private static KitchenItem KitchenLine(Item item)
        {
            static List<KitchenModifier> Mods(IEnumerable<ModifierItem> list) => list.Where(m => !m.Deleted).Select(m => new KitchenModifier
            {
                Id = m.Id, Product = m.Product, Amount = m.Amount, IsSeparate = m.Product.Type != ProductType.Modifier,
            }).ToList();
            if (item is ProductItem p) return new KitchenItem { Id = p.Id, Size = p.Size, Product = p.Product, Amount = p.Amount, ModifierList = Mods(p.Modifiers) };
            var c = (CompoundItem)item;
            var parts = c.Secondary == null ? 1 : 2;
            KitchenComponent Part(Component x) => x == null ? null : new KitchenComponent { Product = x.Product, Amount = c.Amount / parts, ModifierList = Mods(x.ModifierList) };
            return new KitchenItem { Id = c.Id, Size = c.Size, Amount = c.Amount, ModifierList = Mods(c.Common), Primary = Part(c.Primary), Secondary = Part(c.Secondary) };
        }

        internal void Print(string title, Order order) => Printer.Print($"{title} #{order.Number} {order.ExternalNumber}",
            order.ItemList.Where(i => !i.Deleted).Select(i => $"{i.MainProduct.Name}{(i.Size == null ? "" : " " + i.Size.Name)} x{i.Amount:0.###} = {Order.SumOf(i):0.00}")
                .Concat(order.Applied.Select(d => $"discount {d.Discount.DiscountType.Name} -{d.DiscountSum:0.00}"))
                .Concat(order.PaymentList.Select(p => $"{p.PaymentType.Name} {p.Sum:0.00}"))
                .Append($"total {order.ResultSum:0.00}"));

        internal IDisposable AddButton(ButtonPlace place, string caption, Action<Guid?> press)
        {
            var button = new FrontButton { Place = place, Caption = caption, OnPress = press };
            lock (Gate) ButtonList.Add(button);
            return new Disposer(() => { lock (Gate) ButtonList.Remove(button); });
        }
    }

    internal sealed class Notifications : INotificationService
    {
        public Notification<EntityChangedEventArgs<IOrder>> OrderChanged { get; } = new();
        public Notification<StornedPastOrderInfo> PastOrderStorned { get; } = new();
        public Notification<VoidValue> StopListProductsRemainingAmountsChanged { get; } = new();
        public Notification<(IOrder order, IOperationService operations, IViewManager viewManager)> BeforeOrderBill { get; } = new();
        public Notification<(string barcode, IOrder order, IOperationService operations, IViewManager viewManager)> OrderEditBarcodeScanned { get; } = new();
        public Notification<(CardSlideInfo card, IOrder order, IOperationService operations, IViewManager viewManager)> OrderEditCardSlided { get; } = new();
    }
}
