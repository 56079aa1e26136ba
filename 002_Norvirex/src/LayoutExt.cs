/*
 * Chainable extension helpers that set a control's height or centre it on both axes, returning the
 * same control so calls can be strung together.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Norvirex;

public static class LayoutExt
{
    public static T WithHeight<T>(this T c, double h) where T : Control
    {
        c.Height = h;
        return c;
    }

    /// Centered on both axes.
    public static T Centered<T>(this T c) where T : Control
    {
        c.HorizontalAlignment = HorizontalAlignment.Center;
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }
}
