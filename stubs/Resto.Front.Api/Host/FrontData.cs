// Stand-in for the till front program's plug-in API: only the members this project calls.
// What a host loads the stand-in till with: the catalogue, the organization, the users and the stock, by ids (JSON-friendly).
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Host
{
    public sealed class FrontData
    {
        public string ApplicationVersion { get; set; } = "0.0-stand-in";
        public string TerminalName { get; set; } = "Касса 1";
        /// <summary>Whether this terminal is the main one of its group.</summary>
        public bool MainTerminal { get; set; } = true;
        public bool ShiftOpen { get; set; }
        /// <summary>The terminal group's price category; null for the base price list.</summary>
        public Guid? PriceCategoryId { get; set; }
        public Guid? DefaultTableId { get; set; }
        public List<PriceCategoryData> PriceCategories { get; set; } = new();
        public List<ScaleData> Scales { get; set; } = new();
        public List<GroupData> ProductGroups { get; set; } = new();
        public List<ProductData> Products { get; set; } = new();
        public List<TemplateData> Templates { get; set; } = new();
        public List<SectionData> Sections { get; set; } = new();
        public List<TableData> Tables { get; set; } = new();
        public List<PaymentTypeData> PaymentTypes { get; set; } = new();
        public List<DiscountTypeData> DiscountTypes { get; set; } = new();
        public List<OrderTypeData> OrderTypes { get; set; } = new();
        public List<RemovalTypeData> RemovalTypes { get; set; } = new();
        public List<UserData> Users { get; set; } = new();
        public List<StockData> Stock { get; set; } = new();
        /// <summary>The taxation systems the till offers for a storno.</summary>
        public List<TaxationSystem> StornoTaxations { get; set; } = new();
        /// <summary>The only taxation system the fiscal register accepts; null: any.</summary>
        public TaxationSystem? FiscalTaxation { get; set; }
    }

    public sealed record PriceData(Guid ProductId, Guid? SizeId, decimal Price);

    public sealed record PriceCategoryData(Guid Id, string Name, List<PriceData> Prices = null);

    public sealed record SizeData(Guid Id, string Name);

    public sealed record ScaleData(Guid Id, string Name, List<SizeData> Sizes);

    public sealed record GroupData(Guid Id, string Name);

    public sealed record ModifierData(Guid ProductId, int Min = 0, int Max = 1, int Default = 0, int Free = 0, bool Independent = false);

    public sealed record GroupModifierData(Guid GroupId, int Min, int Max, List<ModifierData> Items, int Free = 0);

    public sealed record TemplatedParamData(Guid? GroupId, Guid? ProductId, int Default = 0, int? Min = null, int? Max = null);

    /// <summary>
    /// A product. Price is the base price; SizePrices the base price per size of the scale.
    /// A product of type Dish goes to the kitchen; a modifier product of another type than Modifier
    /// is cooked as a dish of its own.
    /// </summary>
    public sealed record ProductData(Guid Id, string Name, ProductType Type = ProductType.Dish, decimal Price = 0, bool Active = true,
        Guid? ScaleId = null, Dictionary<Guid, decimal> SizePrices = null, List<Guid> DisabledSizes = null,
        List<GroupModifierData> GroupModifiers = null, List<ModifierData> SimpleModifiers = null,
        Guid? TemplateId = null, List<TemplatedParamData> TemplatedParams = null, string Barcode = null);

    /// <summary>A compound item template: modifiers common to the whole item, and those each component takes.</summary>
    public sealed record TemplateData(Guid Id, string Name, Guid? ScaleId = null, List<GroupModifierData> CommonGroups = null,
        List<GroupModifierData> SplittableGroups = null, List<ModifierData> CommonSimple = null);

    public sealed record SectionData(Guid Id, string Name) : IRestaurantSection;

    public sealed record TableData(Guid Id, int Number, string Name, Guid SectionId, bool Active = true);

    /// <summary>A payment type; PaymentSystemKey binds it to the plug-in payment processor of that key.</summary>
    public sealed record PaymentTypeData(Guid Id, string Name, PaymentTypeKind Kind = PaymentTypeKind.Cash, bool IsEnabled = true,
        bool CanBeExternalProcessed = false, string PaymentSystemKey = null, bool UsableForStorno = true) : IPaymentType;

    public sealed record DiscountTypeData(Guid Id, string Name, bool IsActive = true, bool Deleted = false, bool DiscountByFlexibleSum = true) : IDiscountType;

    public sealed record OrderTypeData(Guid Id, string Name, OrderServiceType OrderServiceType = OrderServiceType.Common, bool IsActive = true) : IOrderType;

    public sealed record RemovalTypeData(Guid Id, string Name, WriteoffType WriteoffType = WriteoffType.None, bool CommentRequired = false) : IRemovalType;

    /// <summary>A user; Rights are permission codes, Roles the roles a personal session opens with.</summary>
    public sealed record UserData(Guid Id, string Name, string Pin, List<string> Roles = null, List<string> Rights = null, bool SessionOpen = false);

    /// <summary>A stop-list entry: what is left of a product (of a size, or of all sizes when SizeId is null).</summary>
    public sealed record StockData(Guid ProductId, Guid? SizeId, decimal Amount);
}
