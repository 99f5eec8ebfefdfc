/*
 * Hosts two WebView2 views in one WPF window: a shell page served from the local Ui folder under a
 * virtual host, and a cabinet view loaded from the API origin that sits above the shell inside a
 * margin. JSON messages from the shell reach CommandAsync, which dispatches to AppController,
 * UpdateManager, dialogs, the registry and the clipboard. AppController events come back through
 * the dispatcher to SendState, which posts the merged state to the shell. Opening the cabinet
 * copies the controller's session cookies into the view, navigates, then polls the page until it
 * reports loaded with a matching identity before animating it in. cabinetGeneration and
 * cabinetLoad let a newer show, hide or invalidation abandon an earlier load, while cabinetGate
 * runs loads one at a time.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Age.Shared;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Age.Client;

internal sealed class MainWindow : Window
{
    private readonly WebView2CompositionControl shell = new();
    /// <summary>
    /// Cabinet view; it is created lazily by EnsureCabinetAsync and lives inside cabinetFrame.
    /// </summary>
    private readonly WebView2CompositionControl cabinet = new();
    private readonly AppController app = new();
    private readonly Grid grid = new();
    private readonly Grid cabinetFrame = new();
    private CaptionBar caption;
    /// <summary>
    /// Each tick awaits app.TickAsync, guarded by the polling flag.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Refreshes account data every 30 seconds, but only while signed in.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer syncTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private readonly System.Windows.Threading.DispatcherTimer updateTimer = new() { Interval = TimeSpan.FromHours(12) };
    private readonly UpdateManager updates;
    /// <summary>
    /// Created once in InitializeAsync and reused for the cabinet, so both views share the user
    /// data folder under UserRoot/WebView.
    /// </summary>
    private CoreWebView2Environment environment;
    /// <summary>
    /// Id of the current theme script, kept so UpdateCabinetThemeScriptAsync can remove it before
    /// adding a replacement.
    /// </summary>
    private string cabinetThemeScript;
    private System.Windows.Forms.NotifyIcon tray;
    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
    /// <summary>
    /// Repaints the caption bar and passes 1 for dark or 0 for light to DwmSetWindowAttribute.
    /// Before the window has a handle, only the caption is repainted, which is why
    /// SourceInitialized calls this again.
    /// </summary>
    private void FrameTheme(bool dark)
    {
        caption?.Paint(dark);
        int value = dark ? 1 : 0;
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        if (hwnd != 0) DwmSetWindowAttribute(hwnd, 20, ref value, 4);
    }
    /// <summary>
    /// True once EnsureCabinetAsync has finished; other code checks it before touching
    /// cabinet.CoreWebView2.
    /// </summary>
    private bool cabinetInitialized;
    /// <summary>
    /// True only after a load finished with a matching identity and the page was revealed; the
    /// value is sent to the shell.
    /// </summary>
    private bool cabinetReady;
    /// <summary>
    /// Lets Closing proceed instead of hiding to the tray.
    /// </summary>
    private bool quitting;
    /// <summary>
    /// Async Tick handlers return at their first await, so without this flag a slow TickAsync would
    /// overlap the next 2-second tick.
    /// </summary>
    private bool polling;
    private bool disposed;
    /// <summary>
    /// Incremented by every show, hide and invalidation. Async steps compare the value they
    /// captured against it and stop when they have been superseded.
    /// </summary>
    private int cabinetGeneration;
    /// <summary>
    /// Token source of the newest ShowCabinetAsync call; hide, invalidate, dispose and any newer
    /// show cancel it.
    /// </summary>
    private CancellationTokenSource cabinetLoad;
    /// <summary>
    /// Either "connection" or "cabinet"; it is echoed to the shell in SendState.
    /// </summary>
    private string context = "connection";
    private string cabinetPage = "subscriptions";
    /// <summary>
    /// Session fingerprint the loaded cabinet page was opened with; an empty value forces a full
    /// reload on the next show.
    /// </summary>
    private string cabinetSession = "";
    private readonly SemaphoreSlim cabinetGate = new(1, 1);
    /// <summary>
    /// Last non-minimized state, used by Restore; it stays Normal if the window was never shown
    /// un-minimized.
    /// </summary>
    private WindowState restoreState;
    /// <summary>
    /// Cached from the last "apps" scan so that appSet can rebuild the dialog without scanning
    /// again.
    /// </summary>
    private IEnumerable<string> installedApps = [];
    /// <summary>
    /// ShowCabinetAsync ignores any page outside these two sets; pages in adminPages also require
    /// app.Admin.
    /// </summary>
    private readonly HashSet<string> userPages = ["subscriptions", "shop", "orders", "support", "help", "faq", "offer", "mailAccount"];
    private readonly HashSet<string> adminPages = ["dashboard", "clients", "inbounds", "server", "audit", "payments", "promos", "mobileApps", "supportInbox", "privateNotifications"];

    public MainWindow(bool startInTray = false)
    {
        updates = new UpdateManager(app);
        Title = "AGE";
        Width = 1280;
        Height = 820;
        MinWidth = 960;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1D, 0x17, 0x19));
        // A tray start shows the window minimized, not activated and out of the taskbar; Restore
        // undoes all three settings.
        if (startInTray)
        {
            ShowActivated = false;
            ShowInTaskbar = false;
            WindowState = WindowState.Minimized;
        }

        StateChanged += (_, _) => { if (WindowState != WindowState.Minimized) restoreState = WindowState; };
        caption = new CaptionBar(this);
        // Row 0 holds the 32-pixel caption bar and row 1 holds the grid with both web views.
        var frame = new Grid();
        frame.RowDefinitions.Add(new() { Height = new(32) });
        frame.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        frame.Children.Add(caption);
        Grid.SetRow(grid, 1);
        frame.Children.Add(grid);
        Content = frame;
        SourceInitialized += (_, _) => FrameTheme(true);

        shell.DefaultBackgroundColor = System.Drawing.Color.Transparent;
        cabinet.DefaultBackgroundColor = System.Drawing.Color.FromArgb(255, 0x1D, 0x17, 0x19);
        // The 224 left and 72 top margin leaves the shell's side and top area visible around the
        // cabinet.
        cabinetFrame.Margin = new Thickness(224, 72, 0, 0);
        cabinetFrame.Visibility = Visibility.Collapsed;
        cabinetFrame.Children.Add(cabinet);
        grid.Children.Add(shell);
        grid.Children.Add(cabinetFrame);
        // The shell sits below the cabinet (1 under 2). SendState and overlayOpened raise it to 3
        // so its dialogs draw over the cabinet.
        Panel.SetZIndex(shell, 1);
        Panel.SetZIndex(cabinetFrame, 2);

        // Controller events are marshalled onto the window's dispatcher before they touch controls
        // or the web views.
        app.Changed += () => { _ = Dispatcher.InvokeAsync(SendState); };
        // Wrapped in Guard so a failed cabinet load goes to app.Report instead of being lost in a
        // discarded task.
        app.OpenCabinet += page => _ = Dispatcher.InvokeAsync(() => _ = Guard(() => ShowCabinetAsync(page)));
        // A cookie change only invalidates the loaded page; a cleared account also wipes the
        // cabinet's cookies in ResetCabinet.
        app.CookiesChanged += () => _ = Dispatcher.InvokeAsync(InvalidateCabinet);
        app.AccountCleared += () => _ = Dispatcher.InvokeAsync(ResetCabinet);
        Loaded += async (_, _) => await Guard(InitializeAsync);
        // Unless quitting is set, closing only hides the window and shows a tray balloon.
        // QuitAsync, the updateDownload callback and PrepareSessionEnd set the flag first.
        Closing += (_, e) =>
        {
            if (!quitting)
            {
                e.Cancel = true;
                Hide();
                tray?.ShowBalloonTip(2500, "AGE работает в фоне", "Служба и получение обновлений продолжают работать. Для выхода используйте значок в трее.", System.Windows.Forms.ToolTipIcon.None);
            }
        };
        Closed += (_, _) => Dispose();
        statusTimer.Tick += async (_, _) =>
        {
            // Guard passes an exception from TickAsync to app.Report, and the flag is reset in
            // finally, so a failed tick does not stop later ticks.
            if (polling) return;
            polling = true;
            try { await Guard(app.TickAsync); }
            finally { polling = false; }
        };
        syncTimer.Tick += async (_, _) =>
        {
            if (app.Me is not null) await app.RefreshAsync(false);
        };
        updateTimer.Tick += async (_, _) => await updates.CheckAsync(false);
    }

    /// <summary>
    /// Awaits the operation, silently drops cancellations and passes any other exception to
    /// app.Report. Fire-and-forget event handlers route their work through here.
    /// </summary>
    private async Task Guard(Func<Task> operation)
    {
        try { await operation(); }
        catch (OperationCanceledException) { }
        catch (Exception exception) { app.Report(exception); }
    }

    private async Task InitializeAsync()
    {
        // Order matters: the environment must exist before either view, and the shell's message
        // and navigation filters are attached before Source is set, so the first page load is
        // already filtered.
        Directory.CreateDirectory(Constants.UserRoot);
        var options = new CoreWebView2EnvironmentOptions(additionalBrowserArguments: null, language: null, targetCompatibleBrowserVersion: null, allowSingleSignOnUsingOSPrimaryAccount: false);
        environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Constants.UserRoot, "WebView"), options);
        await shell.EnsureCoreWebView2Async(environment);
        Configure(shell.CoreWebView2);
        shell.CoreWebView2.SetVirtualHostNameToFolderMapping("age.local", Path.Combine(AppContext.BaseDirectory, "Ui"), CoreWebView2HostResourceAccessKind.DenyCors);
        shell.CoreWebView2.WebMessageReceived += async (_, e) =>
        {
            // Messages are accepted only from an https page on age.local; any other source is
            // dropped before parsing.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "age.local") return;
            await Guard(() => CommandAsync(JsonExtensions.Parse(e.WebMessageAsJson)));
        };
        shell.CoreWebView2.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host != "age.local")
                e.Cancel = true;
        };
        shell.Source = new Uri("https://age.local/index.html");

        tray = new System.Windows.Forms.NotifyIcon { Text = "AGE — сетевая инфраструктура", Icon = CreateBrandIcon(), Visible = true };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть AGE", null, (_, _) => Restore());
        menu.Items.Add("Отключить службу", null, async (_, _) => await Guard(app.DisconnectAsync));
        menu.Items.Add("Завершить AGE", null, async (_, _) => await QuitAsync());
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Restore();
        statusTimer.Start();
        syncTimer.Start();
        updateTimer.Start();
        // A --tray argument, which the autostart command writes, hides the window once setup is
        // done.
        if (Environment.GetCommandLineArgs().Contains("--tray")) Hide();
        // The controller starts only after the tray icon and timers exist, so its first events
        // have a window to update.
        await app.StartAsync();
        await updates.CheckAsync(false);
    }

    private static System.Drawing.Icon CreateBrandIcon()
    {
        // Loads the embedded icon and returns a clone, so the result outlives the stream and
        // source icon that are disposed when the method returns.
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("AGE.Brand.ico") ?? throw new IOException("Не найден значок AGE");
        using var source = new System.Drawing.Icon(stream);
        return (System.Drawing.Icon)source.Clone();
    }

    /// <summary>
    /// Applied to both views: the context menu, dev tools, status bar, zoom and accelerator keys
    /// are turned off, and every permission request is denied.
    /// </summary>
    private static void Configure(CoreWebView2 web)
    {
        var settings = web.Settings;
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        settings.AreBrowserAcceleratorKeysEnabled = false;
        web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
    }

    public void Restore()
    {
        ShowInTaskbar = true;
        ShowActivated = true;
        if (WindowState == WindowState.Minimized) WindowState = restoreState;
        Show();
        Activate();
    }

    /// <summary>
    /// Sets quitting so that a later Close goes through instead of hiding to the tray.
    /// </summary>
    public void PrepareSessionEnd() => quitting = true;

    private void SendState()
    {
        // Does nothing after Dispose or before the shell's core exists.
        if (disposed || shell.CoreWebView2 is null) return;
        var state = app.State();
        state["context"] = context;
        state["cabinetReady"] = cabinetReady;
        state["cabinetPage"] = cabinetPage;
        // A pending controller dialog raises the shell above the cabinet. The shell is lowered
        // again only by overlayClosed when no dialog remains, or by HideCabinet.
        if (state["dialog"] is JsonObject dialog)
        {
            Panel.SetZIndex(shell, 3);
            // For otpSetup, the dialog's uri is rendered as a PNG QR code (ECC level M, 6 pixels
            // per module, quiet zone drawn) and attached as a data URI.
            if (JsonExtensions.GetString(dialog, "type", "") == "otpSetup")
                dialog["qr"] = "data:image/png;base64," + Convert.ToBase64String(QRCoder.PngByteQRCodeHelper.GetQRCode(JsonExtensions.GetString(dialog, "uri", ""), QRCoder.QRCodeGenerator.ECCLevel.M, 6, true));
        }
        shell.CoreWebView2.PostWebMessageAsJson(state.ToJsonString());
    }

    private void HideCabinet(bool immediate = false)
    {
        // Cancelling the load and bumping the generation makes any in-flight ShowCabinetAsync give
        // up. The state is sent before the animation starts, so the shell switches at once.
        cabinetLoad?.Cancel();
        var generation = ++cabinetGeneration;
        context = "connection";
        Panel.SetZIndex(shell, 1);
        SendState();
        // Collapses immediately when asked, when client-area animation is off, or when the frame
        // is not visible anyway.
        if (immediate || !SystemParameters.ClientAreaAnimation || cabinetFrame.Visibility != Visibility.Visible)
        {
            cabinetFrame.Visibility = Visibility.Collapsed;
            return;
        }
        var transform = cabinetFrame.RenderTransform as System.Windows.Media.TranslateTransform ?? new();
        cabinetFrame.RenderTransform = transform;
        var duration = TimeSpan.FromMilliseconds(200);
        var easing = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut };
        // Slides the frame 24 pixels right and fades it out over 200 ms, reusing an existing
        // TranslateTransform.
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(transform.X, 24, duration) { EasingFunction = easing });
        var fade = new System.Windows.Media.Animation.DoubleAnimation(cabinetFrame.Opacity, 0, duration) { EasingFunction = easing };
        // Collapses only if nothing has reopened the cabinet meanwhile. For example, a hide at
        // generation 5 followed within 200 ms by a show at generation 6 leaves the frame visible
        // for the reveal.
        fade.Completed += (_, _) => { if (generation == cabinetGeneration && context == "connection") cabinetFrame.Visibility = Visibility.Collapsed; };
        cabinetFrame.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private async Task RevealCabinetAsync()
    {
        // A frame that is still visible, for example in mid-fade, continues from its current
        // offset and opacity; a collapsed frame starts at X=28 with opacity 0.
        var visible = cabinetFrame.Visibility == Visibility.Visible;
        var transform = cabinetFrame.RenderTransform as System.Windows.Media.TranslateTransform ?? new();
        var from = visible ? transform.X : 28;
        var opacity = visible ? cabinetFrame.Opacity : 0;
        cabinetFrame.RenderTransform = transform;
        cabinetFrame.Visibility = Visibility.Visible;
        var duration = TimeSpan.FromMilliseconds(SystemParameters.ClientAreaAnimation ? 420 : 0);
        var easing = new ExpoSnappyEase();
        // BeginAnimation replaces any running hide animation on the same properties. The call
        // awaits the full 420 ms (0 ms without animation) so callers act only after the frame has
        // arrived.
        transform.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty, new System.Windows.Media.Animation.DoubleAnimation(from, 0, duration) { EasingFunction = easing });
        cabinetFrame.BeginAnimation(UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(opacity, 1, duration) { EasingFunction = easing });
        await Task.Delay(duration);
    }

    /// <summary>
    /// Used when the account is cleared: hides at once, then blanks the cabinet page and deletes
    /// the three session cookies for the API origin.
    /// </summary>
    private void ResetCabinet()
    {
        cabinetReady = false;
        HideCabinet(true);
        if (!cabinetInitialized) return;
        cabinet.CoreWebView2.Stop();
        cabinet.CoreWebView2.Navigate("about:blank");
        foreach (var name in new[] { "age_mobile", "age_session", "age_checkout" })
            cabinet.CoreWebView2.CookieManager.DeleteCookies(name, app.Api.Origin.ToString());
    }

    private async Task EnsureCabinetAsync()
    {
        // Runs once; the flag is set only at the end, after all handlers and scripts are attached.
        if (cabinetInitialized) return;
        await cabinet.EnsureCoreWebView2Async(environment);
        Configure(cabinet.CoreWebView2);
        var web = cabinet.CoreWebView2;
        // Pop-up windows never open inside the view; they are passed to External's scheme checks
        // instead.
        web.NewWindowRequested += (_, e) => { e.Handled = true; External(e.Uri); };
        web.NavigationStarting += (_, e) =>
        {
            // about:blank is allowed because ResetCabinet navigates there.
            if (e.Uri == "about:blank") return;
            // Any navigation off the API origin (scheme, host and port compared) is cancelled and
            // handed to External. A same-origin URL whose query contains age-view=connection is
            // taken as a request to return to the connection view.
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.GetLeftPart(UriPartial.Authority) != app.Api.Origin.GetLeftPart(UriPartial.Authority))
            {
                e.Cancel = true;
                External(e.Uri);
            }
            else if (uri.Query.Contains("age-view=connection", StringComparison.Ordinal))
            {
                e.Cancel = true;
                HideCabinet();
            }
        };
        // Requests for this script are answered with an empty 200 JavaScript response, so the
        // cabinet page never fetches it.
        web.AddWebResourceRequestedFilter("https://telegram.org/js/telegram-web-app.js*", CoreWebView2WebResourceContext.Script);
        web.WebResourceRequested += (_, e) =>
        {
            if (e.Request.Uri.StartsWith("https://telegram.org/js/telegram-web-app.js", StringComparison.Ordinal))
                e.Response = environment.CreateWebResourceResponse(new MemoryStream(), 200, "OK", "Content-Type: application/javascript\r\n");
        };
        await UpdateCabinetThemeScriptAsync();
        // Injected into every document: it hides the page's own sidebar, top bar and mobile
        // navigation, because the shell provides those around the cabinet frame.
        await web.AddScriptToExecuteOnDocumentCreatedAsync("document.addEventListener('DOMContentLoaded',()=>{const s=document.createElement('style');s.textContent='.sidebar,.topbar,.mobile-nav,.mobile-brand{display:none!important}.main{margin-left:0!important;width:100%!important;padding:24px!important}html,body{min-width:0!important}';document.head.append(s)});");
        web.DownloadStarting += (_, e) =>
        {
            var source = e.DownloadOperation.Uri;
            // A download is let through only from the API origin without user info and only for an
            // announcement PNG path. Other same-origin downloads open externally; anything else is
            // cancelled silently.
            bool trusted = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.GetLeftPart(UriPartial.Authority) == app.Api.Origin.GetLeftPart(UriPartial.Authority) && string.IsNullOrEmpty(uri.UserInfo);
            if (trusted && IsCabinetPng(uri)) return;
            e.Cancel = true;
            if (trusted) External(source);
        };
        cabinetInitialized = true;
    }

    /// <summary>
    /// Requires no query or fragment and the whole path anchored: /api/announcements/png/, 64
    /// lowercase hex digits, then AGE-&lt;issue|important|update|maintenance&gt;-&lt;preview or 36
    /// hex-and-dash characters&gt;.png. For example, …/AGE-update-preview.png passes, but the same
    /// path with uppercase hex fails.
    /// </summary>
    private static bool IsCabinetPng(Uri uri) => string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) && System.Text.RegularExpressions.Regex.IsMatch(uri.AbsolutePath, @"\A/api/announcements/png/[0-9a-f]{64}/AGE-(?:issue|important|update|maintenance)-(?:preview|[0-9a-f-]{36})\.png\z");

    private async Task UpdateCabinetThemeScriptAsync()
    {
        var web = cabinet.CoreWebView2;
        // Removing the old script first keeps only one AGENativeTheme definition per new document.
        // The script affects only documents created afterwards, so the theme command also patches
        // the current page.
        if (cabinetThemeScript is not null) web.RemoveScriptToExecuteOnDocumentCreated(cabinetThemeScript);
        cabinetThemeScript = await web.AddScriptToExecuteOnDocumentCreatedAsync("window.AGENativeTheme={platform:'windows',mode:" + JsonSerializer.Serialize(app.Theme) + "};");
    }

    /// <summary>
    /// Runs when cookies change. It drops the reuse fingerprint and cancels any load, so the next
    /// show does a full reload. Unlike HideCabinet, it leaves context and cabinetPage unchanged and
    /// collapses without animation.
    /// </summary>
    private void InvalidateCabinet()
    {
        cabinetLoad?.Cancel();
        cabinetSession = "";
        cabinetReady = false;
        cabinetGeneration++;
        if (cabinetInitialized) cabinet.CoreWebView2.Stop();
        cabinetFrame.Visibility = Visibility.Collapsed;
        SendState();
    }

    /// <summary>
    /// Fingerprint input: the origin, the serialized Me, the Admin flag and the three session
    /// cookies sorted by name, all passed to JsonExtensions.Hash. Sorting makes age_session=b and age_mobile=a
    /// read "age_mobile=a|age_session=b" in any jar order, and any change in sign-in or cookies
    /// changes the input.
    /// </summary>
    private string CabinetSession() => JsonExtensions.Hash(app.Api.Origin?.ToString() + "|" + app.Me?.ToJsonString() + "|" + app.Admin + "|" + string.Join("|", app.Api.Cookies.GetCookies(app.Api.Origin).Cast<Cookie>().Where(c => c.Name is "age_mobile" or "age_session" or "age_checkout").OrderBy(c => c.Name).Select(c => c.Name + "=" + c.Value)));

    private async Task SyncCookiesAsync()
    {
        var manager = cabinet.CoreWebView2.CookieManager;
        // Phase one deletes cabinet cookies of the three names that have no counterpart with the
        // same name, path and domain (leading dot ignored) in the controller's jar.
        var expected = app.Api.Cookies.GetCookies(app.Api.Origin).Cast<Cookie>().Where(c => c.Name is "age_mobile" or "age_session" or "age_checkout").ToArray();
        foreach (var cookie in (await manager.GetCookiesAsync(app.Api.Origin.ToString())).Where(c => c.Name is "age_mobile" or "age_session" or "age_checkout"))
            if (!expected.Any(c => c.Name == cookie.Name && c.Path == cookie.Path && c.Domain.TrimStart('.') == cookie.Domain.TrimStart('.'))) manager.DeleteCookie(cookie);
        // Phase two writes each jar cookie for the origin's host. An empty path becomes "/", the
        // cookie is always Secure and Lax, HttpOnly is copied, and a MinValue expiry leaves a
        // session cookie.
        foreach (var expectedCookie in expected)
        {
            var cookie = manager.CreateCookie(expectedCookie.Name, expectedCookie.Value, app.Api.Origin.Host, expectedCookie.Path.Length > 0 ? expectedCookie.Path : "/");
            cookie.IsHttpOnly = expectedCookie.HttpOnly;
            cookie.IsSecure = true;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            if (expectedCookie.Expires != DateTime.MinValue) cookie.Expires = expectedCookie.Expires.ToUniversalTime();
            manager.AddOrUpdateCookie(cookie);
        }
        // Phase three polls up to 20 times, 25 ms apart, until both sides hold exactly the same
        // names and values for the three cookies; otherwise it throws, and ShowCabinetAsync hides
        // the cabinet.
        for (int i = 0; i < 20; i++)
        {
            var actual = await manager.GetCookiesAsync(app.Api.Origin.ToString());
            if (expected.All(e => actual.Any(a => a.Name == e.Name && a.Value == e.Value)) && actual.Where(a => a.Name is "age_mobile" or "age_session" or "age_checkout").All(a => expected.Any(e => e.Name == a.Name && e.Value == a.Value))) return;
            await Task.Delay(25);
        }
        throw new InvalidDataException("Не удалось передать вход в кабинет. Повторите открытие раздела.");
    }

    private async Task ShowCabinetAsync(string page)
    {
        if (!userPages.Contains(page) && !adminPages.Contains(page)) return;
        // Without admin rights, an admin page starts the admin access flow instead of loading.
        if (adminPages.Contains(page) && !app.Admin) { await app.AdminAccessAsync(); return; }
        if (app.Me is null) { app.Show("login", "Личный кабинет", "", null); return; }
        // Decides between an animated reveal (coming from the connection view) and simply making
        // the frame visible (switching between cabinet pages).
        var fromConnection = context != "cabinet";
        // The context, page and state are updated before any await, so the shell reflects the
        // request at once.
        var generation = ++cabinetGeneration;
        context = "cabinet";
        cabinetPage = page;
        SendState();
        // Replacing and cancelling the previous source makes an earlier call that is waiting on
        // the gate, navigating or polling stop.
        var cancel = new CancellationTokenSource();
        cabinetLoad?.Cancel();
        cabinetLoad = cancel;
        // Tracks whether the gate was acquired, because a cancelled WaitAsync throws before
        // entering and must not release it.
        bool entered = false;
        try
        {
            await cabinetGate.WaitAsync(cancel.Token);
            entered = true;
            // A newer call may have started while this one waited on the gate.
            if (generation != cabinetGeneration) return;
            var session = CabinetSession();
            // Reuse path: the page is already loaded for the same fingerprint on the API origin,
            // so only the page's own window.navigate is called with the serialized page name.
            if (cabinetInitialized && cabinetReady && cabinetSession == session && cabinet.Source?.GetLeftPart(UriPartial.Authority) == app.Api.Origin.GetLeftPart(UriPartial.Authority))
            {
                await cabinet.ExecuteScriptAsync("window.navigate?.(" + JsonSerializer.Serialize(page) + ")");
                if (fromConnection) await RevealCabinetAsync(); else cabinetFrame.Visibility = Visibility.Visible;
                SendState();
                return;
            }
            cabinetReady = false;
            cabinetFrame.Visibility = Visibility.Collapsed;
            SendState();
            await EnsureCabinetAsync();
            // Cookies are synced before navigating, so the first request already carries the
            // session.
            await SyncCookiesAsync();
            // Rechecked after every await: a newer call or changed credentials abandon this load
            // silently.
            if (generation != cabinetGeneration || session != CabinetSession()) return;
            var completion = new TaskCompletionSource<bool>();
            // Attached before Navigate and removed in finally. TrySetResult keeps only the first
            // completion.
            void Handler(object _, CoreWebView2NavigationCompletedEventArgs e) => completion.TrySetResult(e.IsSuccess);
            cabinet.NavigationCompleted += Handler;
            try
            {
                // Builds /app-v2?age-native=windows&age-open=<32 hex digits>#<escaped page>; a
                // fresh Guid makes every full load a distinct URL, for example …&age-open=…#shop
                // for "shop".
                cabinet.CoreWebView2.Navigate(new Uri(app.Api.Origin, "/app-v2?age-native=windows&age-open=" + Guid.NewGuid().ToString("N") + "#" + Uri.EscapeDataString(page)).ToString());
                // Times out with TimeoutException after 40 seconds, or stops on cancellation; a
                // failed navigation throws.
                if (!await completion.Task.WaitAsync(TimeSpan.FromSeconds(40), cancel.Token)) throw new InvalidDataException("Кабинет недоступен");
            }
            finally { cabinet.NavigationCompleted -= Handler; }
            if (generation != cabinetGeneration || session != CabinetSession()) return;
            bool ready = false;
            // Polls up to 150 times at 80 ms (about 12 seconds plus script time). Each poll checks
            // for an auth card (failure) and for #content with no skeleton or loading markers and
            // fonts loaded (ready); stopping early when superseded.
            for (int i = 0; i < 150 && generation == cabinetGeneration; i++)
            {
                var condition = JsonNode.Parse(await cabinet.ExecuteScriptAsync("({me:typeof state!=='undefined'?state.me:null,failed:!!document.querySelector('.auth-card'),ready:!!document.querySelector('#content')&&!document.querySelector('#content .skeleton,.age-page-loading,.age-page-incoming')&&document.fonts.status==='loaded'})")) as JsonObject;
                if (JsonExtensions.GetBool(condition, "failed")) throw new InvalidDataException("Вход в кабинет не подтверждён. Повторите открытие раздела; при повторной ошибке войдите в AGE заново.");
                if (JsonExtensions.GetBool(condition, "ready"))
                {
                    // A ready page must also report the same user and admin status as the
                    // controller.
                    if (!CabinetIdentity.Matches(condition?["me"], app.Me, app.Admin)) throw new InvalidDataException("Состояние входа в кабинет изменилось. Откройте раздел повторно.");
                    ready = true;
                    break;
                }
                await Task.Delay(80, cancel.Token);
            }
            // If polling stopped because of a newer generation, this returns before the not-ready
            // error is thrown.
            if (generation != cabinetGeneration || session != CabinetSession()) return;
            if (!ready) throw new InvalidDataException("Раздел пока не загрузился. Повторите открытие кабинета.");
            // The fingerprint is stored before the reveal, but cabinetReady is set only if no
            // newer call arrived during the animation.
            cabinetSession = session;
            await RevealCabinetAsync();
            if (generation == cabinetGeneration)
            {
                cabinetReady = true;
                SendState();
            }
        }
        catch
        {
            // Errors from the current call, cancellation included, reset the cabinet and are
            // rethrown to Guard. Errors from a superseded call are dropped, because the newer call
            // owns the cabinet.
            if (generation == cabinetGeneration)
            {
                cabinetReady = false;
                cabinetSession = "";
                HideCabinet();
                throw;
            }
        }
        finally
        {
            if (entered) cabinetGate.Release();
            // Clears cabinetLoad only if it still belongs to this call, so a newer call's source
            // is never dropped.
            if (ReferenceEquals(cabinetLoad, cancel)) cabinetLoad = null;
            cancel.Dispose();
        }
    }

    private async Task CommandAsync(JsonObject command)
    {
        // Dispatches on the message's "action"; unknown actions are ignored.
        switch (JsonExtensions.GetString(command, "action", ""))
        {
            case "ready":
                SendState();
                break;
            case "connect":
                // Works as a toggle: an active or busy tunnel is disconnected, otherwise a
                // connection is started.
                if (app.Tunnel.Active || app.Tunnel.Busy) await app.DisconnectAsync();
                else await app.ConnectAsync();
                break;
            case "server":
                await app.SelectServerAsync(JsonExtensions.GetString(command, "id", ""));
                break;
            case "subscription":
                await app.SelectSubscriptionAsync(JsonExtensions.GetString(command, "key", ""));
                break;
            case "refresh":
                await app.RefreshAsync(true);
                break;
            case "ping":
                var serverId = JsonExtensions.GetString(command, "id", "");
                // An empty id is passed as null.
                await app.ProbeAsync(serverId.Length > 0 ? serverId : null);
                break;
            case "loginDialog":
                app.Show("login", "Личный кабинет", "", null);
                break;
            case "login":
                await app.LoginAsync(JsonExtensions.GetString(command, "username", ""), JsonExtensions.GetString(command, "password", ""));
                break;
            case "pair":
                await app.PairAsync(false);
                break;
            case "admin":
                await app.AdminAccessAsync();
                break;
            case "otp":
                await app.VerifyOtpAsync(JsonExtensions.GetString(command, "code", ""), JsonExtensions.GetBool(command, "setup"));
                break;
            case "adminLock":
                await app.LockAdminAsync();
                break;
            case "closeDialog":
                // Closing a dialog also cancels any running update operation.
                updates.Cancel();
                app.CloseDialog();
                break;
            case "overlayOpened": Panel.SetZIndex(shell, 3); break;
            // Lowered only when no controller dialog is pending, so the raise made in SendState is
            // not undone under a dialog.
            case "overlayClosed": if (app.Dialog is null) Panel.SetZIndex(shell, 1); break;
            case "connection": HideCabinet(); break;
            case "cabinet": await ShowCabinetAsync(JsonExtensions.GetString(command, "page", "subscriptions")); break;
            case "accountSetup":
                app.CloseDialog();
                await ShowCabinetAsync("mailAccount");
                break;
            case "forgotPassword":
                External(new Uri(app.Api.Origin, "/login?recovery=1").ToString());
                break;
            case "reloadCabinet":
                // Admin only: forces a full reload of the current cabinet page.
                if (!app.Admin) break;
                InvalidateCabinet();
                await ShowCabinetAsync(cabinetPage);
                break;
            case "theme":
                app.SetTheme(JsonExtensions.GetString(command, "mode", ""));
                // Only an existing cabinet needs the new script and a live patch of the current
                // page.
                if (cabinetInitialized)
                {
                    await UpdateCabinetThemeScriptAsync();
                    await cabinet.ExecuteScriptAsync("window.AGENativeTheme.mode=" + JsonSerializer.Serialize(app.Theme) + ";window.AGETheme?.set(window.AGENativeTheme.mode)");
                }
                break;
            case "themePaint":
                {
                    // The same dark or light color is applied to the cabinet background, the
                    // window background and the frame.
                    cabinet.DefaultBackgroundColor = JsonExtensions.GetBool(command, "dark")
                        ? System.Drawing.Color.FromArgb(255, 0x1D, 0x17, 0x19)
                        : System.Drawing.Color.FromArgb(255, 0xF5, 0xF4, 0xF2);
                    Background = new System.Windows.Media.SolidColorBrush(JsonExtensions.GetBool(command, "dark")
                        ? System.Windows.Media.Color.FromRgb(0x1D, 0x17, 0x19)
                        : System.Windows.Media.Color.FromRgb(0xF5, 0xF4, 0xF2));
                    FrameTheme(JsonExtensions.GetBool(command, "dark"));
                    break;
                }
            case "purchase":
                app.Show("purchase", "Оформить подписку", "Выберите удобный способ оформления.", null);
                break;
            case "purchaseSite":
                External(new Uri(app.Api.Origin, "/tariffs").ToString());
                app.CloseDialog();
                break;
            case "purchaseTelegram":
                External("https://t.me/ExampleStoreBot");
                app.CloseDialog();
                break;
            case "external":
                External(JsonExtensions.GetString(command, "url", ""));
                break;
            case "about":
                External(new Uri(app.Api.Origin, "/").ToString());
                break;
            case "privacy":
                External(new Uri(app.Api.Origin, "/privacy").ToString());
                break;
            case "logout":
                await app.LogoutAsync();
                break;
            case "diagnostics":
                app.Diagnostics();
                break;
            case "broadcast":
                if (!app.Admin) break;
                app.Show("broadcast", "Обновить все приложения", "Приложения получат актуальные подписки и правила маршрутизации.", null);
                break;
            case "broadcastSend":
                await app.BroadcastAsync(new());
                break;
            case "apps":
                app.Show("message", "Маршрутизация приложений", "Собираем список приложений…", null);
                // An interim message is shown while the scan runs on the thread pool; the result
                // is cached for appSet.
                installedApps = await Task.Run(InstalledApps.List);
                app.Show("apps", "Маршрутизация приложений", "Правила администратора имеют приоритет. Для остальных приложений можно выбрать свой режим.", app.AppsState(installedApps));
                break;
            case "appSet": await app.SetAppAsync(JsonExtensions.GetString(command, "path", ""), JsonExtensions.GetString(command, "mode", "")); app.Show("apps", "Маршрутизация приложений", "Правила администратора имеют приоритет.", app.AppsState(installedApps)); break;
            case "appChoose":
                var dialog = new OpenFileDialog { Filter = "Приложение Windows (*.exe)|*.exe", CheckFileExists = true, Multiselect = false };
                // The chosen path is passed to the dialog with forward slashes.
                if (dialog.ShowDialog(this) == true) app.Show("appChoice", Path.GetFileNameWithoutExtension(dialog.FileName), "Выберите режим подключения", new() { ["path"] = dialog.FileName.Replace('\\', '/') });
                break;
            case "update":
                await updates.CheckAsync(true);
                break;
            case "updateDownload":
                // The callback sets quitting before Close, so Closing does not just hide the
                // window.
                await updates.DownloadAsync(() => { quitting = true; Close(); Application.Current.Shutdown(); });
                break;
            case "updateDefer":
                updates.Defer();
                break;
            case "autostart":
                // The Run value holds the quoted process path plus --tray. Disabling deletes it
                // without throwing when it is absent; the setting is saved and the state resent.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                    if (JsonExtensions.GetBool(command, "enabled")) key.SetValue("AGE", $"\"{Environment.ProcessPath}\" --tray");
                    else key.DeleteValue("AGE", false);
                app.Settings["autostart"] = JsonExtensions.GetBool(command, "enabled");
                app.Store.Save("settings", app.Settings);
                SendState();
                break;
            case "quit":
                await QuitAsync();
                break;
            case "copy":
                var value = JsonExtensions.GetString(command, "text", "");
                // Copies only text up to 8192 characters and schedules the clipboard to be
                // cleared.
                if (value.Length <= 8192)
                {
                    Clipboard.SetText(value);
                    _ = ClearClipboardAsync(value);
                }
                break;
        }
    }

    /// <summary>
    /// After 60 seconds, clears the clipboard only if it still holds the same text, so anything
    /// copied later stays. Clipboard exceptions are ignored.
    /// </summary>
    private static async Task ClearClipboardAsync(string value)
    {
        await Task.Delay(60000);
        try
        {
            if (Clipboard.ContainsText() && Clipboard.GetText() == value) Clipboard.Clear();
        }
        catch { }
    }

    private static void External(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || (!(uri.Scheme == Uri.UriSchemeHttps && uri.UserInfo == "") && !(uri.Scheme == "tg" && uri.Host == "resolve"))) return;
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }

    private async Task QuitAsync()
    {
        // A failed disconnect is ignored so that quitting always goes ahead; quitting is set
        // before Close to bypass the hide-to-tray handler.
        try { await app.DisconnectAsync(); } catch { }
        quitting = true;
        Close();
        Application.Current.Shutdown();
    }

    private void Dispose()
    {
        // Runs at most once, from Closed. It cancels any cabinet load and stops the timers before
        // disposing the tray icon, controller and both views.
        if (disposed) return;
        disposed = true;
        cabinetLoad?.Cancel();
        statusTimer.Stop();
        syncTimer.Stop();
        updateTimer.Stop();
        tray?.Dispose(); updates.Cancel(); app.Dispose(); shell.Dispose(); cabinet.Dispose();
    }
}
