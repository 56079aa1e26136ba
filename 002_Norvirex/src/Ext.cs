using System;
using Avalonia;
using Avalonia.Controls;

namespace Norvirex;

/// <summary>
/// Chaining helpers for building controls in one expression: With, the outer spacing (Pad), the
/// tooltip, and the extension forms of Ui.Fill and Ui.OnClick.
/// </summary>
public static class Ext
{
    /// Runs f on x and hands x back, for what an initializer cannot set.
    public static T With<T>(this T x, Action<T> f)
    {
        f(x);
        return x;
    }

    /// The space around c: h on both sides, v above and below.
    public static T Pad<T>(this T c, double h, double v) where T : Control
    {
        c.Margin = new Thickness(h, v);
        return c;
    }

    public static T Pad<T>(this T c, double left = 0, double top = 0, double right = 0, double bottom = 0) where T : Control
    {
        c.Margin = new Thickness(left, top, right, bottom);
        return c;
    }

    /// A tooltip, through I18n.t.
    public static T Tip<T>(this T c, string tip) where T : Control
    {
        ToolTip.SetTip(c, I18n.t(tip));
        return c;
    }

    public static T Fill<T>(this T c) where T : Control => Ui.Fill(c);

    public static void OnClick(this Control c, Action? action) => Ui.OnClick(c, action);
}
