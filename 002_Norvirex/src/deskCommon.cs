/*
 * Makes small desk toolbar pieces: a rounded chip coloured by tone, and a filter pill that opens a
 * menu of entries the caller supplies. Plain and checkbox menu item helpers translate their
 * headers through I18n.t.
 */
namespace Norvirex;

public static class MDeskChip
{
    /// <summary>
    /// Each tone has a light and a dark ARGB pair, chosen when the brush is built, so a chip made
    /// before W.c.Dark changes keeps its old colours.
    /// </summary>
    static Avalonia.Media.IBrush A(uint light, uint dark)
    {
        return new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromUInt32(W.c.Dark ? dark : light));
    }

    public static Avalonia.Controls.Control Make(string text, Tone tone = Tone.plain)
    {
        // Any tone other than the four named ones, plain included, falls to the last pair.
        var (ink, bg) = tone switch
        {
            Tone.good => (A(0xFF17723c, 0xFF7fdc9f), A(0xFFe2f4e8, 0xFF183b26)),
            Tone.warn => (A(0xFFb4410f, 0xFFffb27a), A(0xFFfdebdd, 0xFF4a2a15)),
            Tone.crit => (A(0xFFb3261e, 0xFFff9c94), A(0xFFfce4e2, 0xFF4a1f1c)),
            Tone.info => (A(0xFF1f5fb0, 0xFF9cc3f5), A(0xFFe1ecfa, 0xFF1c2e47)),
            _ => (A(0xFF55555c, 0xFFc4c4cc), A(0xFFebebef, 0xFF34343a)),
        };
        return new Avalonia.Controls.Border
        {
            Child = DeskText.T(I18n.t(text), 11, 600, ink),
            Padding = new Avalonia.Thickness(8, 0),
            Height = 18,
            CornerRadius = new Avalonia.CornerRadius(9),
            Background = bg,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
        };
    }
}

public static class MDeskFilter
{
    public static Avalonia.Controls.Control Make(string text, bool on, System.Func<System.Collections.Generic.IEnumerable<Avalonia.Controls.Control>> items)
    {
        var f = new Avalonia.Controls.Border
        {
            Height = 24,
            Padding = new Avalonia.Thickness(9, 0),
            CornerRadius = new Avalonia.CornerRadius(6),
            Background = on ? W.c.deskSelSoft : W.c.deskField,
            Child = Ui.HS(5, DeskText.T(I18n.t(text), 12, on ? 600 : 400, on ? W.c.seriesInk : W.c.ink1), new IconView(Icons.Chevron, 9, W.c.inkMuted)),
            Cursor = Ui.Hand,
        };
        Ui.OnClick(f, () =>
        {
            // A new flyout is built on every click and items() is called each time, so the entries
            // show the state at the moment of opening, not when the pill was made.
            var fly = new Avalonia.Controls.MenuFlyout();
            foreach (var i in items()) fly.Items.Add(i);
            fly.ShowAt(f);
        });
        return f;
    }

    public static Avalonia.Controls.MenuItem Item(string t, System.Action run)
    {
        var m = new Avalonia.Controls.MenuItem { Header = I18n.t(t), FontFamily = Fonts.Rubik };
        m.Click += (_, _) => run();
        return m;
    }

    public static Avalonia.Controls.MenuItem Check(string t, bool on, System.Action<bool> set)
    {
        var m = new Avalonia.Controls.MenuItem
        {
            Header = I18n.t(t),
            FontFamily = Fonts.Rubik,
            ToggleType = Avalonia.Controls.MenuItemToggleType.CheckBox,
            IsChecked = on,
        };
        // set receives the negation of the on value captured when the item was made, not the
        // item's current IsChecked. Make rebuilds its entries through items() on each opening, so
        // on is the value at that opening.
        m.Click += (_, _) => set(!on);
        return m;
    }
}
