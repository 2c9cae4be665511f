// Stand-in for the till front program's plug-in API: only the members this project calls.
// The edit session: changes to orders queued by a plug-in and applied together by SubmitChanges.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors.Stubs;

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>An order as an edit session refers to it: a submitted order, or one the session creates.</summary>
    public interface IOrderStub { Guid Id { get; } }
    public interface IOrderGuestItemStub { Guid Id { get; } }
    /// <summary>Anything a modifier can be added to.</summary>
    public interface IOrderItemStub { Guid Id { get; } }
    public interface IOrderCookingItemStub : IOrderItemStub { }
    public interface IOrderProductItemStub : IOrderCookingItemStub { }
    public interface IOrderCompoundItemStub : IOrderCookingItemStub { }
    public interface IOrderCompoundItemComponentStub : IOrderItemStub { }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Queued changes. Nothing reaches the till until IOperationService.SubmitChanges, which applies
    /// every change or none; an order passed as IOrder must not have changed since it was read.
    /// </summary>
    public interface IEditSession
    {
        IOrderStub CreateOrder(IEnumerable<ITable> tables, bool useDefaultTableWhenNone, bool addDefaultGuest, IUser waiter);
        void ChangeOrderExternalNumber(string externalNumber, IOrderStub order);
        void SetOrderType(IOrderType orderType, IOrderStub order);
        void ChangeOrderComment(string comment, IOrderStub order);
        IOrderGuestItemStub AddOrderGuest(string name, IOrderStub order);
        IOrderProductItemStub AddOrderProductItem(Guid id, decimal amount, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size);
        /// <summary>A compound item of amount 1; its components are added with AddPrimaryComponent.</summary>
        IOrderCompoundItemStub AddOrderCompoundItem(Guid id, IProduct product, IOrderStub order, IOrderGuestItemStub guest, IProductSize size);
        IOrderCompoundItemComponentStub AddPrimaryComponent(IProduct product, IOrderStub order, IOrderCompoundItemStub compoundItem);
        /// <summary>A modifier on a product item, a compound item (common) or a component; group null for a simple modifier.</summary>
        void AddOrderModifierItem(int amount, IProduct product, IProductGroup productGroup, IOrderStub order, IOrderItemStub parent, decimal? price, string comment);
        void ChangeOrderCookingItemAmount(decimal amount, IOrderCookingItemStub item, IOrderStub order);
        void AddFlexibleSumDiscount(decimal sum, IDiscountType discountType, IOrderStub order);
        void DeleteDiscount(IDiscountItem discount, IOrderStub order);
        void AddExternalPaymentItem(Guid id, decimal sum, bool isProcessedExternally, string additionalData, string externalTransactionId,
            IPaymentType paymentType, IOrderStub order, bool? isFiscalizedExternally, string comment);
        void AddOrderExternalData(string key, ExternalDataItem item, IOrderStub order);
        void DeleteOrderExternalData(string key, IOrderStub order);
        void ChangeComboPrice(decimal price, Guid comboId, IOrderStub order);
        void SkipScanningOrderItemMarkingCode(IOrderProductItemStub item, IOrderStub order);
    }

    public interface IEditSessionResult
    {
        /// <summary>The order as submitted, for an order the session created or changed.</summary>
        IOrder Get(IOrderStub order);
    }
}
