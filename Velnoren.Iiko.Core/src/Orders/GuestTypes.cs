/*
 * Types of the guest screen shared by the core and the WPF guest window. GuestStage says which
 * page the screen shows, GuestSpendMode which state the bonus spend section is in, GuestChip which
 * amount chip is lit, and GuestAction what the cashier did in the window. IGuestView is the open
 * window the controller draws into and closes; IGuestViewFactory opens one, handing it the intent
 * handler and the callback for when the window goes away.
 */
using System;

namespace Velnoren.Iiko.Core.Orders
{
    public enum GuestStage
    {
        Loading,
        Identify,
        Guest,
        Entry,
        Notice,
        Success,
    }

    public enum GuestSpendMode
    {
        Off,
        Choose,
        NeedsCode,
        Code,
        Spent,
    }

    public enum GuestChip
    {
        None,
        Half,
        Max,
        Custom,
    }

    public enum GuestAction
    {
        Key,
        Backspace,
        Clear,
        Enter,
        Scan,
        Primary,
        Secondary,
        Close,
        ChangeGuest,
        DetachYes,
        DetachNo,
        OfferToggle,
        OfferReapply,
        OfferRecalc,
        Promo,
        Certificate,
        SendCode,
        ChipNone,
        ChipHalf,
        ChipMax,
        SpendCancel,
        SpendReapply,
    }

    public interface IGuestView
    {
        void Render(GuestScreen screen);
        void Close();
    }

    public interface IGuestViewFactory
    {
        IGuestView Open(Action<GuestIntent> intent, Action<Exception> closed);
    }
}
