/*
 * Builds the window's top bar from the router's state for the active screen: back and forward
 * arrows, a title with an optional subtitle, up to five screen actions, the search box and a
 * create button. Arrow states, title and actions are read when Make runs, so the bar reflects the
 * router only as of that call. When Desk.buttonsInTopBar is set, caption buttons fill an Auto
 * column at the right end. Otherwise the row keeps a 92-unit right margin instead.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;

namespace Norvirex;

/// The bar that serves as the window's title bar: the arrows, the title, the
/// row's actions, the search and the create button. Where it is bare it drags
/// the window.
public static class MTopBar
{
    public static Control Make(MRouter router, Window window)
    {
        // The key for the title, subtitle and action lookups below.
        var active = router.active;

        var arrows = Ui.H(2, Arrow(DeskIcons.Back, "חזרה", router.canBack, router.back),
                              Arrow(DeskIcons.Forward, "קדימה", router.canForward, router.forward));

        var title = Ui.V(1,
            Ui.Text(router.titles.TryGetValue(active, out var t) ? t : router.current.title, 15, 650));
        // A subtitle line is added only when an entry exists and is non-empty.
        if (router.subs.TryGetValue(active, out var s) && s.Length > 0)
            title.Children.Add(Ui.Verbatim(s, 11, 400, W.c.inkMuted));

        // Navigates to MScreen.wclient when pressed.
        var create = Ui.Button(
                Ui.Row(5,
                    Ui.Icon(DeskIcons.Plus, 13, Avalonia.Media.Brushes.White),
                    Ui.Text("חדש", 13, 600, Avalonia.Media.Brushes.White))
                .Pad(11, 0),
                () => router.go(MScreen.wclient), null, 7, W.c.deskSel)
            .WithHeight(28)
            .Tip("מסמך או לקוח חדש (Ctrl+N)");

        var actions = Ui.H(2);
        // Only the first five actions show; a screen with seven entries shows five and drops the
        // last two.
        if (router.acts.TryGetValue(active, out var acts))
            foreach (var a in acts.Take(5))
                actions.Children.Add(ActButton(a));

        var left = Ui.Row(10, arrows, title, Ui.Spring(12), actions, Search(router), create);
        left.Margin = new Thickness(12, 0, Desk.buttonsInTopBar ? 0 : 92, 0);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Background = W.c.deskBar,
        };
        // The role sits on the whole grid rather than on a separate filler, so every bare gap
        // between the row's items acts as title bar.
        Avalonia.Controls.Chrome.WindowDecorationProperties.SetElementRole(grid, WindowDecorationsElementRole.TitleBar);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);

        if (Desk.buttonsInTopBar)
        {
            // Height 51 with atEnd true, so the strip inherits flow direction and alignment from
            // the bar.
            var buttons = CaptionButtons.Make(window, 51, true);
            buttons.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
        }

        return new Border
        {
            Child = grid,
            BorderBrush = W.c.deskLine,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    /// A named action in the row's right end: an icon over a small label.
    private static Control ActButton(RowAct a)
    {
        // A danger action tints both its icon and its label with the critical colour.
        var ink = a.danger ? W.c.critical : W.c.ink2;
        var stack = Ui.V(2,
            Ui.Icon(a.icon, 16, ink).With(i => i.HorizontalAlignment = HorizontalAlignment.Center),
            DeskText.T(I18n.t(a.label), 10, 400, ink)
                .With(t => t.HorizontalAlignment = HorizontalAlignment.Center));
        stack.VerticalAlignment = VerticalAlignment.Center;
        var b = new Border { Child = stack, Padding = new Thickness(6, 0), MinWidth = 46, Height = 40 };
        b.CornerRadius = new CornerRadius(7);
        b.Cursor = Ui.Hand;
        b.HoverRow(7, W.c.wash);
        Ui.OnClick(b, a.run);
        return b;
    }

    private static Control Arrow(IconDef icon, string label, bool on, System.Action action)
    {
        var b = Ui.Button(
            Ui.Frame(Ui.Icon(icon, 15, on ? W.c.ink2 : W.c.inkMuted), 28, 26),
            on ? action : null, on ? W.c.wash : null, 6).Tip(label);
        // Dimmed to 0.45 with the default cursor so it does not look clickable.
        if (!on) { b.Opacity = 0.45; b.Cursor = Avalonia.Input.Cursor.Default; }
        return b;
    }

    private static Control Search(MRouter router) => MTopSearch.Make(router);
}
