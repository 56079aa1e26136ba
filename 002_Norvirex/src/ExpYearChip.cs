/*
 * Builds a pill-shaped, theme-aware chip holding a one-line title and a close icon; clicking
 * anywhere on the chip runs the given callback.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>标题 + 关闭图标的 chip；点击时调用 onClear。</summary>
public static class ExpYearChip {
    public static Control Make(string title, System.Action onClear) {
        var content = Ui.HS(6, DeskText.T(title, 12, 600, W.c.ink1, lines: 1), new IconView(Icons.Close, 11, W.c.inkMuted) { VerticalAlignment = VerticalAlignment.Center });
        // Background and shadow are picked once, when the chip is built, from W.c.Dark.
        var chip = new Border {
            Child = content,
            Padding = new Thickness(11, 0), Height = 24, CornerRadius = new(12),
            Background = W.c.Dark ? new SolidColorBrush(Color.FromUInt32(0xFF38383E)) : Brushes.White,
            BoxShadow = W.c.Dark ? default : BoxShadows.Parse("0 1 2 0 #1A000000"),
            Cursor = Ui.Hand,
        };
        Ui.OnClick(chip, onClear); return chip;
    }
}
