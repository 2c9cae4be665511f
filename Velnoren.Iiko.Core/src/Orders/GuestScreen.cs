/*
 * Holds the state shown on the guest screen as plain settable properties. It covers the stage and
 * busy flag, the prompt and input field, guest and balance, an optional offer with its parts, a
 * spend section, totals, button flags, a banner, a confirmation and a success message. Nothing
 * here computes values; whoever fills a GuestScreen decides what each field means. Text properties
 * start empty and lists start empty, with the exceptions noted below. GuestLine and GuestTotal are
 * rows for the offer parts and the totals. GuestIntent carries an action with optional text and an
 * optional At value.
 */
using System;
using System.Collections.Generic;
using Velnoren.Iiko.Core.Protocol;

namespace Velnoren.Iiko.Core.Orders
{
    public sealed class GuestScreen
    {
        public GuestStage Stage { get; set; }
        public bool Busy { get; set; }
        public string BusyText { get; set; } = "";
        public string Prompt { get; set; } = "";
        public string PromptHint { get; set; } = "";
        public string FieldLabel { get; set; } = "";
        public string FieldText { get; set; } = "";
        public bool FieldEmpty { get; set; }
        public string GuestName { get; set; } = "";
        public string GuestLine { get; set; } = "";
        public string Balance { get; set; } = "";
        public string Method { get; set; } = "";
        /// <summary>
        /// The lists start as empty instances rather than null, but their setters accept any value,
        /// null included.
        /// </summary>
        public List<string> Hints { get; set; } = new List<string>();
        public string OfferTitle { get; set; } = "";
        public string OfferSum { get; set; } = "";
        public List<GuestLine> OfferParts { get; set; } = new List<GuestLine>();
        public bool OfferVisible { get; set; }
        public bool OfferOn { get; set; }
        public bool OfferEnabled { get; set; }
        public string OfferNote { get; set; } = "";
        public string OfferWarning { get; set; } = "";
        public bool ShowSpend { get; set; }
        public GuestSpendMode SpendMode { get; set; }
        public string SpendAmount { get; set; } = "";
        public string SpendLimit { get; set; } = "";
        public string SpendNote { get; set; } = "";
        public string SpendWarning { get; set; } = "";
        public string EntryTitle { get; set; } = "";
        public string EntryHint { get; set; } = "";
        public string EntryText { get; set; } = "";
        public bool ScannerReady { get; set; }
        public List<GuestTotal> Totals { get; set; } = new List<GuestTotal>();
        public bool MethodCanSpend { get; set; }
        public bool CanChangeGuest { get; set; }
        public bool ShowDiscounts { get; set; }
        public bool CanReapplyOffer { get; set; }
        public bool CanRecalcOffer { get; set; }
        public bool CanPromo { get; set; }
        public bool CanCertificate { get; set; }
        public GuestChip Chip { get; set; }
        public bool SpendLimitWarn { get; set; }
        public bool CanReapplySpend { get; set; }
        public bool CanCancelSpend { get; set; }
        /// <summary>
        /// Banner and Confirm have no initializer and start as null, unlike the other text
        /// properties, so code reading them must allow for null.
        /// </summary>
        public string Banner { get; set; }
        public bool BannerIsError { get; set; }
        public bool PrimaryEnabled { get; set; }
        public bool SecondaryIsDetach { get; set; }
        public string Confirm { get; set; }
        public string Primary { get; set; } = "";
        public string Secondary { get; set; } = "";
        public string ConfirmYes { get; set; } = "";
        public string ConfirmNo { get; set; } = "";
        public string SuccessTitle { get; set; } = "";
        public string SuccessText { get; set; } = "";
        /// <summary>
        /// The only text property with a non-empty default.
        /// </summary>
        public string Title { get; set; } = "Гость Veya";
        public string Subtitle { get; set; } = "";
    }

    public sealed class GuestLine
    {
        public string Title { get; set; } = "";
        public string Sum { get; set; } = "";
    }

    /// <summary>
    /// One row of the totals list; Strong and Accent are independent flags, and both can be set at
    /// once.
    /// </summary>
    public sealed class GuestTotal
    {
        public string Label { get; set; } = "";
        public string Value { get; set; } = "";
        public bool Strong { get; set; }
        public bool Accent { get; set; }
    }

    /// <summary>
    /// Immutable after construction. Text defaults to an empty string, but an explicit null is kept
    /// as given.
    /// </summary>
    public sealed class GuestIntent
    {
        public GuestIntent(GuestAction action, string text = "", long? at = null)
        {
            Action = action;
            Text = text;
            At = at;
        }

        public GuestAction Action { get; }
        public string Text { get; }
        public long? At { get; }

        public override string ToString() => At.HasValue
            ? $"{Action}({Text})@{At}"
            : $"{Action}({Text})";
    }
}
