using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// An on/off switch: a 40×24 pill track, the knob at the end when on.
public sealed class MSwitch : Border
{
    readonly Border knob;
    bool on;

    /// Raised only when the person flips it; setting IsOn from code stays quiet.
    public event Action<bool>? changed;

    public MSwitch(bool on)
    {
        Width = 40;
        Height = 24;
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(2);
        Cursor = Ui.Hand;
        Focusable = true;
        knob = new Border
        {
            Width = 20, Height = 20, CornerRadius = new CornerRadius(10), Background = Brushes.White,
            BoxShadow = BoxShadows.Parse("0 1 3 0 #33000000"),
        };
        Child = knob;
        IsOn = on;
        Ui.OnClick(this, flip);
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Space && e.Key != Key.Enter) return;
            e.Handled = true;
            flip();
        };
    }

    void flip()
    {
        IsOn = !on;
        changed?.Invoke(on);
    }

    public bool IsOn
    {
        get => on;
        set
        {
            on = value;
            Background = on ? W.c.series1 : W.c.border;
            // The end follows the reading direction, so under right-to-left "on" sits at the left.
            knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        }
    }
}
