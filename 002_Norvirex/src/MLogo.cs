/*
 * Paints the brand artwork straight onto the drawing context instead of loading image files. MLogo
 * lays out a filled letter mark and a stroked wordmark on an 83.2-high design grid, with an
 * optional dot. It sizes the control so that its width keeps the artwork's proportions.
 * LorvarexAppIcon draws on a 120-unit square and reuses MLogo.Gradient for its letter. Both
 * controls fix left-to-right flow and ignore pointer hits, so they never mirror and never take
 * clicks.
 */
namespace Norvirex;

using Avalonia;using Avalonia.Controls;using Avalonia.Media;using Avalonia.Media.Immutable;

/// <summary>The logo: a gradient mark and a stroked wordmark, with an optional dot.</summary>
public sealed class MLogo : Control
{
    /// <summary>
    /// The letter mark is filled with Gradient in Render and is never stroked.
    /// </summary>
    static readonly Geometry MZ = StreamGeometry.Parse("M34.4 100Q23 100 15.5 96.8Q7.9 93.5 4.1 88.3Q0.2 83 0 77.2Q0 76.2 0.7 75.4Q1.4 74.7 2.5 74.7H16.8Q18.4 74.7 19.2 75.3Q20.1 75.9 20.8 76.8Q21.7 78.5 23.4 80.1Q25 81.6 27.7 82.6Q30.4 83.6 34.4 83.6Q41 83.6 44.3 81.5Q47.7 79.5 47.7 76Q47.7 73.4 45.9 71.8Q44.1 70.2 40 68.9Q36 67.6 29.2 66.1Q20.6 64.4 14.5 61.5Q8.4 58.6 5.2 53.8Q2.1 49.1 2.1 42.1Q2.1 35 6 29.6Q9.9 24.2 16.9 21.1Q24 18 33.6 18Q41.5 18 47.5 20.1Q53.5 22.1 57.6 25.5Q61.7 28.9 63.8 32.8Q66 36.6 66.1 40.2Q66.1 41.1 65.4 41.9Q64.7 42.6 63.7 42.6H48.6Q47.4 42.6 46.5 42.2Q45.5 41.7 44.8 40.6Q44.2 38.1 41.2 36.3Q38.3 34.4 33.6 34.4Q28.7 34.4 25.9 36.2Q23 38 23 41.6Q23 43.9 24.6 45.6Q26.1 47.2 29.8 48.5Q33.4 49.7 39.6 51.2Q49.9 53 56.3 55.9Q62.7 58.9 65.7 63.5Q68.7 68.1 68.7 75Q68.7 82.8 64.3 88.4Q59.9 94 52.2 97Q44.4 100 34.4 100Z");
    /// <summary>
    /// The wordmark's open strokes are drawn with the same 13-unit pen as MWORD_O and have no fill.
    /// </summary>
    static readonly Geometry MWORD = StreamGeometry.Parse("M87.2 71H134.4A23.6 23.6 0 1 0 127.78 87.39M155.8 42V100M155.8 68A20 20 0 0 1 195.8 68V100M264.4 18V100M285.8 42V74A20 20 0 0 0 325.8 74V42");
    /// <summary>
    /// The wordmark's ring is kept as a separate ellipse and stroked with the same pen as MWORD.
    /// </summary>
    static readonly Geometry MWORD_O = new EllipseGeometry(new Rect(217.2, 47.4, 47.2, 47.2));

    /// <summary>
    /// The relative points run from the top to the bottom of each shape's own bounds, so the blend
    /// fits whichever geometry it fills. LorvarexAppIcon shares this brush.
    /// </summary>
    public static readonly IBrush Gradient = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(Color.FromUInt32(0xff2A78D6), 0.25), new GradientStop(Color.FromUInt32(0xff12A37F), 0.75) },
    };

    readonly double height;
    readonly IBrush ink;
    readonly bool devDot;

    public MLogo(double height, IBrush? ink = null, bool devDot = false, bool server = false, bool dev = false)
    {
        this.height = height;
        this.ink = ink ?? W.c.zentoInk;
        // Any one of the three flags turns on the dot.
        this.devDot = devDot || server || dev;   // server: and dev: are devDot under the names callers use
        Height = height;
        // For example, a height of 83.2 gives a width of 332.5, and a height of 20 gives about
        // 79.9.
        Width = height * 332.5 / 83.2;                    // the artwork's own 332.5 by 83.2
        FlowDirection = FlowDirection.LeftToRight;        // drawn in its own sense, whatever the direction after it runs
        // Pointer events pass through to whatever lies underneath.
        IsHitTestVisible = false;
    }

    public override void Render(DrawingContext ctx)
    {
        // Design units become pixels at this factor, so the pen width and the dot scale along with
        // the artwork.
        double k = height / 83.2;
        // Shift the artwork up past its top margin, then scale it to the given height.
        using var _ = ctx.PushTransform(Matrix.CreateTranslation(0, -18) * Matrix.CreateScale(k, k));
        ctx.DrawGeometry(Gradient, null, MZ);
        // The width of 13 is in design units, so at a height of 20 (k ≈ 0.24) it strokes about 3.1
        // pixels.
        var penW = new Pen(ink, 13, lineJoin: PenLineJoin.Bevel, miterLimit: 4);
        ctx.DrawGeometry(null, penW, MWORD);
        ctx.DrawGeometry(null, penW, MWORD_O);
        // The center is given in unshifted design units, so after the -18 shift it sits at y = 9,
        // near the top right of the wordmark.
        if (devDot) ctx.DrawEllipse(new SolidColorBrush(Color.FromUInt32(0xffFFC21A)), null, new Point(316, 27), 9, 9);
    }
}

