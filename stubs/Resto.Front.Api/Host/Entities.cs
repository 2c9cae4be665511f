// Stand-in for the till front program's plug-in API: only the members this project calls.
// The stand-in till's own entities: catalogue records, and the orders and kitchen orders it keeps (copied on every read).
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Host
{
    internal sealed record Size(Guid Id, string Name) : IProductSize;
    internal sealed record Scale(Guid Id, string Name, IReadOnlyList<IProductSize> Sizes) : IProductScale;
    internal sealed record Group(Guid Id, string Name) : IProductGroup;
    internal sealed record PriceCategory(Guid Id, string Name, Dictionary<(Guid, Guid?), decimal> Prices) : IPriceCategory;
    internal sealed record Table(Guid Id, int Number, string Name, IRestaurantSection RestaurantSection, bool IsActive) : ITable;
    internal sealed record Terminal(Guid Id, string Name) : ITerminal;
    internal sealed record TerminalsGroup(Guid Id, ITerminal MainTerminal, IPriceCategory PriceCategory, ITable DefaultTable) : ITerminalsGroup;
    internal sealed record CashRegister(Guid Id, string Name) : ICashRegister;
    internal sealed record PointOfSale(ICashRegister CashRegister) : IPointOfSale;
    internal sealed record CafeSession(int Number, DateTime OpenTime) : ICafeSession;
    internal sealed record Role(Guid Id, string Name) : IRole;
    internal sealed record Credentials(User User) : ICredentials;
    internal sealed record PaymentDataContext : IPaymentDataContext;
    internal sealed record TemplatedParams(IProductGroup ProductGroup, IProduct Product, int DefaultAmount, int? MinimumAmount, int? MaximumAmount)
        : ITemplatedModifierParams;

    internal sealed record Modifier(IProduct Product, int MinimumAmount, int MaximumAmount, int DefaultAmount, int FreeOfChargeAmount,
        bool AmountIndependentOfParentAmount) : IChildModifier, ISimpleModifier;

    internal sealed record GroupModifier(IProductGroup ProductGroup, int MinimumAmount, int MaximumAmount, int FreeOfChargeAmount,
        IReadOnlyList<IChildModifier> Items) : IGroupModifier
    {
        IReadOnlyList<IFixedChildModifier> IFixedGroupModifier.Items => Items;
    }

    internal sealed record Template(Guid Id, string Name, IProductScale Scale, IReadOnlyList<IGroupModifier> CommonGroups,
        IReadOnlyList<IGroupModifier> SplittableGroups, IReadOnlyList<ISimpleModifier> CommonSimple) : ICompoundItemTemplate;

    internal sealed class Product : IProduct
    {
        public Guid Id { get; init; }
        public string Name { get; init; }
        public bool IsActive { get; init; }
        public ProductType Type { get; init; }
        public IProductScale Scale { get; set; }
        public ICompoundItemTemplate Template { get; set; }
        public decimal Price { get; init; }
        public Dictionary<Guid, decimal> SizePrices { get; init; }
        public List<IProductSize> DisabledSizes { get; set; } = new();
        public List<IGroupModifier> Groups { get; set; } = new();
        public List<ISimpleModifier> Simple { get; set; } = new();
        public List<ITemplatedModifierParams> Params { get; set; } = new();
        public string Barcode { get; init; }
        public override string ToString() => Name;
    }

    internal sealed class User : IUser
    {
        public Guid Id { get; init; }
        public string Name { get; init; }
        public bool IsSessionOpen { get; set; }
        public string Pin { get; init; }
        public List<IRole> Roles { get; init; } = new();
        public HashSet<string> Rights { get; init; } = new();
    }

    internal sealed class Guest : IOrderGuestItem
    {
        public Guid Id { get; init; }
        public string Name { get; init; }
    }

    internal sealed class Payment : IPaymentItem
    {
        public Guid Id { get; init; }
        public decimal Sum { get; init; }
        public IPaymentType PaymentType { get; init; }
        public bool IsProcessed { get; set; }
        public string AdditionalData { get; init; }
        public Payment Clone() => (Payment)MemberwiseClone();
    }

    internal sealed class Discount : IDiscountItem
    {
        public Guid Id { get; init; }
        public IDiscountType DiscountType { get; init; }
        public decimal Sum { get; init; }
    }

    internal sealed class AppliedDiscount : IAppliedDiscountItem
    {
        public IDiscountItem Discount { get; init; }
        public decimal DiscountSum { get; init; }
        public IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; init; }
    }

    internal sealed class ModifierItem : IOrderModifierItem
    {
        public Guid Id { get; init; }
        public bool Deleted { get; set; }
        public IProduct Product { get; init; }
        public IProductGroup ProductGroup { get; init; }
        public int Amount { get; set; }
        public decimal Price { get; init; }
        public int Free { get; init; }
        public bool Independent { get; init; }
        public decimal ResultSum { get; set; }
        public ModifierItem Clone() => (ModifierItem)MemberwiseClone();
        /// <summary>Free amounts cost nothing; a dependent modifier counts once per unit of its parent.</summary>
        public decimal Cost(decimal parentAmount) => Price * Math.Max(0, Amount - Free) * (Independent ? 1 : parentAmount);
    }

    internal abstract class Item : IOrderRootItem
    {
        public Guid Id { get; init; }
        public bool Deleted { get; set; }
        public decimal Amount { get; set; }
        public IProductSize Size { get; init; }
        public Guid? GuestId { get; init; }
        public abstract IProduct MainProduct { get; }
        public abstract Item Clone();
        protected static List<ModifierItem> Copy(List<ModifierItem> list) => list.Select(m => m.Clone()).ToList();
    }

    internal sealed class ProductItem : Item, IOrderProductItem
    {
        public IProduct Product { get; init; }
        public string ProductCustomName { get; init; }
        public decimal Price { get; init; }
        public decimal ResultSum { get; set; }
        public bool MarkingCodeSkipped { get; set; }
        public List<ModifierItem> Modifiers { get; set; } = new();
        public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
        public IReadOnlyList<IFixedGroupModifier> AvailableGroupModifiers { get; init; }
        public IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; init; }
        public override IProduct MainProduct => Product;
        public override Item Clone() { var c = (ProductItem)MemberwiseClone(); c.Modifiers = Copy(Modifiers); return c; }
    }

    internal sealed class Component : IOrderCompoundItemComponent
    {
        public Guid Id { get; init; }
        public IProduct Product { get; init; }
        public string ProductCustomName { get; init; }
        public decimal Price { get; init; }
        public decimal ResultSum { get; set; }
        public List<ModifierItem> ModifierList { get; set; } = new();
        public IReadOnlyList<IOrderModifierItem> Modifiers => ModifierList;
        public Component Clone() { var c = (Component)MemberwiseClone(); c.ModifierList = ModifierList.Select(m => m.Clone()).ToList(); return c; }
    }

    internal sealed class CompoundItem : Item, IOrderCompoundItem
    {
        public IProduct Product { get; init; }
        public Component Primary { get; set; }
        public Component Secondary { get; set; }
        public List<ModifierItem> Common { get; set; } = new();
        public IOrderCompoundItemComponent PrimaryComponent => Primary;
        public IOrderCompoundItemComponent SecondaryComponent => Secondary;
        public IReadOnlyList<IOrderModifierItem> CommonModifiers => Common;
        public IReadOnlyList<IFixedGroupModifier> AvailableCommonGroupModifiers { get; init; }
        public IReadOnlyList<IFixedSimpleModifier> AvailableCommonSimpleModifiers { get; init; }
        public IReadOnlyList<IFixedGroupModifier> AvailableComponentGroupModifiers { get; init; }
        public IReadOnlyList<IFixedSimpleModifier> AvailableComponentSimpleModifiers { get; init; }
        public override IProduct MainProduct => Product;
        public override Item Clone()
        {
            var c = (CompoundItem)MemberwiseClone();
            (c.Primary, c.Secondary, c.Common) = (Primary?.Clone(), Secondary?.Clone(), Copy(Common));
            return c;
        }
    }

    /// <summary>A stub the edit session hands out for what it creates; its id becomes the entity's id.</summary>
    internal sealed record NewStub(Guid Id) : IOrderStub, IOrderGuestItemStub, IOrderProductItemStub, IOrderCompoundItemStub, IOrderCompoundItemComponentStub;

    internal sealed class Order : IOrder
    {
        public Guid Id { get; init; }
        public int Number { get; init; }
        public string ExternalNumber { get; set; }
        public OrderStatus Status { get; set; }
        public DateTime OpenTime { get; init; }
        public DateTime? CloseTime { get; set; }
        public decimal FullSum { get; set; }
        public decimal ResultSum { get; set; }
        public int EstimatedGuestsCount { get; set; }
        public IUser Waiter { get; set; }
        public IUser Cashier { get; set; }
        public Guid? StornedOrderId { get; init; }
        public IOrderType OrderType { get; set; }
        public string Comment { get; set; }
        public int Revision { get; set; }
        public bool Storned { get; set; }
        public ChequeAdditionalInfo Cheque { get; set; }
        public List<Item> ItemList { get; set; } = new();
        public List<Guest> GuestList { get; set; } = new();
        public List<ITable> TableList { get; set; } = new();
        public List<Discount> DiscountList { get; set; } = new();
        public List<AppliedDiscount> Applied { get; set; } = new();
        public List<Payment> PaymentList { get; set; } = new();
        public Dictionary<string, ExternalDataItem> Data { get; set; } = new();

        public IReadOnlyList<IOrderRootItem> Items => ItemList;
        public IReadOnlyList<IOrderGuestItem> Guests => GuestList;
        public IReadOnlyList<ITable> Tables => TableList;
        public IReadOnlyList<IDiscountItem> Discounts => DiscountList;
        public IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts => Applied;
        public IReadOnlyList<IPaymentItem> Payments => PaymentList;
        public bool Open => Status is OrderStatus.New or OrderStatus.Bill;

        public Order Clone()
        {
            var c = (Order)MemberwiseClone();
            c.ItemList = ItemList.Select(i => i.Clone()).ToList();
            (c.GuestList, c.TableList, c.DiscountList, c.Applied) = (new(GuestList), new(TableList), new(DiscountList), new(Applied));
            c.PaymentList = PaymentList.Select(p => p.Clone()).ToList();
            c.Data = new(Data);
            return c;
        }

        /// <summary>
        /// Prices every item and modifier, then takes the discounts off in their order, each spread
        /// over the positions in proportion to their cost.
        /// </summary>
        public void Recalculate()
        {
            // A storno order keeps the sums it was made with.
            if (StornedOrderId != null) return;
            var positions = new List<(Guid Id, decimal Cost, Action<decimal> Set)>();
            void Add(Guid id, decimal cost, Action<decimal> set) => positions.Add((id, cost, set));
            void AddModifiers(List<ModifierItem> list, decimal parent, bool deleted)
            {
                foreach (var m in list)
                    if (deleted || m.Deleted) m.ResultSum = 0;
                    else Add(m.Id, m.Cost(parent), v => m.ResultSum = v);
            }
            foreach (var item in ItemList)
            {
                if (item is ProductItem p)
                {
                    if (p.Deleted) p.ResultSum = 0; else Add(p.Id, p.Price * p.Amount, v => p.ResultSum = v);
                    AddModifiers(p.Modifiers, p.Amount, p.Deleted);
                }
                else if (item is CompoundItem c)
                {
                    foreach (var part in new[] { c.Primary, c.Secondary }.Where(x => x != null))
                    {
                        if (c.Deleted) part.ResultSum = 0; else Add(part.Id, part.Price * c.Amount, v => part.ResultSum = v);
                        AddModifiers(part.ModifierList, c.Amount, c.Deleted);
                    }
                    AddModifiers(c.Common, c.Amount, c.Deleted);
                }
            }

            var full = positions.Sum(x => x.Cost);
            var left = positions.ToDictionary(x => x.Id, x => x.Cost);
            Applied = new List<AppliedDiscount>();
            foreach (var discount in DiscountList)
            {
                var base_ = left.Values.Sum();
                var sum = Math.Min(discount.Sum, base_);
                var shares = new Dictionary<Guid, decimal>();
                var rest = sum;
                var priced = positions.Where(x => left[x.Id] > 0).ToList();
                for (var i = 0; i < priced.Count && sum > 0; i++)
                {
                    var id = priced[i].Id;
                    var share = i == priced.Count - 1 ? rest : Math.Min(rest, Math.Round(sum * left[id] / base_, 2));
                    shares[id] = share;
                    left[id] -= share;
                    rest -= share;
                }
                Applied.Add(new AppliedDiscount { Discount = discount, DiscountSum = sum, DiscountSumByOrderItemId = shares });
            }
            foreach (var x in positions) x.Set(left[x.Id]);
            FullSum = full;
            ResultSum = left.Values.Sum();
        }

        public PastOrder ToPast() => new PastOrder
        {
            OrderId = Id, Number = Number, ExternalNumber = ExternalNumber, Deleted = Status == OrderStatus.Deleted, Storned = Storned,
            CloseTime = CloseTime, RestaurantSection = TableList.FirstOrDefault()?.RestaurantSection, OrderType = OrderType,
            Items = ItemList.Where(i => !i.Deleted).Select(i => new PastOrderItem(i.Id, i.MainProduct, i.Size, i.Amount, SumOf(i))).ToList(),
            Payments = PaymentList.Select(p => new PastPaymentItem(p.PaymentType, p.Sum)).ToList(),
        };

        /// <summary>An item's sum with its modifiers and its share of the discounts.</summary>
        public static decimal SumOf(Item item) => item switch
        {
            ProductItem p => p.ResultSum + p.Modifiers.Sum(m => m.ResultSum),
            CompoundItem c => new[] { c.Primary, c.Secondary }.Where(x => x != null).Sum(x => x.ResultSum + x.ModifierList.Sum(m => m.ResultSum))
                + c.Common.Sum(m => m.ResultSum),
            _ => 0,
        };
    }

    internal sealed class KitchenModifier : IKitchenOrderModifierItem
    {
        public Guid Id { get; init; }
        public IProduct Product { get; init; }
        public decimal Amount { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public bool Deleted { get; set; }
        public bool IsSeparate { get; init; }
    }

    internal sealed class KitchenComponent : IKitchenOrderComponent
    {
        public IProduct Product { get; init; }
        public decimal Amount { get; set; }
        public List<KitchenModifier> ModifierList { get; init; }
        public IReadOnlyList<IKitchenOrderModifierItem> Modifiers => ModifierList;
    }

    /// <summary>One kitchen line; a compound line has components (and is read through KitchenCompound), a product line its product.</summary>
    internal sealed class KitchenItem : IKitchenOrderProductItem
    {
        public Guid Id { get; init; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
        public bool Deleted { get; set; }
        public DateTime? ServeTime { get; set; }
        public IProductSize Size { get; init; }
        public IProduct Product { get; init; }
        public decimal Amount { get; set; }
        public List<KitchenModifier> ModifierList { get; init; } = new();
        public IReadOnlyList<IKitchenOrderModifierItem> Modifiers => ModifierList;
        public KitchenComponent Primary { get; init; }
        public KitchenComponent Secondary { get; init; }
        public IEnumerable<KitchenModifier> AllModifiers =>
            ModifierList.Concat(Primary?.ModifierList ?? new()).Concat(Secondary?.ModifierList ?? new());
    }

    /// <summary>Product lines and compound lines are told apart by type, as the kitchen API's readers do.</summary>
    internal sealed class KitchenCompound : IKitchenOrderCompoundItem
    {
        public KitchenCompound(KitchenItem item) { Item = item; }
        public KitchenItem Item { get; }
        public Guid Id => Item.Id;
        public KitchenOrderItemProcessingStatus ProcessingStatus => Item.ProcessingStatus;
        public bool Deleted => Item.Deleted;
        public DateTime? ServeTime => Item.ServeTime;
        public IProductSize Size => Item.Size;
        public IKitchenOrderComponent PrimaryComponent => Item.Primary;
        public IKitchenOrderComponent SecondaryComponent => Item.Secondary;
        public IReadOnlyList<IKitchenOrderModifierItem> CommonModifiers => Item.ModifierList;
    }

    internal sealed class KitchenOrder : IKitchenOrder
    {
        public Guid Id { get; init; }
        public Guid BaseOrderId { get; init; }
        public int Number { get; init; }
        public KitchenOrderProcessingStatus ProcessingStatus { get; set; }
        public bool BaseDeleted { get; set; }
        public List<KitchenItem> ItemList { get; init; } = new();
        public IReadOnlyList<IKitchenOrderCookingItem> Items =>
            ItemList.Select(i => i.Primary != null ? new KitchenCompound(i) : (IKitchenOrderCookingItem)i).ToList();

        /// <summary>A copy: the status and amounts as they are now, not as they will be.</summary>
        public KitchenOrder Clone() => new KitchenOrder
        {
            Id = Id, BaseOrderId = BaseOrderId, Number = Number, ProcessingStatus = ProcessingStatus, BaseDeleted = BaseDeleted,
            ItemList = ItemList.Select(i => new KitchenItem
            {
                Id = i.Id, ProcessingStatus = i.ProcessingStatus, Deleted = i.Deleted, ServeTime = i.ServeTime, Size = i.Size,
                Product = i.Product, Amount = i.Amount, ModifierList = Copy(i.ModifierList), Primary = Copy(i.Primary), Secondary = Copy(i.Secondary),
            }).ToList(),
        };

        private static List<KitchenModifier> Copy(List<KitchenModifier> list) => list.Select(m => new KitchenModifier
        {
            Id = m.Id, Product = m.Product, Amount = m.Amount, ProcessingStatus = m.ProcessingStatus, Deleted = m.Deleted, IsSeparate = m.IsSeparate,
        }).ToList();

        private static KitchenComponent Copy(KitchenComponent c) =>
            c == null ? null : new KitchenComponent { Product = c.Product, Amount = c.Amount, ModifierList = Copy(c.ModifierList) };

        /// <summary>The order's status follows its live lines: all served, all cooked, any started, or none.</summary>
        public void Recompute()
        {
            var live = ItemList.Where(i => !i.Deleted).Select(i => i.ProcessingStatus).ToList();
            if (live.Count == 0) return;
            ProcessingStatus = live.All(s => s == KitchenOrderItemProcessingStatus.Served) ? KitchenOrderProcessingStatus.Served
                : live.All(s => s >= KitchenOrderItemProcessingStatus.Processed) ? KitchenOrderProcessingStatus.CookingCompleted
                : live.Any(s => s != KitchenOrderItemProcessingStatus.Idle) ? KitchenOrderProcessingStatus.CookingStarted
                : KitchenOrderProcessingStatus.New;
        }
    }
}
