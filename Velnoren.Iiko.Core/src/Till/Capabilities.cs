/*
 * Reports which optional iikoFront SDK members exist in the assembly loaded at run time by
 * checking each listed type and member name through reflection. Probe keeps the names that Has
 * finds, in list order, drops repeats and returns them as an array. nameof only ties the names to
 * the SDK compiled against, so the reflection check is what tells the installed version apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Editors;

namespace Velnoren.Iiko.Core.Till;

/// <summary>
/// What this iikoFront actually offers, read off the SDK assembly that is
/// loaded rather than off a manifest of hoped-for names.
///
/// Returns every optional member this version has, so the operator can see
/// up front which calls are available.
/// </summary>
internal static class Capabilities
{
    /// <summary>
    /// Each entry pairs the interface to search with a member name. Adding an entry here is all
    /// that is needed to report another member.
    /// </summary>
    private static readonly (Type Type, string Member)[] Probes =
    {
        // Stop list.
        (typeof(IOperationService), nameof(IOperationService.SetStopListProductsRemainingAmounts)),
        (typeof(IOperationService), nameof(IOperationService.GetChangedStopListItems)),
        // The admin screen's past-orders calls.
        (typeof(IOperationService), nameof(IOperationService.StornoPastOrder)),
        (typeof(IOperationService), nameof(IOperationService.StornoPastOrderItems)),
        (typeof(IOperationService), nameof(IOperationService.UnprocessPayment)),
        (typeof(IOperationService), nameof(IOperationService.DeleteOrderAndHideItemsFromOlap)),
        // The KDS screen, and the buttons next to a check.
        (typeof(IOperationService), nameof(IOperationService.GetKitchenOrders)),
        (typeof(IOperationService), nameof(IOperationService.ChangeKitchenOrderItemsProcessingStatus)),
        (typeof(IOperationService), nameof(IOperationService.RegisterExternalOperation)),
        (typeof(IOperationService), nameof(IOperationService.RegisterPaymentSystem)),
        (typeof(IOperationService), nameof(IOperationService.AddButtonToClosedOrderScreen)),
        (typeof(IOperationService), nameof(IOperationService.AddButtonToPastOrderScreen)),
        // Edit session calls.
        (typeof(IEditSession), nameof(IEditSession.AddFlexibleSumDiscount)),
        (typeof(IEditSession), nameof(IEditSession.ChangeComboPrice)),
        (typeof(IEditSession), nameof(IEditSession.SkipScanningOrderItemMarkingCode)),
        (typeof(IEditSession), nameof(IEditSession.AddOrderExternalData)),
    };

    /// <summary>
    /// Distinct only matters if a name is listed twice. Matching names from different types are
    /// reported once and not told apart.
    /// </summary>
    public static IReadOnlyList<string> Probe() =>
        Probes
            .Where(p => Has(p.Type, p.Member))
            .Select(p => p.Member)
            .Distinct()
            .ToArray();

    /// <summary>
    /// True when the type declares the member itself or through an interface
    /// it implements. Without that second check a member moved onto a base
    /// interface would read as missing.
    /// </summary>
    private static bool Has(Type type, string member) =>
        type.GetMember(member).Length > 0
        || type.GetInterfaces().Any(i => i.GetMember(member).Length > 0);
}
