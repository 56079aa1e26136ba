/*
 * Draws a pill-shaped bar, clipped to its own bounds, that lays each positive share end to end
 * with 2-pixel gaps. Each share is painted in the age color at its index, and the bar runs from
 * the right in right-to-left layout.
 */
namespace Norvirex;

using Avalonia;using Avalonia.Controls;using Avalonia.Media;using Avalonia.Threading;


/// <summary>Proportional band: each aging share fills its part of the width.</summary>
public sealed class AgeBar : Control
{
    readonly double[] shares;
    public AgeBar(double[] shares) { this.shares = shares; }
    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        using var clip = ctx.PushClip(new RoundedRect(new Rect(0, 0, w, h), h / 2));
        bool rtl = FlowDirection == FlowDirection.RightToLeft;
        double x = 0;
        for (int i = 0; i < shares.Length; i++)
        {
            if (shares[i] <= 0) continue;
            // Six pixels are taken off the width to leave room for the gaps. For example, w = 206
            // and share 0.5 give 100, and even a tiny share still shows 2 wide.
            double bw = Math.Max(2, (w - 6) * shares[i]);
            var r = rtl ? new Rect(w - x - bw, 0, bw, h) : new Rect(x, 0, bw, h);
            ctx.FillRectangle(W.c.age[i], r);
            x += bw + 2;
        }
    }
}
