/*
 * Builds the floating bottom bar for picked items. Button makes a pill-shaped action in one of
 * three looks. Make puts a label and the given buttons in a row inside a centred, shadowed pill.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace Norvirex;

public static class MPickBar
{
    public enum Kind { go, plain, quiet }

    public static Control Button(string title, Kind kind, Action action)
    {
        var button = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(16, 8),
            Background = kind switch { Kind.go => W.c.series1, Kind.plain => W.c.pickBarPlain, _ => Brushes.Transparent },
            Opacity = kind == Kind.quiet ? 0.8 : 1,
            Cursor = Ui.Hand,
            Child = Ui.TV(I18n.t(title), 14.9, 600, kind == Kind.go ? Brushes.White : W.c.pickBarInk),
        };
        Ui.OnClick(button, action);
        return button;
    }

    /// <summary>The bar of actions for the picked items, centred at the bottom.</summary>
    public static Control Make(string text, params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // The extra 12 on the label's trailing side widens the gap to the first button beyond the
        // row spacing of 10.
        row.Children.Add(Ext.With(Ui.TV(text, 14.9, 600, W.c.pickBarInk), t => { t.Margin = new Thickness(0, 0, 12, 0); t.VerticalAlignment = VerticalAlignment.Center; }));
        foreach (var button in buttons) row.Children.Add(button);

        return new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(22, 8, 8, 8),
            Background = W.c.pickBar,
            Child = row,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            BoxShadow = BoxShadows.Parse("0 10 28 0 #3D000000"),
        };
    }
}
