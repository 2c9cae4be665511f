/*
 * Adapts the till's prompt interface to the iiko view manager by showing one popup or input dialog
 * per call. The returned index or dialog result is converted into a plain value. Dialog results
 * are matched by type, and the choice, amount, code and guest prompts return null when the result
 * does not fit what was asked.
 */
using System.Linq;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Velnoren.Iiko.Core.Till
{
    /// <summary>
    /// Implementation of <see cref="ITillUi"/> on top of iiko IViewManager.
    /// </summary>
    internal sealed class IikoUi : ITillUi
    {
        private readonly IViewManager _view;

        public IikoUi(IViewManager view)
        {
            _view = view;
        }

        public int? Choose(string title, System.Collections.Generic.IReadOnlyList<string> options)
        {
            var result = _view.ShowChooserPopup(title, options.ToList(), -1, ButtonWidth.Wide, "Отмена");
            // Any index outside the option list maps to null; with three options, 3 or -1 give
            // null, while 0 to 2 pass through.
            return result < 0 || result >= options.Count ? (int?)null : result;
        }

        public void Message(string title, string text)
        {
            _view.ShowOkPopup(title, text, "OK");
        }

        public void Error(string text)
        {
            _view.ShowErrorPopup(text, "OK");
        }

        public decimal? AskAmount(string title, string hint, decimal max)
        {
            // Entry is limited to 0..max and prefilled with max; with max 150 the cashier sees 150
            // and cannot enter more.
            var settings = new ExtendedInputDialogSettings
            {
                NumericInputMode = NumericInputMode.DecimalNumeric,
                MinDecimalValue = 0m,
                MaxDecimalValue = max,
                DefaultDecimalValue = max
            };
            // The as cast gives null for any result that is not a decimal result.
            var result = _view.ShowExtendedInputDialog(title, hint, settings, "Списать", "Отмена") as DecimalInputDialogResult;
            return result?.Decimal;
        }

        public bool Confirm(string title, string text, string yes, string no)
        {
            return _view.ShowYesNoPopup(title, text, yes, no);
        }

        public string AskCode(string title, string hint)
        {
            var settings = new ExtendedInputDialogSettings
            {
                NumericInputMode = NumericInputMode.StringNumeric,
                TabTitleNumericString = "Код"
            };
            var result = _view.ShowExtendedInputDialog(title, hint, settings, "Готово", "Отмена") as StringInputDialogResult;
            return result?.Result;
        }

        public GuestInput AskGuest(string title, string hint)
        {
            var settings = new ExtendedInputDialogSettings
            {
                EnablePhone = true,
                TabTitlePhone = "Телефон",
                EnableBarcode = true,
                TabTitleBarcode = "QR из приложения",
                EnableCardSlider = true
            };
            var result = _view.ShowExtendedInputDialog(title, hint, settings, "Готово", "Отмена");

            // Phone input counts as typed, while barcode and card input below set Scanned; null
            // fields become an empty string, so Value is never null for a matched result.
            if (result is PhoneInputDialogResult phone)
            {
                return new GuestInput { Value = phone.PhoneNumber ?? "" };
            }
            if (result is BarcodeInputDialogResult barcode)
            {
                return new GuestInput { Value = barcode.Barcode ?? "", Scanned = true };
            }
            if (result is CardInputDialogResult card)
            {
                // The full card track is preferred, falling back to track 2, then track 1, then an
                // empty string.
                return new GuestInput { Value = card.FullCardTrack ?? card.Track2 ?? card.Track1 ?? "", Scanned = true };
            }
            // Any other result type, or no result at all, returns null.
            return null;
        }
    }
}
