using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// Draws an IconDef at size by size in its tint: the paths stroked with round ends, the fills
/// filled and outlined by the same pen; a Solid icon is only filled. filled (ExpenseIcons' tiles)
/// also fills the paths, for a heavier mark.
/// </summary>
public class IconView : Control
{
    readonly IconDef def;
    readonly double size;
    readonly bool filled;
    IBrush tint;

    public IconView(IconDef def, double size, IBrush tint) : this(def, size, tint, false) { }

    protected IconView(IconDef def, double size, IBrush tint, bool filled)
    {
        // Layout flow is fixed left to right, so only Mirror and rtl decide flipping. Hit testing
        // is off, so clicks reach whatever the icon sits on.
        this.def = def; this.size = size; this.tint = tint; this.filled = filled;
        Width = size; Height = size;
        FlowDirection = FlowDirection.LeftToRight;
        IsHitTestVisible = false;
    }

    public IBrush Tint
    {
        get => tint;
        set { tint = value; InvalidateVisual(); }
    }

    public override void Render(DrawingContext ctx)
    {
        var k = size / 24;
        var m = Matrix.CreateScale(k, k);
        // Mirrored inside the 24 grid before scaling, so the shape stays in its box.
        if (def.Mirror && !I18n.rtl) m = Matrix.CreateScale(-1, 1) * Matrix.CreateTranslation(24, 0) * m;
        using var _ = ctx.PushTransform(m);
        if (def.Solid)
        {
            foreach (var g in def.FillGeometry) ctx.DrawGeometry(tint, null, g);
            return;
        }
        if (filled)
            foreach (var g in def.StrokeGeometry.Concat(def.FillGeometry)) ctx.DrawGeometry(tint, null, g);
        var pen = new Pen(tint, def.StrokeWidth, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round, miterLimit: 10);
        foreach (var g in def.StrokeGeometry) ctx.DrawGeometry(null, pen, g);
        // The fills are outlined too, so they grow by half the stroke width on each side.
        foreach (var g in def.FillGeometry) ctx.DrawGeometry(tint, pen, g);
    }
}
