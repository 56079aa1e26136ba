/*
 * Builds the tab strip from router state: one cell per router tab, a new-tab button after the last
 * tab, and a transparent column filling the rest of the width that carries the title-bar role.
 * Each cell reads the active id and tab count when built, so its colours and close-control rule
 * stay fixed until Make runs again. Clicks, the close control and the menu call router.select,
 * router.newTab and router.closeTab.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// The tab strip under the title bar: the tabs, the new-tab button, then the
/// empty stretch that drags the window.
public static class MTabBar
{
    public static Control Make(MRouter router)
    {
        var tabs = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var t in router.tabs) tabs.Children.Add(Tab(router, t));
        tabs.Children.Add(Ui.Button(Ui.Frame(Ui.Icon(DeskIcons.Plus, 13, W.c.ink2), 30, 30),
                                    () => router.newTab(), W.c.wash, 0)
                             .Tip("לשונית חדשה (Ctrl+T)"));

        // Whatever is left to the right drags the window, the way a title bar's
        // empty strip does.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Background = W.c.deskTabOff,
        };
        // Transparent rather than null so the empty stretch is hit-testable and takes pointer
        // input for the title-bar role.
        var drag = new Panel { Background = Brushes.Transparent };
        Avalonia.Controls.Chrome.WindowDecorationProperties.SetElementRole(drag, WindowDecorationsElementRole.TitleBar);
        // Column 1 is the "*" column, so the drag area takes all the width the Auto tab column
        // leaves.
        Grid.SetColumn(drag, 1);
        grid.Children.AddRange(new Control[] { tabs, drag });

        return new Border
        {
            Child = grid,
            BorderBrush = W.c.deskLine,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    private static Control Tab(MRouter router, MTab t)
    {
        var on = t.id == router.active;
        // The close control shows only on the active tab or on hover.
        var x = Ui.Button(
            Ui.Frame(Ui.Icon(DeskIcons.X, 11, W.c.inkMuted), 16, 16),
            () => router.closeTab(t.id), null, 0);
        // The close control is hidden by opacity, not removed, so the 16 column keeps its width:
        // with three tabs the active one shows it, and with one tab no tab does.
        x.Opacity = router.tabs.Count > 1 && on ? 1 : 0;
        var title = Ui.Text(router.title(t), 12, on ? 600 : 400, on ? W.c.ink1 : W.c.ink2);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        // The empty 16 column on the right balances the close control on the left, keeping the
        // title centred in the cell.
        var cell = new Grid { ColumnDefinitions = new ColumnDefinitions("16,*,16") };
        cell.Margin = new Thickness(8, 0);
        Grid.SetColumn(x, 0);
        Grid.SetColumn(title, 1);
        cell.Children.AddRange(new Control[] { x, title });

        // Captured at build time; PointerExited returns to this brush.
        var rest = on ? W.c.deskTable : Brushes.Transparent;
        var b = new Border
        {
            Child = cell,
            MinWidth = 110, Width = 230,
            Background = rest,
            BorderBrush = W.c.deskLine,
            BorderThickness = new Thickness(0, 0, 1, 0),
        };
        b.PointerEntered += (_, _) =>
        {
            // Hover lightens only inactive tabs, but shows the close control on any tab while more
            // than one tab exists.
            if (!on) b.Background = W.c.deskBar;
            if (router.tabs.Count > 1) x.Opacity = 1;
        };
        b.PointerExited += (_, _) =>
        {
            b.Background = rest;
            x.Opacity = router.tabs.Count > 1 && on ? 1 : 0;
        };
        b.PointerReleased += (_, e) =>
        {
            // Selection happens on a left-button release, without checking that the pointer is
            // still over the tab.
            if (e.InitialPressMouseButton == MouseButton.Left) router.select(t.id);
        };

        // The tab's menu: a new tab, or close this one.
        var menu = new ContextMenu();
        void mi(string h, System.Action a, bool en = true)
        {
            var q = new MenuItem { Header = I18n.t(h), IsEnabled = en };
            q.Click += (_, _) => a();
            menu.Items.Add(q);
        }
        mi("לשונית חדשה", () => router.newTab());
        // Disabled with a single tab, the same rule the close control follows.
        mi("סגירת הלשונית", () => router.closeTab(t.id), router.tabs.Count > 1);
        b.ContextMenu = menu;
        return b;
    }
}
