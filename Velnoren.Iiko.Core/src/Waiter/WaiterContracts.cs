/*
 * Contracts of the Waiter layer. IWaiterTill is what WaiterService asks of the till (IikoWaiterTill
 * implements it); credentials travel as object. WaiterOrderStatus is an order's state as the
 * Waiter layer reads it, and WaiterFailure is what WaiterErrors.Classify makes of a thrown
 * exception. PairingScreen, IPairingView and IPairingViewFactory are the pairing window's contract:
 * the factory lives in the WPF assembly, so these three are public.
 */
using System;
using System.Collections.Generic;

namespace Velnoren.Iiko.Core.Waiter
{
    /// <summary>The till as the waiter phone uses it.</summary>
    internal interface IWaiterTill
    {
        /// <summary>Null for a wrong PIN.</summary>
        WaiterLogin SignIn(string pin);

        /// <summary>Null when the sign-in is no longer valid.</summary>
        bool? ShiftOpen(object credentials);

        IReadOnlyList<WaiterOrderData> OpenOrders();

        WaiterOrderData FindOrder(Guid orderId);

        /// <summary>Null when the discount type can be used.</summary>
        string DiscountTypeProblem(Guid typeId);

        void CancelBill(Guid orderId, object credentials);

        void PrintBill(Guid orderId, object credentials);

        void Submit(Guid orderId, WaiterEdit edit, object credentials);

        OnScreenEdit SubmitOnScreen(Guid orderId, WaiterEdit edit, object credentials, TimeSpan timeout);

        OnScreenEdit BillOnScreen(Guid orderId, bool cancel, object credentials, TimeSpan timeout);

        bool IsThisTerminal(string terminalName);

        object PluginCredentials();
    }

    internal enum WaiterOrderStatus
    {
        Open,
        Bill,
        Closed,
        Deleted
    }

    internal enum WaiterFailureReason
    {
        Modified,
        InUse,
        NoRights,
        ShiftClosed,
        SessionInvalid,
        Other
    }

    /// <summary>Why a Waiter call failed, the exception that says so and, for InUse, the terminal
    /// holding the order when known.</summary>
    internal sealed class WaiterFailure
    {
        public WaiterFailure(WaiterFailureReason reason, Exception error, string terminal)
        {
            Reason = reason;
            Error = error;
            Terminal = terminal;
        }

        public WaiterFailureReason Reason { get; }

        public Exception Error { get; }

        public string Terminal { get; }
    }

    /// <summary>What the pairing window shows; WaiterPairing fills it.</summary>
    public sealed class PairingScreen
    {
        public string Title { get; set; } = "";
        public string Hint { get; set; } = "";
        /// <summary>
        /// Null when no QR could be built.
        /// </summary>
        public bool[,] Qr { get; set; }
        public bool QrDimmed { get; set; }
        public string Code { get; set; } = "";
        public string Countdown { get; set; } = "";
        public string Status { get; set; } = "";
        public bool StatusIsError { get; set; }
        public bool CanRenew { get; set; }
    }

    public interface IPairingView
    {
        void Render(PairingScreen screen);

        void Close();
    }

    public interface IPairingViewFactory
    {
        /// <summary>renew runs on the «Новый код» button, closed once the window has closed.</summary>
        IPairingView Open(Action renew, Action closed);
    }

    /// <summary>How an edit of the order open on the cashier's screen ended.</summary>
    internal enum OnScreenEdit { NotOnScreen, Done, TimedOut }
}
