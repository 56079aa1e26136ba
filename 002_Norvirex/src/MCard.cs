using Avalonia.Controls;
using Avalonia.Layout;

namespace Norvirex;

// A page card: surface fill, no border, 12px radius, the rows stacked from the start side inside
// pad (22 unless given); a row stretches when it is made to fill.
public static class MCard
{
    public static Border Make(params Control?[] rows) => Make(22, rows);

    public static Border Make(double pad, params Control?[] rows)
    {
        var c = new Border
        {
            Background = W.c.surface1,
            CornerRadius = new Avalonia.CornerRadius(12),
            Padding = new Avalonia.Thickness(pad),
            Child = Ui.VS(0, HorizontalAlignment.Left, rows),
        };
        Avalonia.Controls.Documents.TextElement.SetForeground(c, W.c.ink1);
        return Ui.Fill(c);
    }
}
