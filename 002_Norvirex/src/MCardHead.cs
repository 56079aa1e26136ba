using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// The heading at the top of a card section: the title, and under it an optional line that wraps.
public static class MCardHead
{
    public static Control Make(string title, string? sub = null)
    {
        var col = Ui.VS(4, HorizontalAlignment.Left,
            Ui.T(title, 16.5, 700, W.c.ink1, 1),
            sub == null ? null : Ui.Fill(Ui.T(sub, 13.8, 400, W.c.ink2, 0, TextAlignment.Start)));
        col.Margin = new Avalonia.Thickness(0, 0, 0, 14);
        return Ui.Fill(col);
    }
}
