/*
 * Builds inset Settings-style pieces. MAzBox wraps an optional header and caller content in a
 * rounded surface card. MAzRow, MAzAdd and BoxLine make the rows and separators placed inside such
 * a card, and MTextBox is a bordered multi-line input whose changed event reports only real text
 * changes.
 */
namespace Norvirex;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// the iOS Settings card primitives — rounded inset rows, never a line table.
public static class MAzBox {
    /// <summary>
    /// With title null no header is built, so sub, icon, tint, wash, trailing and lead are all
    /// ignored and only the content shows.
    /// </summary>
    public static Control Make(string? title, string? sub = null, IconDef? icon = null, IBrush? tint = null, IBrush? wash = null, Control? trailing = null, Control? lead = null, params Control?[] content) {
        var col = new StackPanel();
        if (title != null) {
            var head = new Avalonia.Controls.Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(16, 14, 16, 12) };
            // A lead control takes precedence over icon; an icon alone becomes a 40 by 40 tile
            // filled with wash (or W.c.plane) and drawn in tint (or W.c.icon).
            var mark = lead ?? (icon == null ? null : new Border {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(12), Background = wash ?? W.c.plane,
                Child = new IconView(icon, 22, tint ?? W.c.icon) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            });
            // The Auto first column collapses when there is no mark, so the title then starts
            // right at the header's 16 padding.
            if (mark != null) { mark.Margin = new Thickness(0, 0, 12, 0); mark.VerticalAlignment = VerticalAlignment.Center; head.Children.Add(mark); }
            var tc = Ui.VS(2, HorizontalAlignment.Stretch,
                Ui.T(title, 16.5, 700),
                sub == null ? null : Ui.T(sub, 13.2, 400, W.c.ink2));
            tc.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(tc, 1);
            head.Children.Add(tc);
            if (trailing != null) { trailing.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(trailing, 2); head.Children.Add(trailing); }
            col.Children.Add(head);
        }
        // Null entries in content are skipped, which lets callers pass conditional sections
        // inline.
        foreach (var c in content) if (c != null) col.Children.Add(c);
        var box = new Border { Child = col, CornerRadius = new CornerRadius(14), Background = W.c.surface1, ClipToBounds = true };
        return box.Fill();
    }
}

public static class MAzRow {
    /// A Settings row: optional lead mark, title over optional subtitle, optional chip, optional chevron.
    public static Control Make(string title, Control? lead = null, string? sub = null, string? chip = null, bool chipGood = true, Action? action = null) {
        var row = new Avalonia.Controls.Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // The lead sits in the Auto column 0 with a 12 gap before the text column.
        if (lead != null) { lead.Margin = new Thickness(0, 0, 12, 0); lead.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(lead); }
        // The chip sits beside the title; chipGood picks the green wash with W.c.iconInk,
        // otherwise W.c.plane with W.c.ink2.
        var t1 = Ui.HS(8,
            Ui.TV(title, 15.4, 600, null, 1),
            chip == null ? null : new Border {
                Padding = new Thickness(8, 2), CornerRadius = new CornerRadius(99),
                Background = chipGood ? MTint.green.wash : W.c.plane,
                Child = Ui.T(chip, 12, 600, chipGood ? W.c.iconInk : W.c.ink2),
                VerticalAlignment = VerticalAlignment.Center,
            });
        // Unlike the MAzBox header, an empty subtitle string is dropped here too, not only null.
        var center = Ui.VS(2, HorizontalAlignment.Left,
            t1, string.IsNullOrEmpty(sub) ? null : Ui.TV(sub, 13.2, 400, W.c.ink2, 1));
        center.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(center, 1);
        row.Children.Add(center);
        // The chevron, hand cursor, hover and click are added only when action is set, so a row
        // without one is display-only.
        if (action != null) {
            var chev = new IconView(Icons.ChevronForward, 14, W.c.iconMuted) { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(chev, 2); row.Children.Add(chev);
        }
        // A transparent background, unlike a null one, makes the whole padded area hit-testable in
        // Avalonia, so clicks in the gaps still reach the row.
        var bd = new Border { Child = row, Padding = new Thickness(16, 11), Background = Brushes.Transparent };
        if (action != null) { bd.Cursor = Ui.Hand; bd.HoverRow(); bd.OnClick(action); }
        return bd.Fill();
    }
}

/// an inset Add row (plus + label) for a Settings list
public static class MAzAdd {
    public static Control Make(string title, Action action, IconDef? icon = null, bool crit = false) {
        // crit switches both the icon and the label to W.c.critical; icon falls back to the plus
        // icon.
        var ink = crit ? W.c.critical : W.c.seriesInk;
        var bd = new Border {
            Padding = new Thickness(16, 12), Background = Brushes.Transparent, Cursor = Ui.Hand,
            Child = Ui.HS(10,
                new Border { Width = 40, Child = new IconView(icon ?? Icons.Plus, 20, ink) { HorizontalAlignment = HorizontalAlignment.Center } },
                Ui.T(title, 15.4, 600, ink)),
        };
        bd.HoverRow();
        bd.OnClick(action);
        return bd.Fill();
    }
}

public static class BoxLine {
    /// <summary>
    /// The 68 left inset is 16 row padding plus a 40-wide mark plus a 12 gap, so the separator
    /// starts where titles begin in rows with such a mark.
    /// </summary>
    public static Control Make() => MRowLine.Make().With(l => l.Margin = new Thickness(68, 0, 0, 0));
}

/// a multi-line text input:
///   a framed box with a soft border, padding inside.
public sealed class MTextBox : Border {
    public readonly TextBox box;
    /// <summary>
    /// A maxLength of 0 means no length limit in Avalonia's TextBox.
    /// </summary>
    public MTextBox(string text = "", int maxLength = 0) {
        box = new TextBox {
            Text = text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontFamily = Fonts.Rubik, FontSize = Fonts.rubik(15.4), Foreground = W.c.ink1,
            CaretBrush = W.c.ink1, VerticalContentAlignment = VerticalAlignment.Top,
            MinHeight = 0, MaxLength = maxLength,
        };
        MField.Plain(box);
        // Set after MField.Plain so this zero padding overrides any padding that call applies; the
        // outer border's 8 supplies the inset instead.
        box.Padding = new Thickness(0);
        var last = text;
        // last starts as the initial text and a null Text counts as empty, so changed fires only
        // when the string really differs from the last one seen.
        box.TextChanged += (_, _) => { var s = box.Text ?? ""; if (s == last) return; last = s; changed?.Invoke(s); };
        Child = box;
        Padding = new Thickness(8);
        CornerRadius = new CornerRadius(7);
        BorderBrush = W.c.border;
        BorderThickness = new Thickness(1);
        Background = Brushes.Transparent;
    }
    /// <summary>
    /// Setting Text goes through the inner box, so it raises changed whenever the new value differs
    /// from the last seen one.
    /// </summary>
    public string Text { get => box.Text ?? ""; set => box.Text = value; }
    public event Action<string>? changed;
}
