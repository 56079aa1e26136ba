/*
 * Builds a 36x36 icon button with a hover wash and stronger tint, which runs its action only on a
 * completed left click. The press is swallowed, and the action fires on release only while the
 * pointer is still over the button, so dragging off cancels it.
 */
using System;
using Avalonia;
using Avalonia.Media;

namespace Norvirex;

// The 36x36 small line-icon button: a gray line icon; on hover a soft wash
// behind and the icon goes ink1 (critical for danger buttons).
public sealed class LineIconBtn : Avalonia.Controls.Border
{
    public LineIconBtn(IconDef icon, string tip, bool danger, Action action)
    {
        var iv = new IconView(icon, 19, W.c.inkMuted)
        { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        Child = iv;
        Width = 36; Height = 36; CornerRadius = new CornerRadius(9);
        Background = Brushes.Transparent; Cursor = Ui.Hand;
        Avalonia.Controls.ToolTip.SetTip(this, I18n.t(tip));
        // The wash reads W.c.Dark at each entry, so it follows the current theme. Danger buttons
        // tint critical instead of ink1.
        PointerEntered += (_, _) =>
        { Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromUInt32(W.c.Dark ? 0xFF4A4A4A : 0xFFDEDEDE))
        ; iv.Tint = danger ? W.c.critical : W.c.ink1; };
        PointerExited += (_, _) => { Background = Brushes.Transparent; iv.Tint = W.c.inkMuted; 
        };
        // Marking the press handled stops it from bubbling to ancestors.
        PointerPressed += (_, e) => e.Handled = true;
        PointerReleased += (_, e) =>
        {
            // A release off the button, or one from a press that began with another mouse button,
            // does nothing.
            if (e.InitialPressMouseButton != Avalonia.Input.MouseButton.Left || !IsPointerOver) return;
            e.Handled = true; action();
        };
    }
}
