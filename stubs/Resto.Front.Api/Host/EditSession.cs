// Stand-in for the till front program's plug-in API: only the members this project calls.
// The edit session: queued changes, applied to copies of the orders and stored only when every change went through.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.Host
{
    internal sealed class EditSession : IEditSession
    {
        private readonly List<Action<Batch>> _changes = new();

        /// <summary>Applies the changes to copies of the orders they touch; the caller stores the copies.</summary>
        internal Batch Apply(FrontState state, bool screen, User user)
        {
            var batch = new Batch(state, screen, user);
            foreach (var change in _changes) change(batch);
            return batch;
        }

        private IOrderStub Queue(IOrderStub order, Action<Batch, Order> change)
        {
            _changes.Add(b => change(b, b.Get(order)));
            return order;
        }

        private static NewStub NewId() => new NewStub(Guid.NewGuid());

        public IOrderStub CreateOrder(IEnumerable<ITable> tables, bool useDefaultTableWhenNone, bool addDefaultGuest, IUser waiter)
        {
            var stub = NewId();
            var wanted = tables?.ToList() ?? new List<ITable>();
            _changes.Add(b => b.Create(stub.Id, wanted, useDefaultTableWhenNone, addDefaultGuest, waiter));
            return stub;
        }

        public void ChangeOrderExternalNumber(string externalNumber, IOrderStub order) => Queue(order, (b, o) => o.ExternalNumber = externalNumber);

        public void SetOrderType(IOrderType orderType, IOrderStub order) => Queue(order, (b, o) =>
            o.OrderType = b.S.OrderTypes.FirstOrDefault(t => t.Id == orderType?.Id) ?? throw new EntityNotFoundException($"no order type {orderType?.Id}"));

        public void ChangeOrderComment(string comment, IOrderStub order) => Queue(order, (b, o) => o.Comment = comment);

        public IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order)
        {
            var stub = NewId();
            Queue(order, (b, o) => o.GuestList.Add(new Guest { Id = stub.Id, Name = name ?? $"Guest {o.GuestList.Count + 1}" }));
            return stub;
        }

        public IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size)
        {
            Queue(order, (b, o) =>
            {
                var p = b.Sellable(product, o, id, guest, amount);
                if (p.Template != null) throw new ConstraintViolationException($"«{p.Name}» has a template: add it as a compound item");
                var s = b.SizeOf(p, p.Scale, size);
                b.S.CheckStock(p, s, amount);
                o.ItemList.Add(new ProductItem
                {
                    Id = id, Amount = amount, Product = p, Size = s, GuestId = guest?.Id, Price = b.S.Price(p, s),
                    AvailableGroupModifiers = p.Groups, AvailableSimpleModifiers = p.Simple,
                });
            });
            return new NewStub(id);
        }

        public IOrderCompoundItemStub AddOrderCompoundItem(Guid id, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size)
        {
            Queue(order, (b, o) =>
            {
                var p = b.Sellable(product, o, id, guest, 1);
                var t = p.Template as Template ?? throw new ConstraintViolationException($"«{p.Name}» has no compound item template");
                o.ItemList.Add(new CompoundItem
                {
                    Id = id, Amount = 1, Product = p, Size = b.SizeOf(p, t.Scale, size), GuestId = guest?.Id,
                    AvailableCommonGroupModifiers = t.CommonGroups, AvailableCommonSimpleModifiers = t.CommonSimple,
                    AvailableComponentGroupModifiers = t.SplittableGroups, AvailableComponentSimpleModifiers = p.Simple,
                });
            });
            return new NewStub(id);
        }

        public IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem)
        {
            var stub = NewId();
            Queue(order, (b, o) =>
            {
                var c = o.ItemList.OfType<CompoundItem>().FirstOrDefault(i => i.Id == compoundItem.Id) ?? throw new EntityNotFoundException($"no compound item {compoundItem.Id}");
                if (c.Primary != null) throw new ConstraintViolationException("the compound item has its primary component");
                var p = b.S.ProductOf(product);
                b.S.CheckStock(p, c.Size, c.Amount);
                c.Primary = new Component { Id = stub.Id, Product = p, Price = b.S.Price(p, c.Size) };
            });
            return stub;
        }

        public void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderItemStub parent, decimal? price, string comment) =>
            Queue(order, (b, o) =>
            {
                var p = b.S.ProductOf(product);
                var (list, groups, simple) = b.ModifierPlace(o, parent);
                IFixedChildModifier child;
                if (productGroup != null)
                    child = groups.FirstOrDefault(g => g.ProductGroup.Id == productGroup.Id)?.Items.FirstOrDefault(c => c.Product.Id == p.Id);
                else
                    child = simple.FirstOrDefault(s => s.Product.Id == p.Id) as IFixedChildModifier;
                if (child is not IChildModifier scheme)
                    throw new ConstraintViolationException($"«{p.Name}» is not a modifier{(productGroup == null ? "" : " of group " + productGroup.Name)} of this item");
                if (amount <= 0 || scheme.MaximumAmount > 0 && amount > scheme.MaximumAmount)
                    throw new ConstraintViolationException($"«{p.Name}»: {amount} is outside 1..{scheme.MaximumAmount}");
                list.Add(new ModifierItem
                {
                    Id = Guid.NewGuid(), Product = p, ProductGroup = productGroup == null ? null : b.S.Groups[productGroup.Id], Amount = amount,
                    Price = price ?? b.S.Price(p, null), Free = scheme.FreeOfChargeAmount, Independent = scheme.AmountIndependentOfParentAmount,
                });
            });

        public void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order) => Queue(order, (b, o) =>
        {
            var it = o.ItemList.FirstOrDefault(i => i.Id == item.Id && !i.Deleted) ?? throw new EntityNotFoundException($"no item {item.Id}");
            if (amount <= 0) throw new ConstraintViolationException($"amount {amount} is not positive");
            b.S.CheckStock(it.MainProduct, it.Size, amount, it.Id);
            it.Amount = amount;
        });

        public void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order) => Queue(order, (b, o) =>
        {
            var t = b.S.DiscountTypes.FirstOrDefault(d => d.Id == discountType?.Id && !d.Deleted) ?? throw new EntityNotFoundException($"no discount type {discountType?.Id}");
            if (!t.IsActive || !t.DiscountByFlexibleSum) throw new ConstraintViolationException($"discount type «{t.Name}» takes no flexible sum");
            if (sum < 0) throw new ConstraintViolationException($"discount sum {sum} is negative");
            o.DiscountList.Add(new Discount { Id = Guid.NewGuid(), DiscountType = t, Sum = sum });
        });

        public void DeleteDiscount(IDiscountItem discount, IOrderStub order) => Queue(order, (b, o) =>
            o.DiscountList.Remove(o.DiscountList.FirstOrDefault(d => d.Id == discount.Id) ?? throw new EntityNotFoundException($"no discount {discount.Id}")));

        public void AddExternalPaymentItem(Guid id, decimal sum, bool isProcessedExternally, string additionalData, string externalTransactionId,
            IPaymentType paymentType, IOrderStub order, bool? isFiscalizedExternally, string comment) => Queue(order, (b, o) =>
        {
            var t = b.S.PaymentTypes.FirstOrDefault(x => x.Id == paymentType?.Id) ?? throw new EntityNotFoundException($"no payment type {paymentType?.Id}");
            if (!t.IsEnabled) throw new ConstraintViolationException($"payment type «{t.Name}» is off");
            if (isProcessedExternally && !t.CanBeExternalProcessed) throw new ConstraintViolationException($"payment type «{t.Name}» cannot be added as processed");
            if (sum <= 0) throw new ConstraintViolationException($"payment sum {sum} is not positive");
            if (b.S.Orders.Concat(b.Orders.Values).Any(x => x.PaymentList.Any(p => p.Id == id))) throw new DuplicatedIdException($"payment {id} exists");
            o.PaymentList.Add(new Payment { Id = id, Sum = sum, PaymentType = t, IsProcessed = isProcessedExternally, AdditionalData = additionalData });
        });

        public void AddOrderExternalData(string key, ExternalDataItem item, IOrderStub order) => Queue(order, (b, o) =>
        {
            if (!o.Data.TryAdd(key, item)) throw new ConstraintViolationException($"order {o.Number} already has data under {key}");
        });

        public void DeleteOrderExternalData(string key, IOrderStub order) => Queue(order, (b, o) =>
        {
            if (!o.Data.Remove(key)) throw new EntityNotFoundException($"order {o.Number} has no data under {key}");
        });

        /// <summary>This stand-in sells no combos, so no order holds one.</summary>
        public void ChangeComboPrice(decimal price, Guid comboId, IOrderStub order) =>
            Queue(order, (b, o) => throw new EntityNotFoundException($"order {o.Number} has no combo {comboId}"));

        public void SkipScanningOrderItemMarkingCode(IOrderProductItemStub item, IOrderStub order) => Queue(order, (b, o) =>
            (o.ItemList.OfType<ProductItem>().FirstOrDefault(i => i.Id == item.Id) ?? throw new EntityNotFoundException($"no item {item.Id}")).MarkingCodeSkipped = true);
    }

    /// <summary>The orders one submit changes: working copies, and the ones it creates.</summary>
    internal sealed class Batch
    {
        public Batch(FrontState state, bool screen, User user) { S = state; Screen = screen; User = user; }
        public FrontState S { get; }
        public bool Screen { get; }
        public User User { get; }
        public Dictionary<Guid, Order> Orders { get; } = new();
        public HashSet<Guid> Created { get; } = new();

        public Order Get(IOrderStub stub) =>
            Orders.TryGetValue(stub.Id, out var order) ? order : Orders[stub.Id] = S.Editable(stub, Screen).Clone();

        public void Create(Guid id, List<ITable> tables, bool useDefaultTable, bool addGuest, IUser waiter)
        {
            S.NeedShift();
            var order = new Order { Id = id, Number = S.OrderNumber + 1 + Created.Count, Status = OrderStatus.New, OpenTime = DateTime.Now, Waiter = waiter ?? User };
            order.TableList = tables.Select(t => (ITable)S.Tables.FirstOrDefault(x => x.Id == t.Id && x.IsActive) ?? throw new EntityNotFoundException($"no table {t.Id}")).ToList();
            if (order.TableList.Count == 0 && useDefaultTable && S.Group.DefaultTable != null) order.TableList.Add(S.Group.DefaultTable);
            if (addGuest) order.GuestList.Add(new Guest { Id = Guid.NewGuid(), Name = "Guest 1" });
            Orders[id] = order;
            Created.Add(id);
        }

        /// <summary>The live product of a new line, checked for the line's order, id, guest and amount.</summary>
        public Product Sellable(IProduct product, Order order, Guid id, IOrderGuestItemStub guest, decimal amount)
        {
            var p = S.ProductOf(product);
            if (!p.IsActive) throw new ConstraintViolationException($"«{p.Name}» is not on sale");
            if (amount <= 0) throw new ConstraintViolationException($"amount {amount} is not positive");
            if (order.ItemList.Any(i => i.Id == id)) throw new DuplicatedIdException($"item {id} exists");
            if (guest != null && order.GuestList.All(g => g.Id != guest.Id)) throw new EntityNotFoundException($"no guest {guest.Id}");
            return p;
        }

        public IProductSize SizeOf(Product product, IProductScale scale, IProductSize size)
        {
            if (scale == null) return size == null ? null : throw new ConstraintViolationException($"«{product.Name}» is sold without sizes");
            if (size == null || !S.Scales[scale.Id].Sizes.Any(z => z.Id == size.Id))
                throw new ConstraintViolationException($"«{product.Name}» needs a size of scale {scale.Name}");
            if (product.DisabledSizes.Any(z => z.Id == size.Id)) throw new ConstraintViolationException($"«{product.Name}» is not sold in size {size.Name}");
            return S.Sizes[size.Id];
        }

        /// <summary>Where a modifier of that parent goes, and the modifiers the parent's scheme allows.</summary>
        public (List<ModifierItem> List, IReadOnlyList<IFixedGroupModifier> Groups, IReadOnlyList<IFixedSimpleModifier> Simple) ModifierPlace(Order order, IOrderItemStub parent)
        {
            foreach (var item in order.ItemList.Where(i => !i.Deleted))
            {
                if (item is ProductItem p && p.Id == parent.Id) return (p.Modifiers, p.AvailableGroupModifiers, p.AvailableSimpleModifiers);
                if (item is not CompoundItem c) continue;
                if (c.Id == parent.Id) return (c.Common, c.AvailableCommonGroupModifiers, c.AvailableCommonSimpleModifiers);
                foreach (var part in new[] { c.Primary, c.Secondary })
                    if (part?.Id == parent.Id) return (part.ModifierList, c.AvailableComponentGroupModifiers, c.AvailableComponentSimpleModifiers);
            }
            throw new EntityNotFoundException($"no item {parent.Id} in order {order.Number}");
        }
    }

    internal sealed class SessionResult : IEditSessionResult
    {
        private readonly Dictionary<Guid, IOrder> _orders;
        public SessionResult(IEnumerable<Order> orders) { _orders = orders.ToDictionary(o => o.Id, o => (IOrder)o.Clone()); }
        public IOrder Get(IOrderStub order) =>
            _orders.TryGetValue(order.Id, out var o) ? o : throw new EntityNotFoundException($"the session did not change order {order.Id}");
    }
}
