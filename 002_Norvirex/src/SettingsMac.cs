using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using static Norvirex.W;

namespace Norvirex;

/// <summary>
/// Small shared pieces the settings screens draw with: entity labels, icons,
/// colours, tiles, columns, switch rows, and re-applying layout and theme.
/// </summary>
public static class SettingsMac
{
    // ---------------------------------------------------------------- icons

    public static readonly IconDef BX_PAUSE = new(0, Array.Empty<string>(),
        new[] { "M12 2a10 10 0 1 0 0 20 10 10 0 0 0 0-20zM8.5 8H11v8H8.5zM13 8h2.5v8H13z" }, false, true);
    /// <summary>
    /// Built once from the shared icons, so their fills make one even-odd path.
    /// </summary>
    internal static readonly IconDef BxDoor = EvenOdd(Icons.BxDoor);
    internal static readonly IconDef BxMinus = EvenOdd(Icons.BxMinus);

    /// <summary>The display name of an entity type, or the type itself when unknown.</summary>
    public static string ENTITY_LABEL(string t) =>
        G.ENTITY_TYPES.FirstOrDefault(e => e.Item1 == t).Item2 ?? t;

    /// <summary>The icon with its fills joined into one path, so holes cut through.</summary>
    internal static IconDef EvenOdd(IconDef d) =>
        new(d.StrokeWidth, d.Paths, new[] { string.Concat(d.Fills) }, d.Mirror, d.Solid);

    // ---------------------------------------------------------------- colours

    internal static IBrush C(uint argb) => new SolidColorBrush(Color.FromUInt32(argb), 1);

    /// <summary>
    /// Reads the current theme on each call, so a brush made before a theme switch keeps the old
    /// colour.
    /// </summary>
    internal static IBrush D(uint light, uint dark) => C(c.Dark ? dark : light);

    // ---------------------------------------------------------------- layout

    internal static Control Tile(IconDef icon, IBrush tint, IBrush wash) => new Border
    {
        Width = 40, Height = 40, CornerRadius = new(12),
        Background = wash,
        Child = new IconView(icon, 22, tint)
            { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };

    /// <summary>Children on every other column, leaving the gaps between them; a null child leaves its column empty.</summary>
    internal static Grid Columns(string cols, params Control[] kids)
    {
        // Children go in columns 0, 2, 4 and so on; the odd columns in the definition string are
        // the gaps. With "*,8,*" two children fill columns 0 and 2.
        Grid g = new() { ColumnDefinitions = new(cols) };
        int col = 0;
        foreach (Control k in kids)
        {
            if (k != null)
            {
                Grid.SetColumn(k, col);
                g.Children.Add(k);
            }
            // Steps past a null child too, so the children after it keep their columns.
            col += 2;
        }
        return g;
    }

    internal static Control SheetBody(Control c, double top) => new Border { Padding = new(0, top, 0, 0), Child = c };

    internal static Control SwitchRow(bool on, string title, Action<bool> set)
    {
        MSwitch sw = new(on);
        sw.changed += set;
        StackPanel row = Ui.HS(10, sw, Ui.T(title, 14.9, 400));
        row.HorizontalAlignment = HorizontalAlignment.Left;
        return row;
    }

    // ---------------------------------------------------------------- shell

    /// <summary>Re-applies the reading direction to every main window, then rebuilds the app.</summary>
    internal static void Relayout()
    {
        // Returns silently when the app is not running as a classic desktop app, though the
        // rebuild still runs.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            foreach (MainWindow w in life.Windows.OfType<MainWindow>())
                w.FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Program.Rebuild();
    }

    /// <summary>"dark", "light", or the system's own; left alone while snapshot windows are up.</summary>
    internal static void ApplyTheme(string theme)
    {
        // Nothing changes while any snapshot window is open.
        if (Snapshot.Windows.Count > 0) return;
        Application? app = Application.Current;
        if (app == null) return;
        // Any value other than "dark" or "light" follows the system.
        app.RequestedThemeVariant = theme == "dark" ? ThemeVariant.Dark
            : theme == "light" ? ThemeVariant.Light
            : ThemeVariant.Default;
    }
}

/// <summary>A row of tabs, the current one bold and underlined, over a divider.</summary>
public static class SetTabs
{
    public static Control Make(IReadOnlyList<(string key, string title)> tabs, string at, Action<string> pick)
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
        foreach ((string key, string title) in tabs)
        {
            // Only the tab whose key equals the current one is drawn bold and underlined; with no
            // match, none is.
            bool on = at == key;
            TextBlock label = Ui.T(title, 15.4, on ? 650 : 400, on ? c.iconInk : c.ink2, 1);
            label.Margin = new(16, 0);
            Panel tab = new() { Height = 50, Background = Brushes.Transparent, Cursor = Ui.Hand };
            tab.Children.Add(label);
            if (on)
                tab.Children.Add(new Border { Height = 2, Background = c.iconInk, VerticalAlignment = VerticalAlignment.Bottom });
            Ui.OnClick(tab, () => pick(key));
            row.Children.Add(tab);
        }

        Panel bar = new();
        bar.Children.Add(row);
        // The divider sits under the tabs in the same panel, so the current tab's two-pixel
        // underline covers it.
        bar.Children.Add(new Border { Height = 1, Background = c.border, VerticalAlignment = VerticalAlignment.Bottom });
        bar.Margin = new(0, 0, 0, 18);
        return Ui.Fill(bar);
    }
}
