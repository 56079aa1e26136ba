/*
 * Builds a compact previous/next stepper: a translated, centred label between two arrow buttons on
 * a rounded field-coloured background. The back arrow is always enabled; only the forward arrow
 * can be disabled, through canNext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// roller — ‹ 标签 ›：上一个/下一个。
/// 不可用的一侧 opacity 0.35 且不响应点击。
/// </summary>
public static class MDeskRoller {
    public static Control Make(string label, System.Action prev, System.Action next, bool canNext = true) {
        var lab = DeskText.T(I18n.t(label), 12, 600, W.c.ink1, maxLines: 1);
        lab.MinWidth = 96; lab.TextAlignment = TextAlignment.Center;
        var row = Ui.HS(2, arrow(ExpenseIcons.Back, true, prev), lab, arrow(ExpenseIcons.Forward, canNext, next));
        return new Border { Child = row, Padding = new Thickness(2, 0), CornerRadius = new(6), Background = W.c.deskField };
    }
    internal static Control arrow(IconDef icon, bool on, System.Action act) {
        var b = new Border {
            Width = 22, Height = 24, Opacity = on ? 1 : 0.35, Background = Brushes.Transparent,
            Child = new IconView(icon, 16, W.c.ink1) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        // A disabled arrow is only dimmed to 0.35 and gets no click handler, so clicks on it do
        // nothing.
        if (on) Ui.OnClick(b, act); return b;
    }
}
