/*
 * Builds shared screen pieces. SimpleTable uses one column-grid helper for both the heading row
 * and every body row, so their columns line up. MReportsTabs is a two-segment switch that routes
 * to the reports list or the accounting settings screen. MTint hands out ink and wash brush pairs
 * and reads W.c.Dark each time a pair is taken.
 */
namespace Norvirex;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

public static class SimpleTable {
    /// Minimal universal table — a head row over a rounded block of rows. Pass
    /// widths of columns (null => fills the remaining space equally).
    /// `row(i)` returns the cells and an optional tap action for that row.
    public static Control Make(string[] heads, double?[] widths, int count,
                                Func<int, (Control[] cells, Action? on)> row) {
        // row(i) is called once per row, in order from 0 to count-1, and its cells are placed by
        // index into the same widths as the heads.
        var root = new StackPanel();
        var head = columns(widths, heads.Select<string, Control>(h => MTh.Make(I18n.t(h), true)).ToArray());
        head.Margin = new Thickness(20, 0, 20, 14);
        root.Children.Add(head);
        // When count is 0 the row callback is never called and only the heads plus a centered
        // empty-state text are returned, without the rounded block.
        if (count == 0) {
            root.Children.Add(Ui.T("אין מה להציג", 14.3, 400, W.c.ink2)
                .With(t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.Margin = new Thickness(0, 40, 0, 0); }));
            return root;
        }
        var rows = new StackPanel();
        for (var i = 0; i < count; i++) {
            // Separators go only between rows, so n rows get n-1 lines, inset 20 on each side to
            // match the row padding.
            if (i > 0) rows.Children.Add(MRowLine.Make().With(l => l.Margin = new Thickness(20, 0)));
            var (cells, on) = row(i);
            var g = columns(widths, cells);
            g.VerticalAlignment = VerticalAlignment.Center;
            var bd = new Border { Height = 58, Padding = new Thickness(20, 0), Background = Brushes.Transparent, Child = g };
            // Only rows with a non-null action get the hand cursor, hover tint and click; the rest
            // stay inert.
            if (on != null) { bd.Cursor = Ui.Hand; bd.HoverRow(0, W.c.clgroupPress); bd.OnClick(on); }
            rows.Children.Add(bd);
        }
        // ClipToBounds keeps row hover backgrounds inside the 26-radius corners.
        root.Children.Add(new Border { Background = W.c.clgroup, CornerRadius = new CornerRadius(26), ClipToBounds = true, Child = rows });
        return root;
    }

    private static Grid columns(double?[] widths, Control[] cells) {
        // Each width becomes a fixed pixel column and each null a star, so widths {120, null, 80}
        // give "120,*,80" and the star columns share what remains.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", widths.Select(w => w.HasValue ? $"{w.Value}" : "*"))) };
        // Cells beyond the number of widths are dropped; with fewer cells the trailing columns
        // stay empty.
        for (var i = 0; i < cells.Length && i < widths.Length; i++) {
            var c = cells[i];
            if (c is TextBlock t) { t.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis; t.MaxLines = 1; }
            c.Margin = new Thickness(0, 0, 12, 0);
            c.HorizontalAlignment = HorizontalAlignment.Left;
            c.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(c, i);
            g.Children.Add(c);
        }
        return g;
    }
}

public static class MReportsTabs {
    public static Control Make(string at) {
        var router = MRouter.shared;
        var grid = new Avalonia.Controls.Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // A segment is highlighted only when at is exactly "all" or "settings"; any other value
        // highlights neither.
        var all = seg("כל הדוחות", at == "all", () => router.go(MScreen.reports()));
        var set = seg("הגדרות הנהלת חשבונות", at == "settings", () => router.go(MScreen.acctsettings));
        Grid.SetColumn(set, 1);
        grid.Children.Add(all); grid.Children.Add(set);
        // The track colour is picked from W.c.Dark once, when the control is built.
        return new Border { Child = grid, Padding = new Thickness(3), Width = 480, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(10), Background = new SolidColorBrush(Avalonia.Media.Color.FromUInt32(W.c.Dark ? 0xFF0A0A0Au : 0xFFF0F0F0u), 1) };
    }

    private static Control seg(string t, bool on, Action action) {
        var b = new Border { Height = 39, CornerRadius = new CornerRadius(8), Background = on ? W.c.surface1 : Brushes.Transparent, Cursor = Ui.Hand };
        b.Child = Ui.T(t, 14.9, 600, on ? W.c.ink1 : W.c.ink2)
            .With(x => { x.HorizontalAlignment = HorizontalAlignment.Center; x.VerticalAlignment = VerticalAlignment.Center; });
        b.OnClick(action);
        return b;
    }
}

// the desk's shared tint pairs (a strong ink, and a wash that turns dark in dark mode)
public static class MTint {
    private static IBrush C(uint argb) => new SolidColorBrush(Avalonia.Media.Color.FromUInt32(argb), 1);
    private static IBrush D(uint light, uint dark) => C(W.c.Dark ? dark : light);
    /// <summary>
    /// Each property builds new brushes on every read, and red takes its ink from W.c.critical
    /// rather than a fixed value.
    /// </summary>
    public static (IBrush ink, IBrush wash) green => (C(0xFF12A37Fu), D(0xFFDEF2EDu, 0xFF1F332Eu));
    public static (IBrush ink, IBrush wash) blue => (C(0xFF2A78D6u), D(0xFFE3EEFAu, 0xFF222C38u));
    public static (IBrush ink, IBrush wash) amber => (C(0xFFC98500u), D(0xFFFEF3E3u, 0xFF3A3122u));
    public static (IBrush ink, IBrush wash) violet => (C(0xFF7A55D0u), D(0xFFEDE7F9u, 0xFF2D2638u));
    public static (IBrush ink, IBrush wash) red => (W.c.critical, D(0xFFF9E5E4u, 0xFF3A2422u));
}
