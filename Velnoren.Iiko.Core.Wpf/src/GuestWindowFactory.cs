/*
 * Finds the monitor that shows the cashier application, copies that monitor's pixels into a frozen
 * WPF image, and can force a window to the foreground, using user32, gdi32 and kernel32 calls.
 * IikoMonitor picks a target window through IikoWindow and turns it into screen bounds, which
 * Capture then copies. The native helpers swallow exceptions and report failure as null or by
 * doing nothing, so callers must treat a missing monitor or backdrop as an ordinary case.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Velnoren.Iiko.Core.Orders;

namespace Velnoren.Iiko.Core.Wpf
{
    static class GuestNative
    {
        /// <summary>
        /// Makes MonitorFromWindow fall back to the primary monitor when the handle matches no
        /// monitor, including the zero handle IikoWindow returns when it finds nothing.
        /// </summary>
        const uint MonitorDefaultToPrimary = 1;
        const int SrcCopy = 0x00CC0020;

        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);
        [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr hwnd);

        [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr src, int srcX, int srcY, int rop);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);

        /// <summary>
        /// Screen rectangle in pixels whose fields follow the Win32 RECT order it is marshalled
        /// from; a monitor at Left -1920, Right 0 gives Width 1920.
        /// </summary>
        internal struct Rect
        {
            public int Left, Top, Right, Bottom;

            public int Width { get { return Right - Left; } }

            public int Height { get { return Bottom - Top; } }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        struct MonitorInfo
        {
            public int Size;
            public Rect Monitor;
            public Rect Work;
            public int Flags;
        }

        /// <summary>
        /// Returns the monitor's full bounds, not its work area, or null when no monitor is found,
        /// the query fails, a side is zero or negative, or anything throws.
        /// </summary>
        public static Rect? IikoMonitor()
        {
            try
            {
                IntPtr monitor = MonitorFromWindow(IikoWindow(), MonitorDefaultToPrimary);
                MonitorInfo info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info))
                    return null;
                return info.Monitor.Width > 0 && info.Monitor.Height > 0 ? info.Monitor : (Rect?)null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Takes the foreground window only if another process owns it, so the guest window itself
        /// is never chosen. Otherwise it takes the first process with the hard-coded name that has
        /// a main window, disposing each Process it checks.
        /// </summary>
        static IntPtr IikoWindow()
        {
            IntPtr foreground = GetForegroundWindow();
            if (foreground != IntPtr.Zero)
            {
                uint processId;
                GetWindowThreadProcessId(foreground, out processId);
                if ((int)processId != Process.GetCurrentProcess().Id)
                    return foreground;
            }

            foreach (Process process in Process.GetProcessesByName("iikoFront.Net"))
            {
                try
                {
                    if (process.MainWindowHandle != IntPtr.Zero)
                        return process.MainWindowHandle;
                }
                finally
                {
                    process.Dispose();
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Copies r from the whole-screen device context to origin 0,0 of a memory bitmap. A
        /// monitor at Left 1920, Top 0, sized 1920×1080, yields a 1920×1080 image of just that
        /// monitor. Any failed GDI step returns null.
        /// </summary>
        public static BitmapSource Capture(Rect r)
        {
            IntPtr screen = IntPtr.Zero;
            IntPtr memory = IntPtr.Zero;
            IntPtr bitmap = IntPtr.Zero;
            try
            {
                screen = GetDC(IntPtr.Zero);
                if (screen == IntPtr.Zero)
                    return null;

                memory = CreateCompatibleDC(screen);
                bitmap = CreateCompatibleBitmap(screen, r.Width, r.Height);
                if (memory == IntPtr.Zero || bitmap == IntPtr.Zero)
                    return null;

                // BitBlt draws into whichever bitmap is selected into the memory context, so the
                // new bitmap is selected first and the old object is put back afterwards.
                IntPtr old = SelectObject(memory, bitmap);
                bool copied = BitBlt(memory, 0, 0, r.Width, r.Height, screen, r.Left, r.Top, SrcCopy);
                SelectObject(memory, old);
                if (!copied)
                    return null;

                BitmapSource source = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // Freezing lets the guest window's own UI thread use an image created on the
                // calling thread.
                source.Freeze();
                return source;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Frees the GDI handles on every path, including the early null returns.
                if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
                if (memory != IntPtr.Zero) DeleteDC(memory);
                if (screen != IntPtr.Zero) ReleaseDC(IntPtr.Zero, screen);
            }
        }

        /// <summary>
        /// Windows usually refuses SetForegroundWindow from a thread that is not in the foreground.
        /// The calling thread therefore briefly shares input state with the foreground window's
        /// thread, then detaches in finally. Any failure is ignored.
        /// </summary>
        public static void BringToFront(IntPtr hwnd)
        {
            try
            {
                IntPtr foreground = GetForegroundWindow();
                if (foreground == hwnd)
                    return;

                uint processId;
                uint foreThread = foreground == IntPtr.Zero ? 0 : GetWindowThreadProcessId(foreground, out processId);
                uint ourThread = GetCurrentThreadId();
                bool attached = foreThread != 0 && foreThread != ourThread && AttachThreadInput(ourThread, foreThread, true);
                try
                {
                    BringWindowToTop(hwnd);
                    SetForegroundWindow(hwnd);
                }
                finally
                {
                    if (attached)
                        AttachThreadInput(ourThread, foreThread, false);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    public sealed class GuestWindowFactory : IGuestViewFactory
    {
        /// <summary>
        /// Blocks until the window is shown. It throws TimeoutException or
        /// InvalidOperationException from Start, and closed runs later, at most once.
        /// </summary>
        public IGuestView Open(Action<GuestIntent> intent, Action<Exception> closed)
        {
            return GuestWindowView.Start(intent, closed);
        }
    }
}
