/*
 * The core's view of the till: what CoreRuntime, Orders/ and Waiter/ call, implemented over the
 * iiko front API by IikoTill, IikoOrders and IikoUi (NoTillUi when there is no screen). The
 * statuses are the core's own, mapped from iiko's in IikoTill and TillKitchenStatuses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Velnoren.Iiko.Core.Orders;
using Velnoren.Iiko.Core.Protocol;
using Velnoren.Iiko.Core.Waiter;
using Velnoren.Iiko.Hosting;

namespace Velnoren.Iiko.Core.Till
{
    internal interface ITill
    {
        TillIdentity Identity();
        ITillOrders Orders { get; }
        IReadOnlyList<string> Capabilities();
        IWaiterTill Waiter { get; }
        bool? ShiftOpen();
        void UseCashierPin(string pin);
        void Notify(string level, string text);
        IPairingView? OpenPairingView(Action renew, Action closed);
        IGuestView? OpenGuestView(Action<GuestIntent> intent, Action<Exception?>? closed);
        KitchenBoard ReadKitchen();
        IReadOnlyList<TillGuestOrder> CurrentGuestOrders();
        TillGuestOrder? ReadGuestOrder(Guid iikoOrderId);
        IReadOnlyList<StockItem> ReadStock();
        IReadOnlyList<TillPrice> ReadPrices(CancellationToken ct);
        IReadOnlyList<TillModifierScheme> ReadModifierSchemes(CancellationToken ct);
        TillDictionaries ReadDictionaries();
        IReadOnlyList<TillTable> ReadTables();
        StockApplyResult ApplyStock(DateTime snapshotAt, IReadOnlyList<StockTarget> items);
        IDisposable OnStockChanged(Action handler);
        IDisposable OnOrderEvents(Action<TillOrderEvent> handler);
        IDisposable OnOrderEditScan(Func<string, bool> handler);
        IDisposable OnLoyaltyOrders(Action<LoyaltyOrderEvent> handler);
        IDisposable OnReceipts(Action<TillReceipt> handler);
        IDisposable OnGuestOrders(Func<bool> enabled, Action<TillGuestOrder> handler);
        IDisposable OnBeforeBill(Action<TillBillEvent> handler);
        IDisposable RegisterKioskPayments();
        IDisposable AddClosedOrderButton(string caption, Action<ClosedOrderClick> onClick);
        IDisposable AddOrderEditButton(string caption, Action<OrderEditClick> onClick);
        IDisposable AddPluginsMenuButton(string caption, Action<PluginsMenuClick> onClick);
    }

    internal interface ITillOrders
    {
        TillOrder Create(OrderCreateRequest req);
        TillOrder FindById(Guid iikoOrderId);
        TillOrder FindByExternalNumber(string externalNumber);
        string CompositionProblem(Guid iikoOrderId);
        TillOrder Pay(Guid iikoOrderId, IReadOnlyList<OrderPayment> payments);
        void Delete(Guid iikoOrderId);
        TillStornoResult Storno(Guid iikoOrderId, string writeoff);
        int ServeKitchen(Guid iikoOrderId);
    }

    /// <summary>The cashier's dialogs; every one answers null or false when dismissed.</summary>
    internal interface ITillUi
    {
        void Message(string title, string text);
        void Error(string text);
        int? Choose(string title, IReadOnlyList<string> options);
        bool Confirm(string title, string text, string yes, string no);
        GuestInput AskGuest(string title, string hint);
        string AskCode(string title, string hint);
        decimal? AskAmount(string title, string hint, decimal max);
    }

    internal enum TillOrderStatus { Open, Closed, Deleted }

    internal enum TillKitchenStatus { New, CookingStarted, CookingCompleted, Packed, Served }

    internal enum TillKitchenItemStatus { Idle, Cooking, Processed, Served }
}
