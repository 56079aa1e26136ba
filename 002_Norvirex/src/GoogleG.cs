using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Norvirex;

// The four-colour "G" of the Google button, drawn as a ring open at the upper right with the blue
// bar into its middle.
public sealed class GoogleG : Control
{
    static readonly (uint color, double from, double to)[] ARCS =
    [
        (0xFF4285F4, 0, 45),     // blue, right, down to the bar's corner
        (0xFF34A853, 45, 135),   // green, the bottom
        (0xFFFBBC05, 135, 210),  // yellow, the lower left
        (0xFFEA4335, 210, 315),  // red, the upper left and the top
    ];

    public GoogleG(double size)
    {
        Width = Height = size;
        // A mark, not text: it keeps its shape under right-to-left.
        FlowDirection = FlowDirection.LeftToRight;
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext ctx)
    {
        var s = Math.Min(Bounds.Width, Bounds.Height);
        var w = s * 0.2;
        var r = (s - w) / 2;
        var c = new Point(s / 2, s / 2);
        Point at(double deg) => new(c.X + r * Math.Cos(deg * Math.PI / 180), c.Y + r * Math.Sin(deg * Math.PI / 180));
        foreach (var (color, from, to) in ARCS)
        {
            var g = new StreamGeometry();
            using (var k = g.Open())
            {
                k.BeginFigure(at(from), false);
                k.ArcTo(at(to), new Size(r, r), 0, to - from > 180, SweepDirection.Clockwise);
                k.EndFigure(false);
            }
            ctx.DrawGeometry(null, new Pen(Addon.C(color), w), g);
        }
        ctx.FillRectangle(Addon.C(ARCS[0].color), new Rect(c.X, c.Y - w / 2, r + w / 2, w));
    }
}
