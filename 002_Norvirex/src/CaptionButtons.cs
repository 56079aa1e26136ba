/*
 * Builds a horizontal strip of three caption buttons (minimise, maximise-or-restore, close), each
 * a fixed-width Border holding a drawn 10 x 10 glyph. Each Border gets a window-decoration element
 * role. Each Border changes its background on hover and press, and runs its action only on a
 * left-button release that ends over it. The window's maximised state is read once when Make runs,
 * so the middle button's glyph, tip and action stay as built until the strip is made again. When
 * not placed at the end, the strip forces left-to-right order and pins itself to the edge that
 * matches the language direction.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// The window's own minimise, maximise-or-restore and close buttons, each
/// tagged with its caption role for the platform.
public static class CaptionButtons
{
    public static Control Make(Window window, double height, bool atEnd)
    {
        // Captured once, so a maximised window gets the restore glyph and a Normal action, and the
        // button does not flip by itself after the state changes.
        var maximised = window.WindowState == WindowState.Maximized;
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Top,
        };

        panel.Children.Add(Button(Glyph.Minimize, height, WindowDecorationsElementRole.MinimizeButton,
            () => window.WindowState = WindowState.Minimized, "מזעור"));
        panel.Children.Add(Button(maximised ? Glyph.Restore : Glyph.Maximize, height,
            WindowDecorationsElementRole.MaximizeButton,
            () => window.WindowState = maximised ? WindowState.Normal : WindowState.Maximized,
            maximised ? "שחזור" : "הגדלה"));
        // close: true picks the close-specific hover and press tints and turns the glyph white on
        // hover.
        panel.Children.Add(Button(Glyph.Close, height, WindowDecorationsElementRole.CloseButton,
            window.Close, "סגירה", close: true));

        // With atEnd false, left-to-right keeps the order minimise, maximise, close even in a
        // right-to-left layout, and the strip sits at the left edge when I18n.rtl is set and at
        // the right edge otherwise; with atEnd true both come from the parent.
        if (!atEnd)
        {
            panel.FlowDirection = Avalonia.Media.FlowDirection.LeftToRight;
            panel.HorizontalAlignment = I18n.rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        }
        return panel;
    }

    private enum Glyph { Minimize, Maximize, Restore, Close }

    private static Control Button(Glyph g, double height, WindowDecorationsElementRole role,
        System.Action action, string tip, bool close = false)
    {
        // Close maps to 0, Maximize to 1, Restore to 2, and Minimize to 3, which Render draws
        // through its default case.
        var kind = g switch
        {
            Glyph.Close => 0,
            Glyph.Maximize => 1,
            Glyph.Restore => 2,
            _ => 3,
        };
        var glyph = new CaptionGlyph(kind, W.c.ink1);
        var box = new Border
        {
            Width = Desk.capButton,
            Height = height,
            Background = Brushes.Transparent,
            Child = glyph,
        };
        box.PointerEntered += (_, _) =>
        {
            box.Background = close ? W.c.capClose : W.c.capHover;
            if (close) glyph.Ink = Brushes.White;
        };
        // Resets both brushes whatever the button, which also clears any press tint left after a
        // release.
        box.PointerExited += (_, _) =>
        {
            box.Background = Brushes.Transparent;
            glyph.Ink = W.c.ink1;
        };
        // Pressed on our own tint, and never fell through to the bar beneath.
        box.PointerPressed += (_, e) =>
        {
            box.Background = close ? W.c.capClosePress : W.c.capPress;
            e.Handled = true;
        };
        box.PointerReleased += (_, e) =>
        {
            // Every release is marked handled, but the action runs only when the press began with
            // the left button and the pointer is still over the box, so dragging off before
            // release cancels it.
            e.Handled = true;
            if (e.InitialPressMouseButton == MouseButton.Left && box.IsPointerOver) action();
        };
        Avalonia.Controls.Chrome.WindowDecorationProperties.SetElementRole(box, role);
        ToolTip.SetTip(box, I18n.t(tip));
        return box;
    }

    /// A 10 x 10 caption mark.
    private sealed class CaptionGlyph : Control
    {
        private readonly int kind;
        private IBrush ink;
        public CaptionGlyph(int kind, IBrush ink)
        {
            this.kind = kind;
            this.ink = ink;
            Width = 10; Height = 10;
            // Kept left-to-right so the restore mark is not mirrored in a right-to-left layout.
            FlowDirection = Avalonia.Media.FlowDirection.LeftToRight;
            // Pointer events pass through to the enclosing Border, which owns the hover and click
            // handling.
            IsHitTestVisible = false;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
        }
        /// <summary>
        /// Write-only; InvalidateVisual makes Render run again with the new brush.
        /// </summary>
        public IBrush Ink { set { ink = value; InvalidateVisual(); } }

        public override void Render(DrawingContext ctx)
        {
            var pen = new Pen(ink, 1);
            switch (kind)
            {
                case 0:
                    ctx.DrawLine(pen, new Point(0, 0), new Point(10, 10));
                    ctx.DrawLine(pen, new Point(10, 0), new Point(0, 10));
                    break;
                case 1:
                    // The 0.5 inset centres the 1-wide stroke on pixel centres, so the 9 x 9
                    // square fills the 10 x 10 box from 0 to 10.
                    ctx.DrawRectangle(null, pen, new Rect(0.5, 0.5, 9, 9), 1.5, 1.5);
                    break;
                case 2:
                    // Restore is a 7 x 7 square shifted down 2, plus two lines along y 0.5 (x 2.5
                    // to 8) and x 9.5 (y 2 to 7.5) that trace the top and right edges of a second
                    // square behind it.
                    ctx.DrawRectangle(null, pen, new Rect(0.5, 2.5, 7, 7), 1.5, 1.5);
                    ctx.DrawLine(pen, new Point(2.5, 0.5), new Point(8.0, 0.5));
                    ctx.DrawLine(pen, new Point(9.5, 2.0), new Point(9.5, 7.5));
                    break;
                default:
                    // At y 5.5 the 1-wide line covers exactly the pixel row from 5 to 6.
                    ctx.DrawLine(pen, new Point(0, 5.5), new Point(10, 5.5));
                    break;
            }
        }
    }
}
