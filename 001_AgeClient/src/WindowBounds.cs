/*
 * Keeps a WPF window within the work area of the monitor it is on. Once the native handle exists,
 * Attach installs a message hook and clamps the window's minimum size, and its first width and
 * height, to the work area in device-independent units. The window refits when it moves to another
 * monitor or on certain system messages. Maximize and drag-size requests are answered from the
 * work area.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Age.Client;

internal static class WindowBounds
{
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    public static void Attach(Window window)
    {
        // The designed minimums are kept so every refit starts from them and can grow back on a
        // larger monitor.
        double minWidth = window.MinWidth, minHeight = window.MinHeight;
        IntPtr handle = IntPtr.Zero, lastMonitor = IntPtr.Zero;
        MonitorInfo Current()
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            GetMonitorInfo(MonitorFromWindow(handle, 2), ref info);
            return info;
        }
        void Fit(bool initial = false)
        {
            if (handle == IntPtr.Zero || HwndSource.FromHwnd(handle)?.CompositionTarget is not CompositionTarget target) return;
            MonitorInfo monitor = Current();
            // Device pixels become WPF units. For example, a 1920-pixel-wide work area at 150%
            // scaling gives 1280.
            Vector work = target.TransformFromDevice.Transform(new Vector(monitor.Work.Right - monitor.Work.Left, monitor.Work.Bottom - monitor.Work.Top));
            // A work area with no width or height leaves the window unchanged.
            if (work.X <= 0 || work.Y <= 0) return;
            window.MinWidth = Math.Min(minWidth, work.X);
            window.MinHeight = Math.Min(minHeight, work.Y);
            if (initial)
            {
                // Only the first fit shrinks the size, and only finite values. An Auto (NaN) size
                // is left as it is.
                if (double.IsFinite(window.Width)) window.Width = Math.Min(window.Width, work.X);
                if (double.IsFinite(window.Height)) window.Height = Math.Min(window.Height, work.Y);
            }
            // Remembering the monitor lets LocationChanged skip refits until the window crosses to
            // another one.
            lastMonitor = MonitorFromWindow(handle, 2);
        }
        window.SourceInitialized += (_, _) =>
        {
            handle = new WindowInteropHelper(window).Handle;
            HwndSource.FromHwnd(handle)?.AddHook(Hook);
            Fit(true);
        };
        window.LocationChanged += (_, _) => { if (handle != IntPtr.Zero && MonitorFromWindow(handle, 2) != lastMonitor) Fit(); };

        IntPtr Hook(IntPtr h, int message, IntPtr w, IntPtr l, ref bool handled)
        {
            // This message fills a MinMaxInfo. MaxPosition is relative to the monitor origin, so a
            // maximized window covers the work area and leaves the taskbar visible.
            if (message == 36)
            {
                MonitorInfo monitor = Current();
                MinMaxInfo size = Marshal.PtrToStructure<MinMaxInfo>(l);
                size.MaxPosition = new Point { X = monitor.Work.Left - monitor.Monitor.Left, Y = monitor.Work.Top - monitor.Monitor.Top };
                size.MaxSize = new Point { X = monitor.Work.Right - monitor.Work.Left, Y = monitor.Work.Bottom - monitor.Work.Top };
                // Dragging can't make the window larger than the work area, and the minimum track
                // size is lowered so it never exceeds that limit.
                size.MaxTrackSize = size.MaxSize;
                size.MinTrackSize.X = Math.Min(size.MinTrackSize.X, size.MaxSize.X);
                size.MinTrackSize.Y = Math.Min(size.MinTrackSize.Y, size.MaxSize.Y);
                Marshal.StructureToPtr(size, l, false);
                handled = true;
            }
            // On these messages the refit is queued on the dispatcher to run after the message is
            // handled. They are not marked handled, so normal processing continues.
            if (message is 26 or 126 or 736) window.Dispatcher.BeginInvoke((Action)(() => Fit()));
            return IntPtr.Zero;
        }
    }
    private struct Rect { public int Left, Top, Right, Bottom; }
    private struct Point { public int X, Y; }
    private struct MonitorInfo { public int Size; public Rect Monitor, Work; public uint Flags; }
    private struct MinMaxInfo { public Point Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize; }
}
