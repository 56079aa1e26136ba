using Avalonia.Controls;
using Avalonia.Layout;

namespace Norvirex;

// A settings section card: surface fill, no border, 12px radius, padding 30
// with a wider 53px left side, ink1 content color.
public static class MSecCard
{
    public static Border Make(params Control[] kids)
    {
        var c = new Border
        {
            Background = W.c.surface1,
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Avalonia.Thickness(53, 30, 30, 30),
            Child = Ui.VS(0, HorizontalAlignment.Left, kids),
        };
        // Sets the inherited text foreground on the card, so every text child takes ink1 unless it
        // sets its own color.
        Avalonia.Controls.Documents.TextElement.SetForeground(c, W.c.ink1);
        return Ui.Fill(c);
    }
}
