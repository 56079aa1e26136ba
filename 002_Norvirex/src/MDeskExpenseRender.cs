/*
 * Provides drawing pieces for expense screens: back and forward arrow icon definitions, a gradient
 * tile holding a white icon, and a one-line name-plus-tag panel. ExpNameTag sizes the tag first,
 * with no size limit, then gives the name only the width left after the tag and a 6-unit gap.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// 记账图标的原生原语：图标在 viewBox 24 空间内按尺寸缩放绘制，
/// 描边为 Round 线帽、Round 连接。
/// </summary>
public static class ExpenseIcons {
    // stroke-width 2.4 的箭头，Mirror 为 true
    public static readonly IconDef Back = new(2.4, new[] { "M9.5 6.5l6 5.5-6 5.5" }, System.Array.Empty<string>(), true, false);
    public static readonly IconDef Forward = new(2.4, new[] { "M14.5 6.5l-6 5.5 6 5.5" }, System.Array.Empty<string>(), true, false);

    /// <summary>
    /// 渐变底（上 End、下 Start）的圆角方块，中间是白色图标（尺寸的 0.62）。
    /// </summary>
    public static Control tile(IconDef icon, (uint Start, uint End) colors, double size, double radius)
    {
        // Offset 0 is the top of the vertical brush below, so End colours the top and Start
        // colours the bottom.
        var grads = new GradientStops { new GradientStop(Color.FromUInt32(colors.End), 0),
                                        new GradientStop(Color.FromUInt32(colors.Start), 1) };
        return new Border {
            Width = size, Height = size, CornerRadius = new(radius), Background = new LinearGradientBrush { StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative), GradientStops = grads },
            Child = new Filled(icon, size * 0.62, Brushes.White) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
    }

    /// <summary>
    /// 满填图标：IconView 先填充 Paths 与 Fills，再以笔触描 StrokeGeometry、填描 FillGeometry；
    /// Solid 时只填充 FillGeometry。
    /// </summary>
    private sealed class Filled(IconDef def, double size, IBrush tint) : IconView(def, size, tint, true);
}

/// <summary>
/// name + tag：名字单行省略，tag 紧随其后（间距 6）；空间不足时收缩名字。
/// </summary>
public sealed class ExpNameTag : Panel {
    public ExpNameTag(TextBlock name, Control tag) {
        name.MaxLines = 1; name.TextTrimming = TextTrimming.CharacterEllipsis; name.TextWrapping = Avalonia.Media.TextWrapping.NoWrap;
        Children.Add(name); Children.Add(tag); VerticalAlignment = VerticalAlignment.Center;
    }
    protected override Size MeasureOverride(Size a) {
        var tag = Children[1]; tag.Measure(Size.Infinity);
        var w = tag.DesiredSize.Width + 6;
        // Example: 200 available and a 40-wide tag leave 154 for the name; Max(0, ...) stops the
        // limit going negative when the tag alone fills the space.
        var name = Children[0]; name.Measure(new Size(System.Math.Max(0, a.Width - w), a.Height));
        return new Size(name.DesiredSize.Width + w, System.Math.Max(name.DesiredSize.Height, tag.DesiredSize.Height));
    }
    protected override Size ArrangeOverride(Size f) {
        var name = Children[0]; var tag = Children[1];
        // Re-clamps against the final width, which may be smaller than the measured one: a final
        // width of 120 with a 40-wide tag cuts a 100-wide name to 74.
        var nw = System.Math.Max(0, System.Math.Min(name.DesiredSize.Width, f.Width - tag.DesiredSize.Width - 6));
        name.Arrange(new Rect(0, (f.Height - name.DesiredSize.Height) / 2, nw, name.DesiredSize.Height));
        // The tag starts 6 after the name's arranged width, so it follows a short name instead of
        // hugging the right edge.
        tag.Arrange(new Rect(nw + 6, (f.Height - tag.DesiredSize.Height) / 2, tag.DesiredSize.Width, tag.DesiredSize.Height));
        return f;
    }
}
