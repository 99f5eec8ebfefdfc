/*
 * Runs the client as one instance per Windows user. A named mutex and an auto-reset event, both
 * keyed by the user's SID, decide which process runs. A later launch signals the first one to
 * restore its window and then exits. The first instance registers its notification identity,
 * creates the main window (hidden with --tray), and runs WPF until explicit shutdown.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using System.Windows;
using Age.Shared;

namespace Age.Client;

internal static class Program
{
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int command);
    [STAThread]
    private static void Main()
    {
        string sid = WindowsIdentity.GetCurrent().User!.Value;
        using EventWaitHandle activation = new(false, EventResetMode.AutoReset, @"Local\AGE.Windows.Activate." + sid);
        using Mutex single = new(true, @"Local\AGE.Windows." + sid, out bool owner);
        bool hiddenLaunch = Environment.GetCommandLineArgs().Contains("--tray");
        // A second launch with --tray exits without signalling, so a hidden start never brings up
        // the running window.
        if (!owner) { if (!hiddenLaunch) _ = activation.Set(); return; }
        // Registration failures of these three kinds are ignored so the app still starts. Any
        // other exception propagates.
        try { NotificationIdentity.Register(); }
        catch (Exception exception) when (exception is UnauthorizedAccessException or IOException or ExternalException) { }
        // Explicit shutdown keeps the application alive while its window is hidden in the tray.
        Application application = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        MainWindow window = new(hiddenLaunch);
        // The wait callback runs on a thread-pool thread, so Restore is marshalled to the UI
        // dispatcher. Passing false keeps the wait armed for every later activation.
        RegisteredWaitHandle waitHandle = ThreadPool.RegisterWaitForSingleObject(activation, (_, _) => application.Dispatcher.InvokeAsync(window.Restore), null, Timeout.Infinite, false);
        application.SessionEnding += (_, _) => window.PrepareSessionEnd();
        try { application.Run(window); }
        finally { waitHandle.Unregister(null); }
    }
}
