using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

namespace Norvirex;

// The width-adaptive pair row: two children side by side when BOTH desired
// widths fit the measured width, stacked otherwise. This is layout over the
// MEASURED width, not a window breakpoint.
internal sealed class FitsRow : Panel
{
    readonly Control first, second;
    const double gap = 10, vgap = 8;

    public FitsRow(Control first, Control second)
    {
        this.first = first; this.second = second;
        Children.Add(first);
        Children.Add(second);
    }

    /// <summary>
    /// Both children must fit at their desired widths plus the 10px gap; for example, 120 + 10 + 90
    /// = 220 fits a width of 220 but not 219.
    /// </summary>
    bool oneLine(double width) =>
        first.DesiredSize.Width + gap + second.DesiredSize.Width <= width;

    protected override Size MeasureOverride(Size available)
    {
        // Children are measured unconstrained, so their natural widths decide the layout, not a
        // squeezed width.
        first.Measure(Size.Infinity);
        second.Measure(Size.Infinity);
        var a = first.DesiredSize; var b = second.DesiredSize;
        // No measured width yet -> the unconstrained sum.
        double w = double.IsInfinity(available.Width) ? a.Width + gap + b.Width : available.Width;
        return oneLine(w)
            ? new Size(w, Math.Max(a.Height, b.Height))
            : new Size(w, a.Height + vgap + b.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // Arrange reuses the desired sizes from measure, so children never stretch to fill the
        // row.
        var a = first.DesiredSize; var b = second.DesiredSize;
        if (oneLine(final.Width))
        {
            // One line: both vertically centered, the first at the left.
            double h = Math.Max(a.Height, b.Height);
            first.Arrange(new Rect(0, (h - a.Height) / 2, a.Width, a.Height));
            // The second pins to the right edge.
            second.Arrange(new Rect(final.Width - b.Width, (h - b.Height) / 2, b.Width, b.Height));
            return new Size(final.Width, h);
        }
        first.Arrange(new Rect(0, 0, a.Width, a.Height));
        // When stacked, the second child goes 8px below the first and stays aligned to the right
        // edge.
        second.Arrange(new Rect(final.Width - b.Width, a.Height + vgap, b.Width, b.Height));
        return new Size(final.Width, a.Height + vgap + b.Height);
    }
}
