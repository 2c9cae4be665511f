/*
 * Runs the guest window on a dedicated STA thread with its own dispatcher, and queues Render and
 * Close onto that thread from any caller. Start grabs the backdrop first, then waits for the
 * window thread to show the window, and throws if that fails or takes too long. Crashes, normal
 * closing and dispatcher failures all end in Report.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Velnoren.Iiko.Core.Orders;

namespace Velnoren.Iiko.Core.Wpf
{
    internal sealed class GuestWindowView : IGuestView
    {
        static readonly TimeSpan OpenTimeout = TimeSpan.FromSeconds(8);

        /// <summary>
        /// Set on the window thread before ready is signalled; until then Post drops calls.
        /// </summary>
        GuestWindow _window;
        Dispatcher _dispatcher;
        /// <summary>
        /// Read by the window thread after Show, so a window that appears after Start has timed out
        /// is still closed.
        /// </summary>
        volatile bool _abandoned;
        int _reported;

        public static GuestWindowView Start(Action<GuestIntent> intent, Action<Exception> closed)
        {
            GuestNative.Rect? monitor = GuestNative.IikoMonitor();
            // Captured before the window exists, so the screenshot cannot contain it.
            BitmapSource backdrop = monitor != null ? GuestNative.Capture(monitor.Value) : null;
            GuestWindowView view = new GuestWindowView();
            ManualResetEventSlim ready = new ManualResetEventSlim(false);
            Exception failure = null;

            Thread thread = new Thread(delegate()
            {
                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                Exception crash = null;
                // Keeps only the first exception as the cause. Closing the window lets the Closed
                // handler pass that cause to closed. Only when there is no window or TryClose
                // returns false is it reported here and the dispatcher stopped.
                dispatcher.UnhandledException += delegate(object sender, DispatcherUnhandledExceptionEventArgs e)
                {
                    e.Handled = true;
                    if (crash != null) return;
                    crash = e.Exception;
                    GuestWindow window = view._window;
                    if (window == null || !window.TryClose())
                    {
                        view.Report(closed, crash);
                        dispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
                    }
                };
                try
                {
                    GuestWindow window = new GuestWindow(intent, monitor, backdrop);
                    window.Closed += delegate(object sender, EventArgs e)
                    {
                        try { view.Report(closed, crash); }
                        finally { dispatcher.BeginInvokeShutdown(DispatcherPriority.Background); }
                    };
                    view._window = window;
                    view._dispatcher = dispatcher;
                    window.Show();
                    if (view._abandoned) window.TryClose();
                }
                catch (Exception e)
                {
                    failure = e;
                    ready.Set();
                    return;
                }
                ready.Set();
                try { Dispatcher.Run(); }
                catch (Exception e) { view.Report(closed, e); }
            });
            thread.IsBackground = true;
            thread.Name = "veya-guest-window";
            // WPF needs an STA thread; being a background thread it does not keep the process
            // alive.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            if (!ready.Wait(OpenTimeout))
            {
                // The window may still appear after this throw, and its Closed handler will then
                // call closed.
                view._abandoned = true;
                view.Close();
                throw new TimeoutException("окно «Гость Veya» не открылось");
            }
            if (failure != null)
                throw new InvalidOperationException("окно «Гость Veya» не открылось", failure);
            return view;
        }

        void Report(Action<Exception> closed, Exception error)
        {
            // Whichever caller reaches this first (crash handler, Closed handler or the
            // Dispatcher.Run catch) wins, and later calls do nothing.
            if (Interlocked.Exchange(ref _reported, 1) != 0) return;
            closed(error);
        }

        public void Render(GuestScreen screen)
        {
            Post(delegate(GuestWindow w) { w.Render(screen); });
        }

        public void Close()
        {
            Post(delegate(GuestWindow w) { w.TryClose(); });
        }

        void Post(Action<GuestWindow> action)
        {
            GuestWindow window = _window;
            Dispatcher dispatcher = _dispatcher;
            // Calls made before startup or after shutdown has begun are dropped; others are queued
            // without waiting.
            if (window == null || dispatcher == null || dispatcher.HasShutdownStarted) return;
            dispatcher.BeginInvoke((Action)delegate { action(window); });
        }
    }
}
