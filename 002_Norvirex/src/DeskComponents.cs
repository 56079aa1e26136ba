namespace Norvirex;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

// Small shared widgets for the desk. The renderer multiplies the desk's px font
// sizes by 0.85 — `DeskText.T` reverses that so porting `T(s, size: 17)` keeps its
// rendered size.

/// a column of a desk table: its id, heading, optional width, end alignment,
/// optional sort order and the cell builder (row, selected).
public sealed class DeskCol<R> {
    public required string id;
    public required string title;
    public double? width;
    public bool end;
    public Comparison<R>? sort;
    public required Func<R, bool, Control> cell;
}

public static class DeskText {
    // size 13 is a table cell's (ListsBits.Cell); paint is fg, maxLines is lines.
    public static TextBlock T(string s, double size = 13, int weight = 400, IBrush? fg = null, int lines = 1, IBrush? paint = null, int? maxLines = null) =>
        Ui.TV(s, size / 0.85, weight, fg ?? paint, maxLines ?? lines);

    /// white on a selected row, else the given brush (or the main ink)
    public static IBrush ink(bool selected, IBrush? c = null) => selected ? Brushes.White : c ?? W.c.ink1;
}
