/*
 * Replaces the native window frame with a 32-pixel themed strip holding a title and three caption
 * buttons. The constructor builds the layout, hands the caption area to WindowChrome, calls
 * WindowBounds.Attach and paints the dark theme. Paint and the hover handlers share the dark
 * field, and the buttons list lets Paint recolor the text of every button.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shell;

namespace Age.Client;
internal sealed class CaptionBar : Border
{
    private bool dark = true;
    private readonly TextBlock title = new() { Text = "AGE", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new(14, 0, 0, 0) };
    private readonly List<Button> buttons = [];
    public CaptionBar(Window window)
    {
        Height = 32; BorderThickness = new(0, 0, 0, 1);
        DockPanel panel = new() { LastChildFill = true }; Child = panel;
        StackPanel controls = new() { Orientation = Orientation.Horizontal };
        // The title is added last so that LastChildFill stretches it over the space the
        // right-docked buttons leave; added first, it would not fill that space.
        DockPanel.SetDock(controls, Dock.Right); panel.Children.Add(controls); panel.Children.Add(title);
        Button Add(string label, string name, Action action)
        {
            // A height of 31 keeps the bar's 1-pixel bottom border visible under the buttons.
            Button b = new() { Content = label, Width = 44, Height = 31, FontSize = 16, BorderThickness = new(0), Background = Brushes.Transparent, Focusable = false, ToolTip = name };
            AutomationProperties.SetName(b, name);
            FrameworkElementFactory border = new(typeof(Border)); border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new(RelativeSourceMode.TemplatedParent) });
            FrameworkElementFactory presenter = new(typeof(ContentPresenter)); presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center); presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center); border.AppendChild(presenter);
            // The bare Border template shows the Background set on hover directly, and hit-test
            // visibility stops clicks inside the caption area from being taken as a window drag.
            b.Template = new(typeof(Button)) { VisualTree = border }; WindowChrome.SetIsHitTestVisibleInChrome(b, true);
            // The dark field is read on each hover, so a later Paint call changes the hover color
            // without new handlers.
            b.MouseEnter += (_, _) => b.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#4B2B35" : "#EEDDE3")!);
            b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
            b.Click += (_, _) => action();
            controls.Children.Add(b); buttons.Add(b); return b;
        }
        Add("—", "Свернуть", () => SystemCommands.MinimizeWindow(window));
        Button maximize = Add("□", "Развернуть", () => { if (window.WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(window); else SystemCommands.MaximizeWindow(window); });
        Add("×", "Закрыть", () => SystemCommands.CloseWindow(window));
        // StateChanged keeps the glyph and tooltip in step with the window state, however that
        // state was changed.
        window.StateChanged += (_, _) => { maximize.Content = window.WindowState == WindowState.Maximized ? "❐" : "□"; maximize.ToolTip = window.WindowState == WindowState.Maximized ? "Восстановить" : "Развернуть"; };
        window.WindowStyle = WindowStyle.None;
        // CaptionHeight matches the bar's Height, so the whole strip drags the window, while a
        // 6-pixel edge still resizes it.
        WindowChrome.SetWindowChrome(window, new WindowChrome { CaptionHeight = 32, ResizeBorderThickness = new(6), GlassFrameThickness = new(0), CornerRadius = new(0), UseAeroCaptionButtons = false });
        WindowBounds.Attach(window); Paint(true);
    }
    public void Paint(bool value) { dark = value; Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#1D1719" : "#F5F4F2")!); BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#594048" : "#DED2D6")!); var fg = new SolidColorBrush((Color)ColorConverter.ConvertFromString(dark ? "#F8EFF1" : "#29292D")!); title.Foreground = fg; foreach (var button in buttons) button.Foreground = fg; }
}
