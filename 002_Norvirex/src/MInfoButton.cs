using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// A small round "i" that opens a note under it: the title, then the body, built when it opens.
public static class MInfoButton
{
    public static Control Make(string title, Func<Control> body)
    {
        var b = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Margin = new Thickness(4, 0),
            BorderBrush = W.c.icon2, BorderThickness = new Thickness(1.2), Background = Brushes.Transparent,
            Cursor = Ui.Hand, VerticalAlignment = VerticalAlignment.Center,
            Child = Ui.TV("i", 12, 700, W.c.icon2, 1).Centered(),
        };
        ToolTip.SetTip(b, I18n.t(title));
        Ui.OnClick(b, () =>
        {
            var note = Ui.VS(8, HorizontalAlignment.Stretch, Ui.T(title, 14.3, 650, W.c.ink1), body());
            note.MaxWidth = 320;
            new Flyout { Content = note, Placement = PlacementMode.Bottom }.ShowAt(b);
        });
        return b;
    }
}
