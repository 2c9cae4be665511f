/*
 * Shapes the gateway's welcome reply, which the channel reads right after hello to learn the point
 * id, the gateway version and the point's feature settings. The channel checks Type against
 * "welcome". A settings object that is absent keeps the empty default. Flags missing from the JSON
 * keep false or null.
 */
using System;

namespace Velnoren.Iiko.Core.Protocol;

internal sealed class GatewayWelcome
{
    public string Type { get; set; } = "";
    public Guid PointId { get; set; }
    public WelcomeSettings Settings { get; set; } = new();
    public ComponentVersion? Gateway { get; set; }
}

// Настройки точки из welcome.
internal sealed class WelcomeSettings
{
    public bool ShowHoldsOnTill { get; set; }
    public bool KitchenServed { get; set; }
    public bool LoyaltyOrders { get; set; }
    public Guid? LoyaltyDiscountTypeId { get; set; }
    public bool LoyaltyOffers { get; set; }
    public Guid? LoyaltyOfferDiscountTypeId { get; set; }
    public bool ModifierSchemes { get; set; }
    public bool Receipts { get; set; }
    public string? CashierPin { get; set; }
    public bool GuestOrders { get; set; }
    public bool KitchenOrders { get; set; }
    public bool DictionaryTables { get; set; }
    public bool ReceiptSums { get; set; }
    public bool ReceiptCashier { get; set; }

    public bool WaiterEnabled { get; set; }
    public bool WaiterBenefits { get; set; }
}
