using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Norvirex;

/// The bottom bar: the active screen's status text, and a "dev" mark when the
/// build runs against the development server.
public static class MStatusBar
{
    public static Control Make(MRouter router)
    {
        // A screen with no status entry shows an empty line, so the bar keeps its height.
        var text = Ui.Verbatim(
            router.status.TryGetValue(router.active, out var s) ? s : "",
            11, 400, W.c.inkMuted);
        var items = new System.Collections.Generic.List<Control> { text, Ui.Spring(0) };
        // The spring pushes the dev mark to the row's far end.
        if (Program.DevServer)
            items.Add(Ui.Verbatim("dev", 10, 600, W.c.inkMuted));
        var row = Ui.Row(14, items.ToArray());
        row.Margin = new Thickness(12, 0);
        return new Border
        {
            Child = row,
            Background = W.c.deskBar,
            BorderBrush = W.c.deskLine,
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
    }
}
