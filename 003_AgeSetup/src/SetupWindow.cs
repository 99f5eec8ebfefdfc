/*
 * Builds the installer window in code and runs either an install or an uninstall from its single
 * button, chosen by the --uninstall argument. A click runs the Installer work on a thread-pool
 * thread, which reports back through Progress; Progress moves each report onto the UI thread.
 * Begin, then Complete or Fail, reset the shared busy, finished and shown state and switch the
 * button between start, retry and close. While busy, the button is hidden and closing is refused;
 * --update presses the button automatically once the window has loaded.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;

namespace Age.Setup;

sealed class SetupWindow : Window {
    /// <summary>
    /// True from Begin until Complete or Fail; it blocks repeat clicks and cancels window closing.
    /// </summary>
    bool busy;
    /// <summary>
    /// Set only by Complete, so the next click closes the window instead of starting again; Fail
    /// clears it so the next click retries.
    /// </summary>
    bool finished;
    /// <summary>
    /// Highest percentage shown in the current run, so the bar never moves backwards.
    /// </summary>
    int shown;
    readonly TextBlock status = new() {
        Text = "Установщик добавит AGE и системную службу.\nНастройки аккаунта сохраняются при обновлении.",
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(205, 185, 192)),
        Margin = new Thickness(0, 22, 0, 20),
        MinHeight = 56,
        LineHeight = 24,
    };
    readonly Button install = new() {
        Content = "Установить AGE",
        Padding = new Thickness(26, 13, 26, 13),
        HorizontalAlignment = HorizontalAlignment.Left,
        Background = new SolidColorBrush(Color.FromRgb(190, 38, 60)),
        Foreground = new SolidColorBrush(Color.FromRgb(255, 247, 248)),
        BorderThickness = new Thickness(0),
    };
    readonly ProgressBar bar = new() {
        Minimum = 0,
        Maximum = 100,
        Height = 9,
        Foreground = new SolidColorBrush(Color.FromRgb(190, 38, 60)),
        Background = new SolidColorBrush(Color.FromRgb(57, 43, 49)),
        BorderThickness = new Thickness(0),
        Margin = new Thickness(0, 10, 0, 0),
    };
    readonly TextBlock percentage = new() {
        Text = "0%",
        Foreground = new SolidColorBrush(Color.FromRgb(240, 177, 192)),
        HorizontalAlignment = HorizontalAlignment.Right,
    };
    /// <summary>
    /// Holds the header row and the bar; hidden until Begin, and hidden again after Complete or
    /// Fail.
    /// </summary>
    readonly StackPanel progress = new() { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 24) };
    readonly TextBlock logPath = new() {
        Visibility = Visibility.Collapsed,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 11,
        Foreground = new SolidColorBrush(Color.FromRgb(205, 185, 192)),
        Margin = new Thickness(0, 14, 0, 0),
    };

    public SetupWindow(string[] args) {
        Title = "Установка AGE";
        Width = 580;
        SizeToContent = SizeToContent.Height;
        MinHeight = 360;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = new SolidColorBrush(Color.FromRgb(29, 23, 25));
        Foreground = Brushes.White;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 14;
        // Runs once the native handle exists, which the DWM calls need; the same BGR value goes to
        // two attributes, white text to a third and the corner preference to the last.
        SourceInitialized += (_, _) => {
            var hwnd = new WindowInteropHelper(this).Handle;
            int caption = 0x00EB6325; // COLORREF is BGR: #2563EB, matching the window border.
            int text = 0x00FFFFFF;
            int round = 1; // DWMWCP_DONOTROUND
            DwmSetWindowAttribute(hwnd, 34, ref caption, sizeof(int));
            DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(int));
            DwmSetWindowAttribute(hwnd, 36, ref text, sizeof(int));
            DwmSetWindowAttribute(hwnd, 33, ref round, sizeof(int));
        };

        var page = new StackPanel { Margin = new Thickness(36) };
        page.Children.Add(new TextBlock { Text = "AGE", FontSize = 36, FontWeight = FontWeights.SemiBold });
        page.Children.Add(new TextBlock {
            Text = "СЕТЕВАЯ ИНФРАСТРУКТУРА · WINDOWS",
            FontSize = 10,
            Foreground = status.Foreground,
        });
        page.Children.Add(status);

        var progressHeader = new Grid();
        progressHeader.Children.Add(new TextBlock {
            Text = "Ход установки",
            Foreground = status.Foreground,
            FontSize = 12,
        });
        // Both texts share the grid's single cell; the right alignment keeps the percentage apart
        // from the caption text on the left.
        progressHeader.Children.Add(percentage);
        progress.Children.Add(progressHeader);
        progress.Children.Add(bar);
        page.Children.Add(progress);
        page.Children.Add(install);
        page.Children.Add(logPath);
        Content = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)), BorderThickness = new Thickness(2), Child = page };

        // Exact whole-argument match, so the flag must appear exactly as written.
        bool uninstall = args.Contains("--uninstall");
        if (uninstall) {
            install.Content = "Удалить AGE";
            status.Text = "Будут удалены приложение и Служба. Личные настройки аккаунта останутся в вашем профиле Windows.";
        }

        // The Installer call runs off the UI thread, and after the await the handler resumes on
        // the UI thread, so Complete and Fail can touch controls directly. Any exception from the
        // work ends in Fail, which turns the same button into a retry.
        install.Click += async (_, _) => {
            if (busy) return;
            if (finished) { Close(); return; }
            Begin();
            try {
                await Task.Run(() => uninstall
                    ? Installer.Uninstall(Progress)
                    : Installer.Install(args, Progress));
                Complete(uninstall);
            } catch (Exception error) {
                Fail(error);
            }
        };
        // Keeps the window open while the work task runs.
        Closing += (_, e) => { if (busy) e.Cancel = true; };
        // Simulates a click after load, so an update starts without user input and follows the
        // same path as a manual click.
        if (args.Contains("--update")) Loaded += (_, _) => install.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    void Begin() {
        busy = true;
        finished = false;
        shown = 0;
        install.Visibility = Visibility.Collapsed;
        install.IsEnabled = false;
        logPath.Visibility = Visibility.Collapsed;
        progress.Visibility = Visibility.Visible;
        // A finished animation keeps holding its end value, so it must be removed before the local
        // value 0 can show; without this a retry would start at the old percentage.
        bar.BeginAnimation(RangeBase.ValueProperty, null);
        bar.Value = 0;
        percentage.Text = "0%";
        status.Text = "Подготавливаем установку…";
    }

    /// <summary>
    /// Called from the worker thread; Dispatcher.Invoke blocks that thread until the UI update is
    /// done.
    /// </summary>
    void Progress(InstallProgress value) {
        Dispatcher.Invoke(() => {
            // Clamped to 0..100 and never lowered: a report of 40 followed by one of 30 shows 40%
            // with the newer text.
            shown = Math.Max(shown, Math.Clamp(value.Percent, 0, 100));
            status.Text = value.Text;
            percentage.Text = $"{shown}%";
            if (SystemParameters.ClientAreaAnimation) {
                // Animates from the bar's current value, which may be mid-animation, to the new
                // one over 160 ms; the new animation replaces any running one.
                bar.BeginAnimation(RangeBase.ValueProperty, new System.Windows.Media.Animation.DoubleAnimation(bar.Value, shown, TimeSpan.FromMilliseconds(160)) {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut },
                });
            } else {
                bar.Value = shown;
            }
        });
    }

    void Complete(bool uninstall) {
        // Already on the UI thread, so the Dispatcher.Invoke inside Progress runs at once and sets
        // the final text.
        Progress(new InstallProgress(100, uninstall
            ? "Удаление завершено. Настройки аккаунта сохранены."
            : "Установка завершена.\nAGE установлен. Откройте приложение из меню «Пуск»."));
        // Drops the animation just started, so the bar holds exactly 100 with no tween still
        // pending.
        bar.BeginAnimation(RangeBase.ValueProperty, null);
        bar.Value = 100;
        progress.Visibility = Visibility.Collapsed;
        Title = uninstall ? "AGE — удаление завершено" : "AGE — установка завершена";
        busy = false;
        finished = true;
        install.Content = "Закрыть";
        install.IsEnabled = true;
        install.Visibility = Visibility.Visible;
    }

    void Fail(Exception error) {
        busy = false;
        finished = false;
        // Lock conflicts get a fixed explanation that asks the user to close other installers and
        // the tray app; any other error shows its own message.
        var detail = InstallFiles.SharingFailure(error)
            ? "Файлы AGE ещё заняты другим процессом. Закройте другие окна установки и завершите AGE через меню в трее, затем нажмите «Повторить». Перезагрузка Windows также освобождает оставшиеся блокировки."
            : error.Message;
        progress.Visibility = Visibility.Collapsed;
        status.Text = "Установка не завершена. " + detail;
        install.Content = "Повторить";
        install.IsEnabled = true;
        install.Visibility = Visibility.Visible;
        // The log line appears only when the Installer recorded a log path; otherwise it stays
        // hidden as Begin left it.
        var log = Installer.LastLogFile;
        if (!string.IsNullOrEmpty(log)) {
            logPath.Text = "Журнал установки: " + log;
            logPath.Visibility = Visibility.Visible;
        }
    }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(nint window, int attribute, ref int value, int size);
}
