// Stand-in for the till front program's plug-in API: only the members this project calls.
// The till's operation service, and the payment processor a plug-in registers with it.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The printer a payment processor may print slips on.</summary>
    public interface IReceiptPrinter { }

    public interface IOperationService
    {
        // Users.
        /// <summary>Throws AuthenticationException for a PIN of no user.</summary>
        ICredentials AuthenticateByPin(string pin);
        /// <summary>The plug-in's own user.</summary>
        ICredentials GetDefaultCredentials();
        IUser GetUser(ICredentials credentials);
        /// <summary>The user logged in on the till; null when nobody is.</summary>
        IUser GetCurrentUser();
        IReadOnlyList<IRole> GetUserRoles(IUser user);
        /// <summary>Opens the user's personal session; a user with roles must name one of them.</summary>
        void OpenPersonalSession(ICredentials credentials, IRole role, IUser user);
        /// <summary>Throws ArgumentException for a permission code the till does not know.</summary>
        bool CheckPermission(IUser user, string permissionCode, ITerminal terminal);

        // Organization.
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminal GetHostTerminal();
        IReadOnlyList<IPointOfSale> GetTerminalsGroupPointsOfSale(ITerminalsGroup terminalsGroup);
        ICafeSession TryGetCafeSessionByCashRegister(ICashRegister cashRegister);
        IReadOnlyList<ITable> GetTables(bool includeDeleted);

        // Dictionaries.
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        /// <summary>The enabled payment types bound to the payment system with that key.</summary>
        IReadOnlyList<IPaymentType> GetActivePaymentTypes(string paymentSystemKey);
        string GetPaymentSystemKey(IPaymentType paymentType);
        IReadOnlyList<IOrderType> GetOrderTypes();
        IOrderType TryGetOrderTypeById(Guid id);
        IReadOnlyList<IDiscountType> GetDiscountTypes();
        IReadOnlyList<IRemovalType> GetRemovalTypesToStornoPastOrderItems();
        IReadOnlyList<IPaymentType> GetPaymentTypesToStornoPastOrderItems();
        IReadOnlyList<TaxationSystem> GetTaxationSystemsToStornoPastOrderItems();

        // Assortment.
        IReadOnlyList<IProduct> GetAllProducts();
        IProduct TryGetProductById(Guid id);
        IProductSize GetProductSizeById(Guid id);
        IProductSize TryGetProductSizeById(Guid id);
        IProductGroup GetProductGroupById(Guid id);
        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
        IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product);
        /// <summary>The price in the category (the base price list when null or unpriced there).</summary>
        decimal GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime at);
        IReadOnlyList<IGroupModifier> GetGroupModifiers(IProduct product, IProductSize size);
        IReadOnlyList<ISimpleModifier> GetSimpleModifiers(IProduct product, IProductSize size);
        IReadOnlyList<IGroupModifier> GetCommonGroupModifiers(ICompoundItemTemplate template, IProductSize size);
        IReadOnlyList<IGroupModifier> GetSplittableGroupModifiers(ICompoundItemTemplate template, IProductSize size);
        IReadOnlyList<ISimpleModifier> GetCommonSimpleModifiers(ICompoundItemTemplate template, IProductSize size);
        IReadOnlyList<ITemplatedModifierParams> TryGetTemplatedModifiersParamsByProduct(IProduct product);

        // Stop list: what is left of a product, and when that was last changed.
        IReadOnlyDictionary<ProductAndSize, (decimal Amount, DateTime? ChangedAt)> GetStopListProductsRemainingAmounts();
        /// <summary>Puts the product on the stop list with nothing left.</summary>
        void AddProductToStopList(IProduct product, IProductSize size, ICredentials credentials);
        void RemoveProductFromStopList(IProduct product, IProductSize size, ICredentials credentials);
        void SetStopListProductRemainingAmount(IProduct product, IProductSize size, decimal amount, ICredentials credentials);
        void SetStopListProductsRemainingAmounts(IReadOnlyDictionary<ProductAndSize, decimal> amounts, ICredentials credentials);
        IReadOnlyList<ProductAndSize> GetChangedStopListItems(DateTime since);

        // Orders of the open shift.
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        /// <summary>Throws EntityNotFoundException for an unknown id.</summary>
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IEditSession CreateEditSession();
        IEditSessionResult SubmitChanges(IEditSession editSession, ICredentials credentials);
        /// <summary>Calls back with the order open on this till's screen and the screen's services; not at all when none is open.</summary>
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operations, IViewManager viewManager)> callback);
        void PrintBillCheque(IOrder order, ICredentials credentials, PrinterSelectionMode printerSelectionMode);
        void CancelBill(IOrder order, ICredentials credentials);
        /// <summary>Processes the order's unprocessed payments (through their payment systems) and closes it.</summary>
        void PayOrder(IOrder order, bool silently, ICredentials credentials, ChequeAdditionalInfo chequeAdditionalInfo);
        void UnprocessPayment(IOrder order, IPaymentItem paymentItem, ICredentials credentials);
        /// <summary>Marks the order deleted.</summary>
        void DeleteOrder(IOrder order, ICredentials credentials);
        /// <summary>Removes the order altogether, as if it never was.</summary>
        void DeleteOrderAndHideItemsFromOlap(IOrder order, ICredentials credentials);

        // Past orders: closed orders, and orders of closed shifts.
        PastOrder GetPastOrder(Guid orderId);
        IReadOnlyList<PastOrder> GetPastOrdersByExternalNumber(string externalNumber, DateTime from, DateTime? to, bool includeDeleted);
        void StornoPastOrder(PastOrder pastOrder, IPaymentType paymentType, IRemovalType removalType, IRestaurantSection section,
            IOrderType orderType, ICredentials credentials, string comment, TaxationSystem? taxationSystem, ChequeAdditionalInfo chequeAdditionalInfo);
        void StornoPastOrderItems(PastOrder pastOrder, IReadOnlyList<Guid> itemIds, IPaymentType paymentType, IRemovalType removalType,
            ICredentials credentials, TaxationSystem? taxationSystem);

        // Kitchen.
        IReadOnlyList<IKitchenOrder> GetKitchenOrders(bool includeDeleted);
        IKitchenOrder TryGetKitchenOrderById(Guid id);
        void ChangeKitchenOrderItemsProcessingStatus(IKitchenOrder kitchenOrder, IEnumerable<IKitchenOrderCookingItem> items,
            IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status);
        void SetKitchenOrderProcessingStatus(IKitchenOrder kitchenOrder, KitchenOrderProcessingStatus status);

        // What a plug-in adds to the till.
        void AddNotificationMessage(string message, string source, TimeSpan? duration);
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService operations, IViewManager viewManager)> callback, string iconPath);
        IDisposable AddButtonToClosedOrderScreen(string caption, Action<(IViewManager viewManager, IOrder order)> callback, string iconPath);
        IDisposable AddButtonToPastOrderScreen(string caption, Action<(IViewManager viewManager, PastOrder order)> callback, string iconPath);
        /// <summary>Payment types whose payment system key is the processor's go through it.</summary>
        IDisposable RegisterPaymentSystem(IPaymentProcessor processor, bool supportsReturns, FiscalPaymentTypeGroup fiscalGroup);
        /// <summary>An operation other plug-ins (here: the host) call by name.</summary>
        IDisposable RegisterExternalOperation(string operationName, Func<string, string> handler);
    }

    /// <summary>
    /// A payment system a plug-in provides. The till calls it to take, return and cancel payments
    /// of the payment types bound to its key; a refusal is a thrown PaymentActionFailedException.
    /// </summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier,
            IReceiptPrinter printer, IViewManager viewManager);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);
        /// <summary>True when the processor edited the payment itself, so the till opens no editor of its own.</summary>
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context);
    }
}
