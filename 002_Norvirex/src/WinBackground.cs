using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// The program's side beside its window: the tray icon with the menu panel, bringing the main
/// window forward, and a word to the user.
/// </summary>
public static class WinBackground
{
    static TrayIcon? tray;
    static Window? panel;

    static IClassicDesktopStyleApplicationLifetime? desk =>
        Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;

    /// <summary>The tray icon, carrying the alerts count; a click opens the menu panel, or closes it.</summary>
    public static void start()
    {
        var app = AppModel.instance;
        int shown = 0;
        tray = new TrayIcon { Icon = new WindowIcon(TrayArt.icon(0, 64, Program.DevServer)), ToolTipText = "Norvirex" };
        tray.Clicked += (_, _) => { if (panel != null) panel.Close(); else openPanel(); };
        TrayIcon.SetIcons(Application.Current!, new TrayIcons { tray });
        app.changed += () => _ = MainThread.run(() =>
        {
            if (app.alerts == shown) return;
            shown = app.alerts;
            tray.Icon = new WindowIcon(TrayArt.icon(shown, 64, Program.DevServer));
        });
    }

    /// <summary>The menu panel in a small window at the corner of the screen where the tray sits;
    /// it goes when it loses the focus.</summary>
    static void openPanel()
    {
        var w = new Window
        {
            Width = 320, Height = 420, CanResize = false, ShowInTaskbar = false, Topmost = true,
            WindowDecorations = WindowDecorations.None, Background = W.c.surface1,
            FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        w.Content = new MMenuPanel(w.Close) { VerticalAlignment = VerticalAlignment.Top };
        if (w.Screens.Primary is { } s)
            w.Position = new PixelPoint(s.WorkingArea.Right - (int)(332 * s.Scaling), s.WorkingArea.Bottom - (int)(432 * s.Scaling));
        w.Deactivated += (_, _) => w.Close();
        w.Closed += (_, _) => { if (panel == w) panel = null; };
        panel = w;
        w.Show();
        w.Activate();
    }

    /// <summary>Shows the main window, making one when none is open, brings it forward, then runs then.</summary>
    public static void openMain(Action? then)
    {
        if (desk is { } d)
        {
            var w = d.Windows.OfType<MainWindow>().FirstOrDefault();
            if (w == null) d.MainWindow = w = new MainWindow();
            w.Show();
            if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal;
            w.Activate();
        }
        then?.Invoke();
    }

    /// <summary>A toast in the main window when one is showing, else a system notification.</summary>
    public static void tell(string text)
    {
        if (desk?.Windows.OfType<MainWindow>().Any(w => w.IsVisible) == true) AppModel.instance.toast(text);
        else WinNotify.say(text);
    }
}
