// Stand-in for the till front program's plug-in API: only the members this project calls.
// The till's data as a plug-in reads it: assortment, organization, security, payments, orders, kitchen.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Data.Common
{
    public enum EntityEventType { Created, Updated, Deleted }

    public sealed class EntityChangedEventArgs<T>
    {
        public EntityChangedEventArgs(T entity, EntityEventType eventType) { Entity = entity; EventType = eventType; }
        public T Entity { get; }
        public EntityEventType EventType { get; }
    }

    /// <summary>The tracks of a magnetic card slid through the reader.</summary>
    public sealed class CardSlideInfo
    {
        public string Track1 { get; init; }
        public string Track2 { get; init; }
        public string FullCardTrack { get; init; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    /// <summary>Who an operation runs as: got from a PIN or the plug-in's own user.</summary>
    public interface ICredentials { }

    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        /// <summary>Whether the user's personal session is open.</summary>
        bool IsSessionOpen { get; }
    }

    public interface IRole
    {
        Guid Id { get; }
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public enum ProductType { Dish, Goods, Modifier, Service }

    public interface IProduct
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        ProductType Type { get; }
        /// <summary>The size scale, null for a product sold without sizes.</summary>
        IProductScale Scale { get; }
        /// <summary>The compound item template, null for a plain product.</summary>
        ICompoundItemTemplate Template { get; }
    }

    public interface IProductScale { Guid Id { get; } string Name { get; } }

    public interface IProductSize { Guid Id { get; } string Name { get; } }

    public interface IProductGroup { Guid Id { get; } string Name { get; } }

    public interface IPriceCategory { Guid Id { get; } string Name { get; } }

    public interface ICompoundItemTemplate
    {
        Guid Id { get; }
        string Name { get; }
        IProductScale Scale { get; }
    }

    /// <summary>A product on the stop list, with the size it is counted for (null: all sizes).</summary>
    public sealed record ProductAndSize(IProduct Product, IProductSize ProductSize);

    public interface IFixedChildModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
    }

    public interface IFixedSimpleModifier
    {
        IProduct Product { get; }
        int MinimumAmount { get; }
    }

    public interface IFixedGroupModifier
    {
        IProductGroup ProductGroup { get; }
        int MinimumAmount { get; }
        IReadOnlyList<IFixedChildModifier> Items { get; }
    }

    public interface IChildModifier : IFixedChildModifier
    {
        int MaximumAmount { get; }
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface ISimpleModifier : IFixedSimpleModifier
    {
        int MaximumAmount { get; }
        int DefaultAmount { get; }
        int FreeOfChargeAmount { get; }
        bool AmountIndependentOfParentAmount { get; }
    }

    public interface IGroupModifier : IFixedGroupModifier
    {
        int MaximumAmount { get; }
        int FreeOfChargeAmount { get; }
        new IReadOnlyList<IChildModifier> Items { get; }
    }

    /// <summary>The bounds a compound item's template sets for one modifier of one product.</summary>
    public interface ITemplatedModifierParams
    {
        IProductGroup ProductGroup { get; }
        IProduct Product { get; }
        int DefaultAmount { get; }
        int? MinimumAmount { get; }
        int? MaximumAmount { get; }
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public interface IRestaurantSection { Guid Id { get; } string Name { get; } }

    public interface ITable
    {
        Guid Id { get; }
        int Number { get; }
        string Name { get; }
        IRestaurantSection RestaurantSection { get; }
        bool IsActive { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal { Guid Id { get; } string Name { get; } }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        ITerminal MainTerminal { get; }
        IPriceCategory PriceCategory { get; }
        ITable DefaultTable { get; }
    }

    public interface ICashRegister { Guid Id { get; } string Name { get; } }

    public interface IPointOfSale { ICashRegister CashRegister { get; } }

    /// <summary>The cash shift open on a register.</summary>
    public interface ICafeSession { int Number { get; } DateTime OpenTime { get; } }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind { Cash, Card, Credit, External }

    public enum FiscalPaymentTypeGroup { Sale, Prepay }

    public enum TaxationSystem { Common, Simplified, SimplifiedMinusExpenses, Patent }

    public interface IPaymentType
    {
        Guid Id { get; }
        string Name { get; }
        PaymentTypeKind Kind { get; }
        bool IsEnabled { get; }
        /// <summary>Whether a payment of this type may be added as already processed outside the till.</summary>
        bool CanBeExternalProcessed { get; }
    }

    public interface IPaymentItem
    {
        Guid Id { get; }
        decimal Sum { get; }
        IPaymentType PaymentType { get; }
        bool IsProcessed { get; }
    }

    /// <summary>Data a payment processor keeps between its calls for one payment.</summary>
    public interface IPaymentDataContext { }
}

namespace Resto.Front.Api.Data.Print
{
    public enum PrinterSelectionMode { Default }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    /// <summary>What goes on the fiscal cheque besides the order.</summary>
    public sealed class ChequeAdditionalInfo
    {
        public ChequeAdditionalInfo(bool needReceipt, string email, string phone, string buyerName, string buyerTaxId, bool sendElectronically)
        {
            NeedReceipt = needReceipt; Email = email; Phone = phone; BuyerName = buyerName; BuyerTaxId = buyerTaxId; SendElectronically = sendElectronically;
        }
        public bool NeedReceipt { get; }
        public string Email { get; }
        public string Phone { get; }
        public string BuyerName { get; }
        public string BuyerTaxId { get; }
        public bool SendElectronically { get; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus { New, Bill, Closed, Deleted }

    public enum OrderServiceType { Common, DeliveryByCourier, DeliveryPickUp }

    public enum WriteoffType { None, Cafe }

    public interface IOrderType
    {
        Guid Id { get; }
        string Name { get; }
        OrderServiceType OrderServiceType { get; }
        bool IsActive { get; }
    }

    public interface IDiscountType
    {
        Guid Id { get; }
        string Name { get; }
        bool IsActive { get; }
        bool Deleted { get; }
        /// <summary>Whether the sum of a discount of this type is given when it is added.</summary>
        bool DiscountByFlexibleSum { get; }
    }

    public interface IRemovalType
    {
        Guid Id { get; }
        string Name { get; }
        WriteoffType WriteoffType { get; }
        bool CommentRequired { get; }
    }

    public interface IOrder : IOrderStub
    {
        int Number { get; }
        string ExternalNumber { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        /// <summary>The sum before discounts.</summary>
        decimal FullSum { get; }
        /// <summary>The sum to pay, discounts taken off.</summary>
        decimal ResultSum { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
        IReadOnlyList<IOrderGuestItem> Guests { get; }
        int EstimatedGuestsCount { get; }
        IReadOnlyList<ITable> Tables { get; }
        IUser Waiter { get; }
        /// <summary>Who closed the order; null while it is open.</summary>
        IUser Cashier { get; }
        IReadOnlyList<IDiscountItem> Discounts { get; }
        IReadOnlyList<IAppliedDiscountItem> AppliedDiscounts { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        /// <summary>For a storno order, the order it storned; null otherwise.</summary>
        Guid? StornedOrderId { get; }
    }

    public interface IOrderGuestItem : IOrderGuestItemStub { string Name { get; } }

    public interface IOrderRootItem : IOrderCookingItemStub
    {
        bool Deleted { get; }
        decimal Amount { get; }
        IProductSize Size { get; }
    }

    public interface IOrderProductItem : IOrderRootItem, IOrderProductItemStub
    {
        IProduct Product { get; }
        string ProductCustomName { get; }
        /// <summary>The item's sum with its share of the order's discounts taken off, modifiers apart.</summary>
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
        IReadOnlyList<IFixedGroupModifier> AvailableGroupModifiers { get; }
        IReadOnlyList<IFixedSimpleModifier> AvailableSimpleModifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderRootItem, IOrderCompoundItemStub
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
        IReadOnlyList<IFixedGroupModifier> AvailableCommonGroupModifiers { get; }
        IReadOnlyList<IFixedSimpleModifier> AvailableCommonSimpleModifiers { get; }
        IReadOnlyList<IFixedGroupModifier> AvailableComponentGroupModifiers { get; }
        IReadOnlyList<IFixedSimpleModifier> AvailableComponentSimpleModifiers { get; }
    }

    public interface IOrderCompoundItemComponent : IOrderCompoundItemComponentStub
    {
        IProduct Product { get; }
        string ProductCustomName { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderModifierItem
    {
        Guid Id { get; }
        bool Deleted { get; }
        IProduct Product { get; }
        /// <summary>The modifier's group; null for a simple modifier.</summary>
        IProductGroup ProductGroup { get; }
        int Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IDiscountItem
    {
        Guid Id { get; }
        IDiscountType DiscountType { get; }
    }

    public interface IAppliedDiscountItem
    {
        IDiscountItem Discount { get; }
        decimal DiscountSum { get; }
        /// <summary>How the discount is spread over the order's items and modifiers, by their ids.</summary>
        IReadOnlyDictionary<Guid, decimal> DiscountSumByOrderItemId { get; }
    }

    /// <summary>A text kept with an order under a plug-in's key.</summary>
    public sealed class ExternalDataItem
    {
        public ExternalDataItem(string value, bool isPublic) { Value = value; IsPublic = isPublic; }
        public string Value { get; }
        public bool IsPublic { get; }
    }

    /// <summary>A closed order, or an order of a closed shift, as the till keeps it for returns.</summary>
    public sealed class PastOrder
    {
        public Guid OrderId { get; init; }
        public int Number { get; init; }
        public string ExternalNumber { get; init; }
        public bool Deleted { get; init; }
        public bool Storned { get; init; }
        public DateTime? CloseTime { get; init; }
        public IRestaurantSection RestaurantSection { get; init; }
        public IOrderType OrderType { get; init; }
        public IReadOnlyList<PastOrderItem> Items { get; init; }
        public IReadOnlyList<PastPaymentItem> Payments { get; init; }
    }

    public sealed record PastOrderItem(Guid Id, IProduct Product, IProductSize Size, decimal Amount, decimal SumWithDiscounts);

    public sealed record PastPaymentItem(IPaymentType PaymentType, decimal Sum);

    public sealed record PastOrderInfo(Guid OrderId, int Number);

    /// <summary>What a storno of a past order did: the order, the storno order, the returned items and money.</summary>
    public sealed class StornedPastOrderInfo
    {
        public PastOrderInfo PastOrderInfo { get; init; }
        public PastOrderInfo StornoOrderInfo { get; init; }
        public IReadOnlyList<PastOrderItem> Items { get; init; }
        public PastPaymentItem Payment { get; init; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public enum KitchenOrderProcessingStatus { New, CookingStarted, CookingCompleted, Packed, Served }

    public enum KitchenOrderItemProcessingStatus { Idle, Cooking, Processed, Served }

    public interface IKitchenOrder
    {
        Guid Id { get; }
        /// <summary>The till order the kitchen order cooks for.</summary>
        Guid BaseOrderId { get; }
        int Number { get; }
        KitchenOrderProcessingStatus ProcessingStatus { get; }
        IReadOnlyList<IKitchenOrderCookingItem> Items { get; }
    }

    public interface IKitchenOrderCookingItem
    {
        Guid Id { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        bool Deleted { get; }
        DateTime? ServeTime { get; }
        IProductSize Size { get; }
    }

    public interface IKitchenOrderProductItem : IKitchenOrderCookingItem
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
    }

    public interface IKitchenOrderCompoundItem : IKitchenOrderCookingItem
    {
        IKitchenOrderComponent PrimaryComponent { get; }
        IKitchenOrderComponent SecondaryComponent { get; }
        IReadOnlyList<IKitchenOrderModifierItem> CommonModifiers { get; }
    }

    public interface IKitchenOrderComponent
    {
        IProduct Product { get; }
        decimal Amount { get; }
        IReadOnlyList<IKitchenOrderModifierItem> Modifiers { get; }
    }

    public interface IKitchenOrderModifierItem
    {
        Guid Id { get; }
        IProduct Product { get; }
        decimal Amount { get; }
        KitchenOrderItemProcessingStatus ProcessingStatus { get; }
        bool Deleted { get; }
        /// <summary>Whether the kitchen cooks the modifier as a dish of its own.</summary>
        bool IsSeparate { get; }
    }
}
