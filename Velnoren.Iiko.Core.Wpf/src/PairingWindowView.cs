/*
 * Runs the pairing window on a dedicated STA thread with its own dispatcher, and queues Render and
 * Close onto that thread from any caller. The window is built in code: title, hint, QR, code,
 * countdown, status and a «Новый код» button that calls renew. Closing the window, by the user or
 * through Close, calls closed once and stops the dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Velnoren.Iiko.Core.Waiter;

namespace Velnoren.Iiko.Core.Wpf
{
    internal sealed class PairingWindowView : IPairingView
    {
        static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Set on the window thread before ready is signalled; until then Post drops calls.
        /// </summary>
        PairingWindow _window;
        Dispatcher _dispatcher;
        volatile bool _abandoned;
        int _reported;

        public static PairingWindowView Start(Action renew, Action closed)
        {
            PairingWindowView view = new PairingWindowView();
            ManualResetEventSlim ready = new ManualResetEventSlim(false);
            Exception failure = null;

            Thread thread = new Thread(delegate()
            {
                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                // A crash on the window thread closes the window, whose Closed handler reports it.
                dispatcher.UnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e)
                {
                    e.Handled = true;
                    PairingWindow window = view._window;
                    if (window != null) window.Close();
                    else dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                };
                try
                {
                    PairingWindow window = new PairingWindow(renew);
                    window.Closed += delegate(object sender, EventArgs e)
                    {
                        try { view.Report(closed); }
                        finally { dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); }
                    };
                    view._window = window;
                    view._dispatcher = dispatcher;
                    window.Show();
                    if (view._abandoned) window.Close();
                }
                catch (Exception e)
                {
                    failure = e;
                    ready.Set();
                    return;
                }
                ready.Set();
                try { Dispatcher.Run(); }
                catch (Exception) { view.Report(closed); }
            });
            thread.IsBackground = true;
            thread.Name = "veya-pairing-window";
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            if (!ready.Wait(OpenTimeout))
            {
                view._abandoned = true;
                view.Close();
                throw new TimeoutException("окно «Привязать официанта» не открылось");
            }
            if (failure != null)
                throw new InvalidOperationException("окно «Привязать официанта» не открылось", failure);
            return view;
        }

        void Report(Action closed)
        {
            if (Interlocked.Exchange(ref _reported, 1) != 0) return;
            closed();
        }

        public void Render(PairingScreen screen)
        {
            Post(delegate(PairingWindow w) { w.Render(screen); });
        }

        public void Close()
        {
            Post(delegate(PairingWindow w) { w.Close(); });
        }

        void Post(Action<PairingWindow> action)
        {
            PairingWindow window = _window;
            Dispatcher dispatcher = _dispatcher;
            if (window == null || dispatcher == null || dispatcher.HasShutdownStarted) return;
            dispatcher.BeginInvoke((Action)delegate { action(window); });
        }
    }

    /// <summary>
    /// The window itself, one column of text around the QR.
    /// </summary>
    sealed class PairingWindow : Window
    {
        readonly TextBlock _title = Text(22, FontWeights.SemiBold);
        readonly TextBlock _hint = Text(14, FontWeights.Normal);
        readonly Image _qr = new Image { Width = 260, Height = 260, Stretch = Stretch.Uniform };
        readonly TextBlock _code = Text(36, FontWeights.Bold);
        readonly TextBlock _countdown = Text(14, FontWeights.Normal);
        readonly TextBlock _status = Text(14, FontWeights.Normal);
        readonly Button _renew = new Button { Content = "Новый код", Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };

        public PairingWindow(Action renew)
        {
            Title = "Привязать официанта";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;
            _renew.Click += delegate { renew(); };

            StackPanel panel = new StackPanel { Margin = new Thickness(24), Width = 340 };
            panel.Children.Add(_title);
            panel.Children.Add(_hint);
            // White border as the quiet zone a scanner needs around the code.
            panel.Children.Add(new Border { Background = Brushes.White, Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 12), HorizontalAlignment = HorizontalAlignment.Center, Child = _qr });
            panel.Children.Add(_code);
            panel.Children.Add(_countdown);
            panel.Children.Add(_status);
            panel.Children.Add(_renew);
            Content = panel;
        }

        static TextBlock Text(double size, FontWeight weight)
        {
            return new TextBlock { FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
        }

        public void Render(PairingScreen s)
        {
            _title.Text = s.Title;
            _hint.Text = s.Hint;
            _qr.Source = Matrix(s.Qr);
            _qr.Opacity = s.QrDimmed ? 0.25 : 1;
            _code.Text = s.Code;
            _countdown.Text = s.Countdown;
            _status.Text = s.Status;
            _status.Foreground = s.StatusIsError ? Brushes.Firebrick : Brushes.Black;
            _renew.Visibility = s.CanRenew ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// One square per dark module; null when there is no QR.
        /// </summary>
        static ImageSource Matrix(bool[,] qr)
        {
            if (qr == null) return null;
            GeometryGroup dark = new GeometryGroup();
            for (int y = 0; y < qr.GetLength(0); y++)
                for (int x = 0; x < qr.GetLength(1); x++)
                    if (qr[y, x]) dark.Children.Add(new RectangleGeometry(new Rect(x, y, 1, 1)));
            // A white square under the modules keeps the image the matrix's full size.
            DrawingGroup drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, qr.GetLength(1), qr.GetLength(0)))));
            drawing.Children.Add(new GeometryDrawing(Brushes.Black, null, dark));
            return new DrawingImage(drawing);
        }
    }
}
