/*
 * The guest window itself, built in code: a borderless topmost window over the till's monitor that
 * shows the captured screen dimmed under a centred card of GuestTheme's size, scaled to fit the
 * monitor up to MaxScale. Render rebuilds the card from a GuestScreen each time. Buttons and keys
 * only raise intents; the controller decides what they do and closes the window through TryClose.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Velnoren.Iiko.Core.Orders;

namespace Velnoren.Iiko.Core.Wpf
{
    sealed class GuestWindow : Window
    {
        /// <summary>
        /// Every button, key and text event in the window ends in a call to this handler through
        /// Raise, on the window's own thread. The window never acts on an intent itself.
        /// </summary>
        readonly Action<GuestIntent> _intent;
        readonly Border _card;
        // A template per window, because templates belong to the thread that made them.
        readonly ControlTemplate _flat = FlatTemplate();
        /// <summary>
        /// Set by TryClose and by the Closing handler, so it is true once closing has begun by any
        /// route. TryClose reads it to avoid a second Close.
        /// </summary>
        bool _closing;

        /// <summary>
        /// The monitor rectangle is in device pixels and may be null, in which case the window is
        /// maximized wherever it starts. The backdrop may also be null, which leaves only the
        /// dimmed theme background behind the card.
        /// </summary>
        public GuestWindow(Action<GuestIntent> intent, GuestNative.Rect? monitor, BitmapSource backdrop)
        {
            _intent = intent;
            Title = "Гость Veya";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            ShowInTaskbar = false;
            // Topmost together with the BringToFront call after the first render keeps the window
            // above the till's own windows.
            Topmost = true;
            // Keyboard focus stays on the window itself, so typing and scans reach it.
            Focusable = true;
            Background = GuestTheme.Backdrop;
            FontFamily = GuestTheme.Font;

            // The card keeps its design size; the Viewbox scales it to the monitor, never past
            // MaxScale. The border's line is taken out of the padding so the columns fit exactly.
            _card = new Border { Width = GuestTheme.CardWidth, Height = GuestTheme.CardHeight, Background = GuestTheme.Card, BorderBrush = GuestTheme.CardLine, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(24), Padding = new Thickness(GuestTheme.Pad - 1) };
            Grid root = new Grid();
            // Stretch.Fill maps the captured image onto the whole window. When the capture has the
            // monitor's size, it lines up with what was on the screen before.
            if (backdrop != null) root.Children.Add(new Image { Source = backdrop, Stretch = Stretch.Fill });
            // Grid children paint in the order they are added, so this rectangle lies over the
            // captured image and dims it by DimOpacity.
            root.Children.Add(new Rectangle { Fill = GuestTheme.Backdrop, Opacity = GuestTheme.DimOpacity });
            // Uniform keeps the card's proportions, and the Max limits cap the scale. For example,
            // a 1000-wide card with MaxScale 1.25 is shown at most 1250 wide even on a wider
            // monitor. The 24 margin keeps the card off the screen edges.
            root.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Margin = new Thickness(24), MaxWidth = GuestTheme.CardWidth * GuestTheme.MaxScale, MaxHeight = GuestTheme.CardHeight * GuestTheme.MaxScale, Child = _card });
            Content = root;

            // The handler runs in SourceInitialized, where the window already has a handle, so
            // GetDpi can report a DPI for it.
            SourceInitialized += delegate(object sender, EventArgs e)
            {
                // The monitor is in pixels; placed there in device-independent units, the window
                // is then maximized on that monitor, which covers it whatever its DPI.
                if (monitor != null)
                {
                    // Pixels are divided by the DPI scale to get device-independent units. For
                    // example, a monitor at Left 1920 px with a scale of 1.5 gives Left = 1280.
                    DpiScale dpi = VisualTreeHelper.GetDpi(this);
                    Left = monitor.Value.Left / dpi.DpiScaleX;
                    Top = monitor.Value.Top / dpi.DpiScaleY;
                    Width = monitor.Value.Width / dpi.DpiScaleX;
                    Height = monitor.Value.Height / dpi.DpiScaleY;
                }
                // The window is maximized only after it has been placed, so Windows maximizes it
                // on the monitor it now sits on.
                WindowState = WindowState.Maximized;
            };
            // A close started from outside TryClose, such as Alt+F4 or the system menu, also marks
            // the window, so a later TryClose returns false instead of calling Close again.
            Closing += delegate(object sender, System.ComponentModel.CancelEventArgs e) { _closing = true; };
            // ContentRendered comes after the first frame is drawn, when the handle exists and the
            // window can take activation and keyboard focus. That lets scans and typing reach it
            // without a tap.
            ContentRendered += delegate(object sender, EventArgs e)
            {
                GuestNative.BringToFront(new WindowInteropHelper(this).Handle);
                Activate();
                Keyboard.Focus(this);
            };
            // Keystrokes carry their time, so the controller can tell a scanner's burst from typing.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                // Backspace and Escape carry no time, while Enter carries e.Timestamp so the
                // controller can tell whether it ends a scanner burst. Any other key returns
                // unhandled and goes on to become text input.
                if (e.Key == Key.Back) Raise(GuestAction.Backspace, "", null);
                else if (e.Key == Key.Enter) Raise(GuestAction.Enter, "", e.Timestamp);
                else if (e.Key == Key.Escape) Raise(GuestAction.Close, "", null);
                else return;
                // Marking the three handled keys stops any other default handling of them.
                e.Handled = true;
            };
            // Letters as well as digits, since a scanned QR or promo code has both; each field
            // keeps only what it takes.
            PreviewTextInput += delegate(object sender, TextCompositionEventArgs e)
            {
                // Control characters such as a carriage return or a tab are dropped. For example,
                // "A1\t" is sent as "A1".
                string text = "";
                foreach (char c in e.Text)
                    if (!char.IsControl(c)) text += c;
                // One event may carry several characters, and they go to the controller as a
                // single Key intent with the keystroke's time.
                if (text.Length > 0) Raise(GuestAction.Key, text, e.Timestamp);
                // The input is marked handled even when nothing printable was left, so no control
                // on the card receives it.
                e.Handled = true;
            };
        }

        /// <summary>
        /// False when the window is already closing or closed, by this call or any other way, such
        /// as Alt+F4, which the Closing handler in the constructor marks.
        /// </summary>
        public bool TryClose()
        {
            // Only the call that starts closing returns true. Any later call, or one made after an
            // outside close, returns false without touching the window.
            if (_closing) return false;
            // The flag is set before Close, because Close raises Closing and could reach the
            // window's handlers before this method returns.
            _closing = true;
            Close();
            return true;
        }

        /// <summary>
        /// The time is null for button taps and for keys that cannot be part of a scan. Only Enter
        /// and typed text carry a timestamp.
        /// </summary>
        void Raise(GuestAction action, string text, long? at)
        {
            _intent(new GuestIntent(action, text, at));
        }

        /// <summary>
        /// Each call builds a whole new page from the screen and swaps it into the card at the end.
        /// No control from an earlier render is kept, so every button's handler reflects the
        /// current screen. The head is docked to the top and the foot to the bottom before the body
        /// is added, because a DockPanel gives its remaining space to the last child, and here that
        /// is the body.
        /// </summary>
        public void Render(GuestScreen s)
        {
            DockPanel page = new DockPanel();

            DockPanel head = new DockPanel { Margin = new Thickness(0, 0, 0, 24) };
            // The close button is docked right first, so the title and subtitle fill the rest of
            // the head.
            head.Children.Add(Docked(Act("✕", GuestAction.Close, GuestTheme.Surface, GuestTheme.Muted, true), Dock.Right));
            head.Children.Add(Stack(Text(s.Title, 28, GuestTheme.Ink, true), Text(s.Subtitle, 16, GuestTheme.Muted, false)));
            page.Children.Add(Docked(head, Dock.Top));

            StackPanel foot = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            // An error banner takes the danger colours; any other banner takes the info colours.
            if (!string.IsNullOrEmpty(s.Banner))
                foot.Children.Add(Box(Text(s.Banner, 16, s.BannerIsError ? GuestTheme.DangerText : GuestTheme.InfoText, false),
                    s.BannerIsError ? GuestTheme.DangerSoft : GuestTheme.InfoSoft, s.BannerIsError ? GuestTheme.DangerLine : GuestTheme.InfoLine));
            // In the confirmation row, No is docked right first and so sits at the far edge, with
            // Yes to its left and the question filling what is left. Yes is disabled while busy,
            // while No always stays enabled.
            if (!string.IsNullOrEmpty(s.Confirm))
            {
                DockPanel ask = new DockPanel();
                ask.Children.Add(Docked(Act(s.ConfirmNo, GuestAction.DetachNo, GuestTheme.Surface, GuestTheme.Ink, true), Dock.Right));
                ask.Children.Add(Docked(Act(s.ConfirmYes, GuestAction.DetachYes, GuestTheme.Danger, GuestTheme.White, !s.Busy), Dock.Right));
                ask.Children.Add(Text(s.Confirm, 17, GuestTheme.WarnText, false));
                foot.Children.Add(Box(ask, GuestTheme.WarnSoft, GuestTheme.WarnLine));
            }
            DockPanel buttons = new DockPanel();
            // The secondary button sits on the left and the primary on the right. The busy text,
            // added last, fills the middle.
            if (!string.IsNullOrEmpty(s.Secondary))
            {
                Button b = Act(s.Secondary, GuestAction.Secondary, s.SecondaryIsDetach ? GuestTheme.DangerSoft : GuestTheme.Surface, s.SecondaryIsDetach ? GuestTheme.DetachText : GuestTheme.Ink, !s.Busy);
                // Act sets the border to the button's own background, so the border is set here to
                // give the secondary button a visible outline.
                b.BorderBrush = s.SecondaryIsDetach ? GuestTheme.DangerLine : GuestTheme.SurfaceLine;
                buttons.Children.Add(Docked(b, Dock.Left));
            }
            if (!string.IsNullOrEmpty(s.Primary))
            {
                // The primary button follows PrimaryEnabled alone, unlike the secondary and
                // confirm buttons, which are disabled whenever Busy is set.
                Button p = Act(s.Primary, GuestAction.Primary, GuestTheme.Accent, GuestTheme.AccentInk, s.PrimaryEnabled);
                p.MinWidth = 280;
                // Act leaves a 10 right margin for a neighbouring button. The primary sits at the
                // right edge, so that margin is removed.
                p.Margin = new Thickness(0);
                buttons.Children.Add(Docked(p, Dock.Right));
            }
            // Loading shows its busy text in the middle of the card instead.
            TextBlock busy = Text(s.Busy && s.Stage != GuestStage.Loading ? s.BusyText : "", 16, GuestTheme.Muted, false);
            busy.TextAlignment = TextAlignment.Center;
            busy.VerticalAlignment = VerticalAlignment.Center;
            buttons.Children.Add(busy);
            foot.Children.Add(buttons);
            page.Children.Add(Docked(foot, Dock.Bottom));

            // Three fixed-width columns: left content, a gap, and right content. The right column
            // is at index 2.
            Grid body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GuestTheme.LeftColumn) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GuestTheme.ColumnGap) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(GuestTheme.RightColumn) });
            StackPanel left = new StackPanel();
            StackPanel right = new StackPanel();
            // The left scroller is kept in a variable so that single-message stages can stretch it
            // across all three columns below.
            ScrollViewer leftScroll = Scroll(left, 0);
            body.Children.Add(leftScroll);
            body.Children.Add(Scroll(right, 2));
            page.Children.Add(body);

            // Identify and Entry both put the keypad on the right. Guest fills the left through
            // Guest and puts the spend section on the right only when ShowSpend is set.
            switch (s.Stage)
            {
                case GuestStage.Loading:
                    left.Children.Add(Text(s.BusyText, 26, GuestTheme.Muted, false));
                    break;
                case GuestStage.Notice:
                    left.Children.Add(Text(s.Prompt, 26, GuestTheme.Ink, true));
                    break;
                case GuestStage.Success:
                    left.Children.Add(Text("✓", 72, GuestTheme.Accent, true));
                    left.Children.Add(Text(s.SuccessTitle, 34, GuestTheme.AccentText, true));
                    left.Children.Add(Text(s.SuccessText, 18, GuestTheme.Muted, false));
                    break;
                case GuestStage.Identify:
                    left.Children.Add(Text(s.Prompt, 30, GuestTheme.Ink, true));
                    left.Children.Add(Text(s.PromptHint, 16, GuestTheme.Muted, false));
                    left.Children.Add(Text(s.FieldLabel, 14, GuestTheme.Faint, false));
                    left.Children.Add(Field(s.FieldText, s.FieldEmpty));
                    // The scanner line appears only on the Identify page and only when
                    // ScannerReady is set.
                    if (s.ScannerReady) left.Children.Add(Text("● Сканер QR готов", 14, GuestTheme.AccentText, false));
                    right.Children.Add(Keypad());
                    break;
                case GuestStage.Entry:
                    left.Children.Add(Text(s.EntryTitle, 30, GuestTheme.Ink, true));
                    left.Children.Add(Text(s.EntryHint, 16, GuestTheme.Muted, false));
                    left.Children.Add(Field(s.EntryText, s.FieldEmpty));
                    right.Children.Add(Keypad());
                    break;
                case GuestStage.Guest:
                    Guest(s, left);
                    if (s.ShowSpend) right.Children.Add(Spend(s));
                    break;
            }
            if (s.Stage == GuestStage.Loading || s.Stage == GuestStage.Notice || s.Stage == GuestStage.Success)
            {
                // A single message, centred across both columns.
                Grid.SetColumnSpan(leftScroll, 3);
                // The right column stays empty in these stages, so spanning the left one across it
                // overlaps nothing.
                left.HorizontalAlignment = HorizontalAlignment.Center;
                left.VerticalAlignment = VerticalAlignment.Center;
                left.MaxWidth = 820;
                // The cast holds because these three stages add only TextBlocks to the left
                // column. Adding any other element there would throw InvalidCastException.
                foreach (UIElement e in left.Children) ((TextBlock)e).TextAlignment = TextAlignment.Center;
            }
            else if (s.Totals != null)
            {
                // Totals are drawn only on the Identify, Entry and Guest pages. On those pages
                // they go under the left column's content.
                StackPanel totals = new StackPanel();
                foreach (GuestTotal t in s.Totals)
                {
                    // Accent wins over Strong. For example, Accent true with Strong false gives
                    // the accent colour at size 16 and normal weight.
                    Brush ink = t.Accent ? GuestTheme.AccentText : t.Strong ? GuestTheme.Ink : GuestTheme.Muted;
                    totals.Children.Add(Row(Text(t.Label, t.Strong ? 20 : 16, ink, t.Strong), Text(t.Value, t.Strong ? 20 : 16, ink, t.Strong)));
                }
                left.Children.Add(Box(totals, GuestTheme.Inset, GuestTheme.InsetLine));
            }
            // Replacing the card's child discards the previous page, which leaves the card's size,
            // and so the Viewbox's scale, unchanged.
            _card.Child = page;
        }

        /// <summary>
        /// Adds the guest card to the left column, then the discount card only when ShowDiscounts
        /// is set.
        /// </summary>
        void Guest(GuestScreen s, StackPanel left)
        {
            DockPanel who = new DockPanel();
            // Change guest is docked right, so the name and guest line fill the rest of the row.
            who.Children.Add(Docked(Act("Сменить гостя", GuestAction.ChangeGuest, GuestTheme.Raised, GuestTheme.Ink, s.CanChangeGuest), Dock.Right));
            who.Children.Add(Stack(Text(s.GuestName, 26, GuestTheme.Ink, true), Text(s.GuestLine, 15, GuestTheme.Muted, false)));
            StackPanel guest = Stack(who, Row(Text("Баланс", 16, GuestTheme.Faint, false), Text(s.Balance, 28, GuestTheme.AccentText, true)),
                Text(s.Method, 14, s.MethodCanSpend ? GuestTheme.Muted : GuestTheme.WarnText, false));
            if (s.Hints != null)
                foreach (string hint in s.Hints) guest.Children.Add(Text("• " + hint, 14, GuestTheme.Muted, false));
            left.Children.Add(Box(guest, GuestTheme.Surface, GuestTheme.SurfaceLine));
            // Without discounts, the left column holds only the guest card and any totals that
            // Render adds after it.
            if (!s.ShowDiscounts) return;

            StackPanel offer = new StackPanel();
            if (s.OfferVisible)
            {
                // The toggle is a button holding a 28 knob. A 24 margin on one side or the other
                // moves the knob, left when off and right when on, while keeping the button the
                // same width. With padding 4 and border 1 on each side, that makes it 62 wide.
                Button toggle = Act("", GuestAction.OfferToggle, s.OfferOn ? GuestTheme.Accent : GuestTheme.ToggleOff, GuestTheme.White, s.OfferEnabled);
                toggle.Padding = new Thickness(4);
                toggle.Margin = new Thickness(12, 0, 0, 0);
                toggle.Content = new Ellipse { Width = 28, Height = 28, Fill = GuestTheme.White, Margin = new Thickness(s.OfferOn ? 24 : 0, 0, s.OfferOn ? 0 : 24, 0) };
                DockPanel line = new DockPanel();
                line.Children.Add(Docked(toggle, Dock.Right));
                line.Children.Add(Row(Text(s.OfferTitle, 18, GuestTheme.Ink, true), Text(s.OfferSum, 18, GuestTheme.AccentText, true)));
                offer.Children.Add(line);
            }
            // The offer parts are listed even when OfferVisible is false and the title line with
            // its toggle is absent.
            if (s.OfferParts != null)
                foreach (GuestLine part in s.OfferParts) offer.Children.Add(Row(Text(part.Title, 14, GuestTheme.Muted, false), Text(part.Sum, 14, GuestTheme.Muted, false)));
            if (!string.IsNullOrEmpty(s.OfferWarning)) offer.Children.Add(Text(s.OfferWarning, 14, GuestTheme.WarnText, false));
            if (!string.IsNullOrEmpty(s.OfferNote)) offer.Children.Add(Text(s.OfferNote, 14, GuestTheme.Muted, false));
            WrapPanel acts = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Reapply and recalculate appear only when allowed. The promo and certificate buttons
            // are always present and are only enabled or disabled.
            if (s.CanReapplyOffer) acts.Children.Add(Act("Вернуть в чек", GuestAction.OfferReapply, GuestTheme.Raised, GuestTheme.Ink, true));
            if (s.CanRecalcOffer) acts.Children.Add(Act("Пересчитать", GuestAction.OfferRecalc, GuestTheme.Raised, GuestTheme.Ink, true));
            acts.Children.Add(Act("Промокод", GuestAction.Promo, GuestTheme.Raised, GuestTheme.Ink, s.CanPromo));
            acts.Children.Add(Act("Сертификат", GuestAction.Certificate, GuestTheme.Raised, GuestTheme.Ink, s.CanCertificate));
            offer.Children.Add(acts);
            left.Children.Add(Box(offer, GuestTheme.Surface, GuestTheme.SurfaceLine));
        }

        /// <summary>
        /// The spend card always has its title, and any warning and note follow the mode's content.
        /// Off, or any mode not listed, adds nothing else.
        /// </summary>
        Border Spend(GuestScreen s)
        {
            StackPanel spend = Stack(Text("Списать бонусы", 18, GuestTheme.Ink, true));
            switch (s.SpendMode)
            {
                case GuestSpendMode.Choose:
                    spend.Children.Add(Field(s.SpendAmount, false));
                    spend.Children.Add(Text(s.SpendLimit, 14, s.SpendLimitWarn ? GuestTheme.WarnText : GuestTheme.Muted, false));
                    // In Choose mode the three chips sit in one row. GuestChip.Custom lights none
                    // of them.
                    UniformGrid chips = new UniformGrid { Columns = 3, Margin = new Thickness(-4, 8, -4, 0) };
                    chips.Children.Add(Chip("Не списывать", GuestAction.ChipNone, s.Chip == GuestChip.None));
                    chips.Children.Add(Chip("Половину", GuestAction.ChipHalf, s.Chip == GuestChip.Half));
                    chips.Children.Add(Chip("Максимум", GuestAction.ChipMax, s.Chip == GuestChip.Max));
                    spend.Children.Add(chips);
                    spend.Children.Add(Keypad());
                    break;
                case GuestSpendMode.Code:
                    spend.Children.Add(Field(s.SpendAmount, false));
                    spend.Children.Add(Keypad());
                    break;
                case GuestSpendMode.NeedsCode:
                    // NeedsCode shows only the send button, which is disabled while busy, and
                    // neither a field nor a keypad.
                    spend.Children.Add(Act("Отправить код гостю", GuestAction.SendCode, GuestTheme.AccentSoft, GuestTheme.AccentText, !s.Busy));
                    break;
                case GuestSpendMode.Spent:
                    // SpendAmount is shown after the word for spent as given, with no formatting
                    // here.
                    spend.Children.Add(Text("Списано " + s.SpendAmount, 24, GuestTheme.AccentText, true));
                    WrapPanel acts = new WrapPanel();
                    acts.Children.Add(Act("Отменить списание", GuestAction.SpendCancel, GuestTheme.Raised, GuestTheme.Ink, s.CanCancelSpend));
                    if (s.CanReapplySpend) acts.Children.Add(Act("Вернуть в чек", GuestAction.SpendReapply, GuestTheme.Raised, GuestTheme.Ink, true));
                    spend.Children.Add(acts);
                    break;
            }
            if (!string.IsNullOrEmpty(s.SpendWarning)) spend.Children.Add(Text(s.SpendWarning, 14, GuestTheme.WarnText, false));
            if (!string.IsNullOrEmpty(s.SpendNote)) spend.Children.Add(Text(s.SpendNote, 14, GuestTheme.Muted, false));
            return Box(spend, GuestTheme.Surface, GuestTheme.SurfaceLine);
        }

        /// <summary>
        /// A lit chip gets the soft accent background and a full accent border. An unlit chip keeps
        /// the invisible border that Act gives it. Chips are always enabled.
        /// </summary>
        Button Chip(string text, GuestAction action, bool lit)
        {
            Button b = Act(text, action, lit ? GuestTheme.AccentSoft : GuestTheme.Raised, lit ? GuestTheme.AccentText : GuestTheme.Ink, true);
            if (lit) b.BorderBrush = GuestTheme.Accent;
            b.FontSize = 15;
            b.Margin = new Thickness(4);
            return b;
        }

        /// <summary>
        /// Digits 1–9, then clear, 0 and backspace. Taps carry no time, so they never count as a
        /// scan.
        /// </summary>
        UniformGrid Keypad()
        {
            // The -4 side margins offset each key's 4 margin, so the outer keys line up with the
            // column's edges. Twelve keys in three columns make four rows.
            UniformGrid pad = new UniformGrid { Columns = 3, Margin = new Thickness(-4, 8, -4, 0) };
            foreach (string k in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "C", "0", "⌫" })
            {
                // Clear and backspace send no text. Each digit key sends its own digit as the text
                // of a Key intent.
                Button key = k == "C" ? Act(k, GuestAction.Clear, GuestTheme.Surface, GuestTheme.Muted, true)
                    : k == "⌫" ? Act(k, GuestAction.Backspace, GuestTheme.Surface, GuestTheme.Muted, true)
                    : Act(k, GuestAction.Key, GuestTheme.Raised, GuestTheme.Ink, true, k);
                key.Height = 58;
                key.FontSize = 24;
                key.Margin = new Thickness(4);
                pad.Children.Add(key);
            }
            return pad;
        }

        /// <summary>
        /// Buttons never take focus, so Enter and Space from the keyboard or scanner reach the
        /// window instead of pressing the last button touched.
        /// </summary>
        Button Act(string text, GuestAction action, Brush back, Brush ink, bool enabled, string sent = "")
        {
            // The flat template has no disabled or pressed look, so a disabled button is shown by
            // its 0.45 opacity alone. The border takes the background's brush, which keeps it
            // invisible unless the caller changes it. Every button shares the window's single
            // template.
            Button b = new Button { Content = text, Template = _flat, Background = back, Foreground = ink, BorderBrush = back, BorderThickness = new Thickness(1), Padding = new Thickness(20, 12, 20, 12), Margin = new Thickness(0, 0, 10, 0), FontSize = 18, FontWeight = FontWeights.SemiBold, Focusable = false, Cursor = Cursors.Hand, IsEnabled = enabled, Opacity = enabled ? 1 : 0.45 };
            // The handler captures the action and the text it sends, and always passes a null
            // time.
            b.Click += delegate(object sender, RoutedEventArgs e) { Raise(action, sent, null); };
            return b;
        }

        /// <summary>
        /// The template is a 12-radius Border bound to the button's Background, BorderBrush,
        /// BorderThickness and Padding, with the content centred. It has no triggers, so hover and
        /// press look the same as rest.
        /// </summary>
        static ControlTemplate FlatTemplate()
        {
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            FrameworkElementFactory content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            return new ControlTemplate(typeof(Button)) { VisualTree = border };
        }

        // A column that scrolls by touch when a busy screen outgrows the card.
        static ScrollViewer Scroll(StackPanel column, int at)
        {
            // The scroll bar is hidden and panning is vertical only. Focusable is false so the
            // scroller never takes focus from the window.
            ScrollViewer scroll = new ScrollViewer { Content = column, VerticalScrollBarVisibility = ScrollBarVisibility.Hidden, PanningMode = PanningMode.VerticalOnly, Focusable = false };
            // The scroller's column is set here, so the caller only passes 0 or 2.
            Grid.SetColumn(scroll, at);
            return scroll;
        }

        static Border Field(string text, bool empty)
        {
            // Empty text is replaced by a space so the box keeps the height of one line. The empty
            // flag only dims the text colour. The spend fields always pass false, so they are
            // never dimmed.
            return Box(Text(string.IsNullOrEmpty(text) ? " " : text, 36, empty ? GuestTheme.Faint : GuestTheme.Ink, true), GuestTheme.Inset, GuestTheme.InsetLine);
        }

        static Border Box(UIElement child, Brush back, Brush line)
        {
            // Each box has 8 above and below, which spaces stacked boxes 16 apart because
            // StackPanel margins do not collapse.
            return new Border { Child = child, Background = back, BorderBrush = line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(20, 14, 20, 14), Margin = new Thickness(0, 8, 0, 8) };
        }

        static StackPanel Stack(params UIElement[] children)
        {
            StackPanel panel = new StackPanel();
            foreach (UIElement child in children) panel.Children.Add(child);
            return panel;
        }

        // A label on the left and its value on the right.
        static DockPanel Row(TextBlock label, TextBlock value)
        {
            // The value is docked right before the label is added, so the label takes the rest of
            // the row and wraps there. Long values stay whole at the right.
            DockPanel row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            value.Margin = new Thickness(16, 0, 0, 0);
            value.VerticalAlignment = label.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(Docked(value, Dock.Right));
            row.Children.Add(label);
            return row;
        }

        // Docks an element in its DockPanel; a button keeps its own height instead of the row's.
        static T Docked<T>(T element, Dock dock) where T : FrameworkElement
        {
            // The element's own type is returned, so a caller can dock a Button and still use it
            // as a Button.
            DockPanel.SetDock(element, dock);
            if (element is Button) element.VerticalAlignment = VerticalAlignment.Top;
            return element;
        }

        static TextBlock Text(string text, double size, Brush ink, bool bold)
        {
            // A null string becomes empty, so screen fields that are absent render as blank lines
            // instead of failing.
            return new TextBlock { Text = text ?? "", FontSize = size, Foreground = ink, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        }
    }
}
