/*
 * Draws a three-state pick box: outlined when off, a tick when on, a short bar when some. The box
 * is 17 square and sits in a larger transparent cell that takes the clicks. The cell reports
 * whether Shift was held. When disabled, the cell is dimmed and gets no pointer handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace Norvirex;

public static class MPickBox
{
    /// <summary>The tick's shape.</summary>
    static readonly Geometry Tick = StreamGeometry.Parse("M4 8.8 L7.2 12 L13 5.2");

    /// <summary>One input's box, centred in a forty-four wide cell that takes the clicks.</summary>
    public static Control Make(MPickState state, Action<bool> click, bool disabled = false)
    {
        var box = new Border
        {
            Width = 17, Height = 17, CornerRadius = new CornerRadius(3.5),
            BorderBrush = state == MPickState.off ? W.c.pickBoxEdge : null,
            BorderThickness = new Thickness(state == MPickState.off ? 1.5 : 0),
            Background = state == MPickState.off ? W.c.pickBoxFill : W.c.series1,
            // a tick printed backwards is no longer the glyph
            FlowDirection = FlowDirection.LeftToRight,
            Child = state switch
            {
                MPickState.on => new Avalonia.Controls.Shapes.Path { Data = Tick, Stroke = Brushes.White, StrokeThickness = 2, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round },
                MPickState.some => new Border { Width = 8, Height = 2, CornerRadius = new CornerRadius(1), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                _ => null,
            },
        };

        // A transparent rather than null background lets clicks on the empty area around the box
        // hit the cell.
        var cell = new Border
        {
            Width = 44, Height = 40, Background = Brushes.Transparent, Child = box,
            Cursor = disabled ? null : Ui.Hand,
            Opacity = disabled ? 0.45 : 1,
        };
        box.HorizontalAlignment = HorizontalAlignment.Center;
        box.VerticalAlignment = VerticalAlignment.Center;

        if (!disabled)
        {
            cell.PointerReleased += (_, e) =>
            {
                // Acts only on a left-button release while the pointer is still over the cell, so
                // pressing and then dragging away does nothing.
                if (e.InitialPressMouseButton != MouseButton.Left || !cell.IsPointerOver) return;
                e.Handled = true;
                // The caller receives whether Shift was held during the click.
                click(e.KeyModifiers.HasFlag(KeyModifiers.Shift));
            };
            // Marking the press handled stops it from reaching enclosing controls.
            cell.PointerPressed += (_, e) => e.Handled = true;
        }
        return cell;
    }
}