/// <summary>The app icon drawn in code: a navy rounded square, the gradient letter, and a white clock
/// face with a navy ring, hands and pin.</summary>
public sealed class LorvarexAppIcon : Control
{
    static readonly IBrush Navy = new SolidColorBrush(Color.FromUInt32(0xff0E2240));
    static readonly Geometry LORVAREX_S = StreamGeometry.Parse("M60 94Q50.6 94 44.3 91.3Q38.1 88.6 34.9 84.3Q31.7 79.9 31.5 75.1Q31.5 74.2 32.1 73.6Q32.7 73 33.6 73H45.5Q46.8 73 47.5 73.5Q48.2 74 48.8 74.8Q49.5 76.2 50.9 77.5Q52.3 78.8 54.5 79.6Q56.8 80.4 60 80.4Q65.5 80.4 68.3 78.7Q71.1 77 71.1 74.1Q71.1 71.9 69.6 70.6Q68.1 69.3 64.7 68.2Q61.4 67.1 55.8 65.9Q48.6 64.5 43.5 62Q38.5 59.6 35.8 55.7Q33.2 51.8 33.2 46Q33.2 40.1 36.5 35.6Q39.7 31.1 45.5 28.6Q51.4 26 59.4 26Q65.9 26 70.9 27.7Q75.9 29.4 79.3 32.2Q82.7 35 84.4 38.2Q86.2 41.4 86.3 44.4Q86.3 45.2 85.7 45.8Q85.2 46.4 84.3 46.4H71.8Q70.8 46.4 70 46Q69.3 45.7 68.7 44.8Q68.2 42.7 65.7 41.2Q63.3 39.6 59.4 39.6Q55.3 39.6 53 41.1Q50.6 42.6 50.6 45.5Q50.6 47.5 51.9 48.9Q53.2 50.2 56.2 51.3Q59.2 52.3 64.4 53.5Q72.9 55.1 78.2 57.5Q83.5 59.9 86 63.7Q88.5 67.5 88.5 73.3Q88.5 79.8 84.8 84.4Q81.2 89 74.8 91.5Q68.4 94 60 94Z");
    static readonly Geometry LORVAREX_HANDS = StreamGeometry.Parse("M87 74.5V86L94.5 91.5");
    /// <summary>
    /// This is the side length in pixels, and the drawing scales from a 120-unit square to it.
    /// </summary>
    readonly double size;
    public LorvarexAppIcon(double size)
    {
        this.size = size;
        Width = Height = size;
        FlowDirection = FlowDirection.LeftToRight;
        IsHitTestVisible = false;
    }
    public override void Render(DrawingContext ctx)
    {
        // For example, size 60 gives k = 0.5, so the 120-unit square fills the 60-pixel control.
        double k = size / 120;
        using var _ = ctx.PushTransform(Matrix.CreateScale(k, k));
        // The 27-unit corner radius scales with the square.
        ctx.DrawRectangle(Navy, null, new Rect(0, 0, 120, 120), 27, 27);
        ctx.DrawGeometry(MLogo.Gradient, null, LORVAREX_S);
        // The steps move the clock's center (87, 86) to the origin, shrink it by 0.884, then place
        // it at (90.5, 88.5), so the 22-unit face ends up about 19.4 units across.
        using (ctx.PushTransform(Matrix.CreateTranslation(-87, -86) * Matrix.CreateScale(0.884, 0.884) * Matrix.CreateTranslation(90.5, 88.5)))
        {
            // The face is filled white and ringed with a 5-unit navy pen.
            ctx.DrawEllipse(Brushes.White, new Pen(Navy, 5, lineJoin: PenLineJoin.Bevel, miterLimit: 10), new Point(87, 86), 22, 22);
            ctx.DrawGeometry(null, new Pen(Navy, 4.2, lineCap: PenLineCap.Round, lineJoin: PenLineJoin.Round, miterLimit: 10), LORVAREX_HANDS);
            // The pin is drawn last so it covers the point where the hands meet.
            ctx.DrawEllipse(Navy, null, new Point(87, 86), 2.6, 2.6);
        }
    }
}
