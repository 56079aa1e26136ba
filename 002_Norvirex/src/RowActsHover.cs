using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;

namespace Norvirex;

/// Attaches the row-actions hover detection to a row with an action source.
public static class RowActsHover
{
    /// A renderer-independent rect in TopLevel coordinates: where a visual's
    /// flow differs from its parent's, its offset is mirrored within its own
    /// width; a right-to-left root mirrors the result once more. Null when
    /// there is no window under the visual.
    static Rect? windowFrame(Visual c)
    {
        // The walk keeps the visual's own size and sums offsets up to the root, mirroring at each
        // flow change.
        var x = 0.0; var y = 0.0; var w = c.Bounds.Width; var h = c.Bounds.Height;
        Visual v = c;
        for (Visual? p; (p = v.GetVisualParent()) != null; v = p)
        {
            if (v.FlowDirection != p.FlowDirection) x = v.Bounds.Width - x - w;
            x += v.Bounds.X; y += v.Bounds.Y;
        }
        if (v != null && v.FlowDirection == FlowDirection.RightToLeft) x = v.Bounds.Width - x - w;
        return TopLevel.GetTopLevel(c) == null ? null : new Rect(x, y, w, h);
    }

    /// <summary>
    /// Weak references let rows be collected without unregistering; dead entries are pruned on each
    /// new registration.
    /// </summary>
    static readonly List<(WeakReference<Control> row, string id, Func<List<RowAct>> acts)> rows = [];

    /// Offers the bar on the topmost registered row that is still in a
    /// window, as if the pointer rested at three quarters of its width.
    public static void restOnFirst()
    {
        if (RowActsLayer.current is not { } layer) return;
        // A row counts only while alive and in a window, and when the layer also has a frame.
        var under = rows.Select(r => (ok: r.row.TryGetTarget(out var c), c, r.id, r.acts))
            .Where(r => r.ok && r.c != null && TopLevel.GetTopLevel(r.c!) != null && frameIn(r.c!, layer) != null)
            .OrderBy(r => frameIn(r.c, layer)!.Value.Top).ToList();
        if (under.Count == 0) return;
        var (_, c, id, acts) = under[0]; var f = frameIn(c, layer)!.Value;
        RowActsBar.shared.moved(id, f, new Point(f.Left + f.Width * 0.75, f.Center.Y), acts);
    }

    public static T RowActs<T>(this T row, string id, Func<List<RowAct>> acts) where T : Control
    {
        // Only rows whose ids carry this prefix are candidates for restOnFirst.
        if (id.StartsWith("home-doc:"))
        {
            rows.RemoveAll(r => !r.row.TryGetTarget(out _));
            rows.Add((new WeakReference<Control>(row), id, acts));
        }
        row.PointerMoved += (_, e) =>
        {
            // No bar until both the layer and the row are in a window.
            if (RowActsLayer.current is not { } layer || frameIn(row, layer) is not { } f) return;
            RowActsBar.shared.moved(id, f, e.GetPosition(layer), acts);
        };
        row.PointerExited += (_, _) => RowActsBar.shared.left(id);
        // Rows scrolling under a still cursor move the bar with them.
        row.EffectiveViewportChanged += (_, _) => RowActsBar.shared.movedRow(id);
        return row;
    }

    /// frameIn: the row's frame in the layer's coordinate space (both
    /// window-relative). Null until both controls are in a window.
    static Rect? frameIn(Control row, Visual layer)
    {
        if (windowFrame(row) is not { } a || windowFrame(layer) is not { } p) return null;
        // Both frames share the window origin, so subtracting the layer's corner gives layer
        // coordinates.
        return a.Translate(new Vector(-p.X, -p.Y));
    }
}
