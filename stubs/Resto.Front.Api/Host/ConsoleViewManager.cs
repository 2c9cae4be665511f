// Stand-in for the till front program's plug-in API: only the members this project calls.
// The till's screen as a console: dialogs print to Console.Out and read the cashier's answer from Console.In.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Host
{
    internal sealed class ConsoleViewManager : IViewManager
    {
        private static readonly object Screen = new object();

        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex, ButtonWidth buttonWidth, string cancelText)
        {
            lock (Screen)
            {
                Console.WriteLine($"[choose] {title}");
                for (var i = 0; i < items.Count; i++) Console.WriteLine($"  {i + 1}. {items[i]}{(i == selectedIndex ? " *" : "")}");
                Console.WriteLine($"  0. {cancelText}");
                return int.TryParse(Console.ReadLine()?.Trim(), out var n) && n >= 1 && n <= items.Count ? n - 1 : -1;
            }
        }

        public void ShowOkPopup(string title, string message, string okText) => Popup($"[{title}] {message}", okText);

        public void ShowErrorPopup(string message, string okText) => Popup($"[error] {message}", okText);

        public bool ShowYesNoPopup(string title, string message, string yesText, string noText)
        {
            lock (Screen)
            {
                Console.WriteLine($"[{title}] {message}");
                Console.WriteLine($"  y = {yesText}, n = {noText}");
                var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
                // Any reply other than the few listed words counts as no; the till's own popup
                // answers only through its two buttons.
                return answer is "y" or "yes" or "д" or "да" or "1";
            }
        }

        /// <summary>
        /// Prints the inputs the settings allow and takes one line: "phone: …", "barcode: …" or "card: …"
        /// for those tabs, a number or a code otherwise; an empty line cancels.
        /// </summary>
        public IInputDialogResult ShowExtendedInputDialog(string title, string hint, ExtendedInputDialogSettings settings, string okText, string cancelText)
        {
            lock (Screen)
            {
                Console.WriteLine($"[input] {title}: {hint}");
                if (settings.NumericInputMode == NumericInputMode.DecimalNumeric)
                    Console.WriteLine($"  number {settings.MinDecimalValue}..{settings.MaxDecimalValue} (default {settings.DefaultDecimalValue})");
                if (settings.NumericInputMode == NumericInputMode.StringNumeric) Console.WriteLine($"  {settings.TabTitleNumericString ?? "code"}");
                if (settings.EnablePhone) Console.WriteLine($"  phone: <{settings.TabTitlePhone ?? "phone"}>");
                if (settings.EnableBarcode) Console.WriteLine($"  barcode: <{settings.TabTitleBarcode ?? "barcode"}>");
                // The card is typed here as a "card:" line holding its track; the till's dialog
                // takes it from a card slider instead.
                if (settings.EnableCardSlider) Console.WriteLine("  card: <track>");
                Console.WriteLine($"  enter = {okText}, empty line = {cancelText}");
                while (true)
                {
                    var line = Console.ReadLine()?.Trim();
                    if (string.IsNullOrEmpty(line)) return null;
                    var colon = line.IndexOf(':');
                    var (tab, value) = colon > 0 ? (line[..colon].Trim().ToLowerInvariant(), line[(colon + 1)..].Trim()) : ("", line);
                    if (tab == "phone" && settings.EnablePhone) return new PhoneInputDialogResult { PhoneNumber = value };
                    if (tab == "barcode" && settings.EnableBarcode) return new BarcodeInputDialogResult { Barcode = value };
                    if (tab == "card" && settings.EnableCardSlider) return new CardInputDialogResult { FullCardTrack = value };
                    if (settings.NumericInputMode == NumericInputMode.StringNumeric) return new StringInputDialogResult { Result = line };
                    if (settings.NumericInputMode == NumericInputMode.DecimalNumeric
                        && decimal.TryParse(line.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var number))
                    {
                        if ((settings.MinDecimalValue is not { } min || number >= min) && (settings.MaxDecimalValue is not { } max || number <= max))
                            return new DecimalInputDialogResult { Decimal = number };
                        Console.WriteLine("  out of range");
                        continue;
                    }
                    // With one tab only, a bare line is for that tab.
                    if (settings.EnablePhone && !settings.EnableBarcode && !settings.EnableCardSlider) return new PhoneInputDialogResult { PhoneNumber = line };
                    Console.WriteLine("  not understood");
                }
            }
        }

        private static void Popup(string text, string okText)
        {
            lock (Screen)
            {
                Console.WriteLine(text);
                Console.WriteLine($"  enter = {okText}");
                Console.ReadLine();
            }
        }
    }

    internal sealed class ReceiptPrinter : IReceiptPrinter
    {
        /// <summary>Prints a till document (a bill, a receipt) to the console.</summary>
        public void Print(string title, IEnumerable<string> lines)
        {
            Console.WriteLine($"---- {title}");
            foreach (var line in lines) Console.WriteLine("  " + line);
        }
    }
}
