/*
 * Builds the desk's right-hand panel and its rows, plus toolbar controls: a search box and a small
 * icon button. MDeskPanel stacks the given controls in a 290px column that scrolls without a
 * visible bar. MDeskKV and MDeskPanelBtn make rows for that column, and MDeskSearch reports each
 * text change through its changed event.
 */
namespace Norvirex;

public static class MDeskPanel
{
    public static Avalonia.Controls.Control Make(params Avalonia.Controls.Control[] kids)
    {
        // The 14px gap and 16px margin apply to every kid; the scrollbar is hidden, but content
        // taller than the panel still scrolls.
        var col = Ui.VS(14, Avalonia.Layout.HorizontalAlignment.Left, kids);
        col.Margin = new Avalonia.Thickness(16);
        var scroll = new Avalonia.Controls.ScrollViewer { Content = col, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden };
        return new Avalonia.Controls.Border
        {
            Width = 290,
            Background = W.c.deskBar,
            Child = scroll,
            BorderBrush = W.c.deskLine,
            BorderThickness = new Avalonia.Thickness(1, 0, 0, 0),
        };
    }
}

/// <summary>Key – value row for the right panel.</summary>
public static class MDeskKV
{
    public static Avalonia.Controls.Control Make(string k, string v)
    {
        // The key takes its natural width and the value takes the rest, right-aligned, with an
        // 18px left margin that keeps a gap when the value is long. Only the key goes through
        // I18n.t, so values are shown as given.
        var g = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*") };
        g.Children.Add(DeskText.T(I18n.t(k), 12, 400, W.c.inkMuted));
        var val = DeskText.T(v, 12, 400, W.c.ink1);
        val.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        val.Margin = new Avalonia.Thickness(18, 0, 0, 0);
        Avalonia.Controls.Grid.SetColumn(val, 1);
        g.Children.Add(val);
        return Ui.Fill(g);
    }
}

/// <summary>Full-width button for panel action rows.</summary>
public static class MDeskPanelBtn
{
    public static Avalonia.Controls.Control Make(string title, System.Action action, bool blue = false, bool danger = false, IconDef icon = null, bool compact = false)
    {
        // With compact set, blue is forced on, and blue wins over danger: blue and danger together
        // give white text and icon on the deskSel background.
        blue |= compact;   // compact: the lead (blue) button, as callers name it
        var ink = blue ? Avalonia.Media.Brushes.White : danger ? W.c.critical : W.c.ink1;
        var row = Ui.HS(7,
            icon != null ? new IconView(icon, 14, blue ? Avalonia.Media.Brushes.White : danger ? W.c.critical : W.c.ink2) : null,
            DeskText.T(I18n.t(title), 13, 600, ink));
        row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        var b = new Avalonia.Controls.Border
        {
            Height = 30,
            CornerRadius = new Avalonia.CornerRadius(7),
            Background = blue ? W.c.deskSel : W.c.deskField,
            Child = row,
            Cursor = Ui.Hand,
        };
        Ui.OnClick(b, action);
        return Ui.Fill(b);
    }
}

/// <summary>Search-in-toolbar box (210px, 24px tall).</summary>
public sealed class MDeskSearch : Avalonia.Controls.Border
{
    public readonly Avalonia.Controls.TextBox box;
    public event System.Action<string> changed;
    public MDeskSearch(string text, string hint)
    {
        box = new Avalonia.Controls.TextBox { Text = text, FontFamily = Fonts.Rubik, FontSize = 12, PlaceholderText = I18n.t(hint), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        MField.Plain(box);
        box.Padding = new Avalonia.Thickness(0);
        box.MinHeight = 0;
        // A null Text is passed on as an empty string, so handlers of changed never receive null.
        box.TextChanged += (_, _) => changed?.Invoke(box.Text ?? "");
        // A list that rebuilds its bar moves this same box into the new one; leaving the screen takes
        // its focus, so a box that held it takes it back when it is put in again, and typing goes on.
        var typing = false;
        box.DetachedFromVisualTree += (_, _) => typing = box.IsFocused;
        box.AttachedToVisualTree += (_, _) => { if (typing) box.Focus(); };
        box.KeyDown += (_, e) =>
        {
            // Clearing Text raises TextChanged, so changed fires with an empty string. Marking the
            // key handled stops Escape from bubbling to outer handlers.
            if (e.Key == Avalonia.Input.Key.Escape) { box.Text = ""; e.Handled = true; }
        };
        var g = new Avalonia.Controls.Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*") };
        var icon = new IconView(Icons.Search, 12, W.c.inkMuted) { VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new Avalonia.Thickness(0, 0, 5, 0) };
        g.Children.Add(icon);
        Avalonia.Controls.Grid.SetColumn(box, 1);
        g.Children.Add(box);
        Child = g;
        Padding = new Avalonia.Thickness(8, 0);
        Width = 210;
        Height = 24;
        CornerRadius = new Avalonia.CornerRadius(6);
        Background = W.c.deskField;
    }
}

/// <summary>Toolbar small button with leading icon (24px tall).</summary>
public static class MDeskSmallBtn
{
    public static Avalonia.Controls.Control Make(string title, System.Action action, IconDef icon = null, bool blue = false, bool busy = false)
    {
        // busy takes priority over icon, so the spinner replaces any icon; with neither set, lead
        // is null.
        var lead = busy ? new MSpinner { Width = 12, Height = 12 }
            : icon != null ? new IconView(icon, 12, blue ? Avalonia.Media.Brushes.White : W.c.ink2) as Avalonia.Controls.Control : null;
        var row = Ui.HS(5, lead, DeskText.T(I18n.t(title), 12, blue ? 600 : 500, blue ? Avalonia.Media.Brushes.White : W.c.ink1));
        var b = new Avalonia.Controls.Border
        {
            Height = 24,
            Padding = new Avalonia.Thickness(9, 0),
            CornerRadius = new Avalonia.CornerRadius(6),
            Background = blue ? W.c.deskSel : W.c.deskField,
            Child = row,
            Cursor = Ui.Hand,
        };
        // A busy button gets no click handler, so action cannot run until the button is made again
        // without busy.
        if (!busy) Ui.OnClick(b, action);
        return b;
    }
}
