/*
 * Holds the guest screen's layout numbers and colour brushes as shared static members. Every brush
 * is frozen as the class initialises, so the same instances can be read from the guest window's
 * own UI thread without cross-thread errors.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Velnoren.Iiko.Core.Orders;

namespace Velnoren.Iiko.Core.Wpf
{
    /// <summary>
    /// Палитра и размеры гостевого экрана: центрированная карточка 1240×820.
    /// </summary>
    static class GuestTheme
    {
        /// <summary>
        /// Builds an opaque brush from RGB components and freezes it, which makes it immutable and
        /// readable from any thread.
        /// </summary>
        static Brush Frozen(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public const double CardWidth = 1240, CardHeight = 820;
        // Потолок масштаба.
        public const double MaxScale = 1.25;
        /// <summary>
        /// Across the card, Pad 36 + LeftColumn 600 + ColumnGap 32 + RightColumn 536 + Pad 36 adds
        /// up to 1240, the same as CardWidth.
        /// </summary>
        public const double LeftColumn = 600, ColumnGap = 32, RightColumn = 536, Pad = 36;

        public const double DimOpacity = 0.68;

        /// <summary>
        /// WPF tries the listed families in order, so Segoe UI is used wherever the first family is
        /// missing.
        /// </summary>
        public static readonly FontFamily Font = new FontFamily("Segoe UI Variable Display, Segoe UI");
        public static readonly Brush Backdrop = Frozen(11, 13, 18);
        public static readonly Brush Card = Frozen(18, 21, 28);
        public static readonly Brush CardLine = Frozen(36, 42, 55);
        public static readonly Brush Surface = Frozen(25, 29, 39);
        public static readonly Brush SurfaceLine = Frozen(37, 43, 57);
        public static readonly Brush Raised = Frozen(34, 40, 55);
        public static readonly Brush Inset = Frozen(14, 17, 23);
        public static readonly Brush InsetLine = Frozen(42, 49, 64);
        public static readonly Brush Ink = Frozen(242, 244, 248);
        public static readonly Brush Muted = Frozen(154, 163, 181);
        public static readonly Brush Faint = Frozen(95, 103, 121);
        public static readonly Brush Accent = Frozen(52, 211, 153);
        public static readonly Brush AccentInk = Frozen(5, 46, 31);
        public static readonly Brush AccentSoft = Frozen(18, 56, 43);
        public static readonly Brush AccentText = Frozen(110, 231, 183);
        public static readonly Brush Danger = Frozen(239, 68, 68);
        public static readonly Brush DangerSoft = Frozen(58, 26, 31);
        public static readonly Brush DangerLine = Frozen(110, 43, 51);
        public static readonly Brush DangerText = Frozen(252, 165, 165);
        public static readonly Brush WarnSoft = Frozen(51, 40, 15);
        public static readonly Brush WarnLine = Frozen(92, 71, 22);
        public static readonly Brush WarnText = Frozen(252, 211, 77);
        public static readonly Brush InfoSoft = Frozen(16, 48, 31);
        public static readonly Brush InfoLine = Frozen(31, 92, 59);
        public static readonly Brush InfoText = Frozen(167, 243, 208);
        public static readonly Brush ToggleOff = Frozen(58, 65, 82);
        public static readonly Brush DetachText = Frozen(232, 155, 155);
        public static readonly Brush White = Frozen(255, 255, 255);
    }
}
