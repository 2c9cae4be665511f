// Stand-in for the till front program's plug-in API: only the members this project calls.
// Dialogs a plug-in opens on the till's screen, and the dialogs' settings and results.
using System.Collections.Generic;
using Resto.Front.Api.Data.View;

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        /// <summary>The index chosen, or -1 when the cashier cancels.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth, string cancelText);
        void ShowOkPopup(string title, string message, string okText);
        void ShowErrorPopup(string message, string okText);
        bool ShowYesNoPopup(string title, string message, string yesText, string noText);
        /// <summary>One of the results the settings allow, or null when the cashier cancels.</summary>
        IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings, string okText, string cancelText);
    }
}

namespace Resto.Front.Api.Data.View
{
    public enum ButtonWidth { Normal, Wide }

    public enum NumericInputMode { None, DecimalNumeric, StringNumeric }

    public sealed class ExtendedInputDialogSettings
    {
        public NumericInputMode NumericInputMode { get; set; }
        public decimal? MinDecimalValue { get; set; }
        public decimal? MaxDecimalValue { get; set; }
        public decimal? DefaultDecimalValue { get; set; }
        public string TabTitleNumericString { get; set; }
        public bool EnablePhone { get; set; }
        public string TabTitlePhone { get; set; }
        public bool EnableBarcode { get; set; }
        public string TabTitleBarcode { get; set; }
        public bool EnableCardSlider { get; set; }
    }

    public interface IInputDialogResult { }

    public sealed class DecimalInputDialogResult : IInputDialogResult { public decimal Decimal { get; init; } }

    public sealed class StringInputDialogResult : IInputDialogResult { public string Result { get; init; } }

    public sealed class PhoneInputDialogResult : IInputDialogResult { public string PhoneNumber { get; init; } }

    public sealed class BarcodeInputDialogResult : IInputDialogResult { public string Barcode { get; init; } }

    public sealed class CardInputDialogResult : IInputDialogResult
    {
        public string Track1 { get; init; }
        public string Track2 { get; init; }
        public string FullCardTrack { get; init; }
    }
}
