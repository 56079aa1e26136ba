using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>A desk table: fixed 28px rows, click/shift/ctrl/right-click
/// selection, keyboard navigation, sortable headers, draggable column edges
/// whose widths are remembered, optional one-level group headers and a
/// footer at the end of the same scroller. What opening and selecting mean
/// stays with the caller.</summary>
public sealed class MDeskTable<R> : Grid
{
    // Sort order is kept in memory per table name, process-wide; it is not
    // saved with the column widths.
    static readonly Dictionary<string, (string? id, bool asc)> sorts = [];

    readonly string name;
    readonly List<DeskCol<R>> cols;
    readonly List<R> rows;
    readonly Func<R, string> idOf;
    readonly Func<R, string>? group;
    readonly Func<string, string> groupName;
    readonly HashSet<string> sel;
    readonly Action selChanged;
    readonly Action<R, bool> open;
    readonly Func<List<R>, List<RowAct>> menu;
    readonly Action<R>? space;
    readonly Control? footer;
    string? sortId;
    bool asc = true;
    readonly Dictionary<string, double> widths = [];
    List<R> flat = [];
    readonly Dictionary<string, (Border row, R r, int i)> rowViews = [];
    readonly StackPanel body = new();
    readonly Border header = new(); readonly ScrollViewer scroll;
    string? anchor;

    public MDeskTable(string name, List<DeskCol<R>> cols, List<R> rows, Func<R, string> idOf,
        HashSet<string> sel, Action selChanged, Action<R, bool> open,
        Func<List<R>, List<RowAct>>? menu = null, Action<R>? space = null,
        Func<R, string>? group = null, Func<string, string>? groupName = null, Control? footer = null)
    {
        this.name = name; this.cols = cols; this.rows = rows; this.idOf = idOf;
        this.sel = sel; this.selChanged = selChanged; this.open = open;
        this.menu = menu ?? (_ => []); this.space = space;
        this.group = group; this.groupName = groupName ?? (k => k);
        this.footer = footer;
        // A sort chosen earlier under this name in the same process is restored.
        if (sorts.TryGetValue(name, out var s)) (sortId, asc) = s;
        load();
        RowDefinitions = new RowDefinitions("Auto,*");
        Background = W.c.deskTable; Focusable = true;
        // Only the body follows right-to-left layout; the scroller itself stays left-to-right.
        body.FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        scroll = new ScrollViewer
        {
            Content = body, FlowDirection = FlowDirection.LeftToRight,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        SetRow(scroll, 1); Children.Add(header); Children.Add(scroll);
        KeyDown += onKey;
        // Gaining or losing focus switches the selected rows between the bright fill and the dim
        // fill.
        GotFocus += (_, _) => paintAll();
        LostFocus += (_, _) => paintAll();
        build();
    }

    /// <summary>The rows in the chosen order, ties kept in their original
    /// order. A column without a sort key is simply not clickable.</summary>
    IEnumerable<R> ordered()
    {
        var by = sortId == null ? null : cols.FirstOrDefault(c => c.id == sortId)?.sort;
        if (by == null) return rows;
        // Tie-breaking on the original index makes the sort stable, because List.Sort on its own
        // does not keep equal rows in their original order.
        var kept = rows.Select((r, i) => (r, i)).ToList();
        kept.Sort((a, b) =>
        {
            // Descending order swaps the arguments rather than negating the result. The index
            // tie-break below stays ascending, so equal rows keep their original order in both
            // directions.
            var c = asc ? by(a.r, b.r) : by(b.r, a.r);
            return c != 0 ? c : a.i.CompareTo(b.i);
        });
        return kept.Select(x => x.r);
    }

    /// <summary>The width the column is using right now: a remembered value
    /// wins over the authored one.</summary>
    double? width(DeskCol<R> c) => c.width is { } a ? widths.GetValueOrDefault(c.id, a) : null;

    /// <summary>
    /// Invariant culture keeps widths like 120.5 from being written as 120,5, which would break the
    /// list. A column with no width becomes "*" and takes the remaining space.
    /// </summary>
    Avalonia.Controls.ColumnDefinitions colDefs() => new(string.Join(",",
        cols.Select(c => width(c) is { } w ? w.ToString(System.Globalization.CultureInfo.InvariantCulture) : "*")));

    void build()
    {
        header.Child = headerView();
        body.Children.Clear(); rowViews.Clear();
        var ord = ordered().ToList();
        // flat holds the order shown on screen. Shift ranges, arrow keys and menu targets all
        // index into it.
        flat = ord;
        var i = 0;
        // Group headers are shown only while the table is unsorted. Once a column sort is applied,
        // the rows are listed flat in sort order.
        if (sortId == null && group != null)
        {
            foreach (var (k, rs) in ord.groupByOrdered(group))
            {
                body.Children.Add(groupLine(k, rs.Count));
                foreach (var r in rs) body.Children.Add(row(r, i++));
            }
        }
        else foreach (var r in ord) body.Children.Add(row(r, i++));

        if (footer != null)
        {
            (footer.Parent as Avalonia.Controls.Panel)?.Children.Remove(footer);
            footer.Margin = new Thickness(0, 14);
            footer.HorizontalAlignment = HorizontalAlignment.Center;
            body.Children.Add(footer);
        }
    }

    // — header ——————————————————————————————

    Control headerView()
    {
        var grid = new Grid { ColumnDefinitions = colDefs(), Height = 26, Background = W.c.deskTable };
        for (var i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            var title = Ui.HS(4,
                DeskText.T(c.title, 11, 600, W.c.inkMuted),
                sortId == c.id ? new IconView(asc ? ChevronUp : Icons.Chevron, 9, W.c.ink2) : null);
            title.HorizontalAlignment = c.end ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            var cell = new Border { Child = title, Padding = new Thickness(10, 0), Background = Brushes.Transparent };
            if (c.sort != null) { var cc = c; Ui.OnClick(cell, () => sortBy(cc)); }
            var content = new Panel { Children = { cell } };
            // The last column gets no grip, since there is no seam to its right.
            if (i < cols.Count - 1)
            {
                // The grip is the seam itself: a wide hot strip straddling
                // the boundary, with the hairline drawn inside it. Only a
                // column with a width can be dragged; the rest flex.
                var grip = new Border
                {
                    Width = 7, Background = Brushes.Transparent,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, -3, 0),
                    Child = new Border
                    {
                        Width = 1, Height = 14, Background = W.c.deskLine,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                if (c.width != null) resize(grip, c);
                content.Children.Add(grip);
            }
            Grid.SetColumn(content, i); grid.Children.Add(content);
        }
        return new Border { Child = grid, BorderBrush = W.c.deskLine, BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    void resize(Border grip, DeskCol<R> c)
    {
        grip.Cursor = new Cursor(StandardCursorType.SizeWestEast);
        double? from = null; Point start = default;
        grip.PointerPressed += (_, e) =>
        {
            // A column with no width of its own starts the drag from 100.
            from = width(c) ?? 100;
            // The position is taken relative to the table, not the grip, which sits on the
            // moving seam.
            start = e.GetPosition(this);
            e.Pointer.Capture(grip);
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            // from is null when no press has started on this grip, so plain hovering does nothing.
            if (from is not { } w) return;
            var pos = e.GetPosition(this).X;
            // The new width is clamped to the range 44–520. For example, from 120 a drag of +50
            // gives 170, and a drag of −100 gives 44 rather than 20.
            widths[c.id] = Math.Max(44, Math.Min(520, w + (pos - start.X)));
            // The header and every row get the new column definitions on each move, keeping
            // this grip and its capture in place.
            relayout();
        };
        grip.PointerReleased += (_, e) =>
        {
            if (from == null) return;
            from = null;
            e.Pointer.Capture(null);
            // The widths are persisted only when the drag is released, not on every move.
            save();
        };
    }

    void relayout()
    {
        if (header.Child is Border { Child: Grid g }) g.ColumnDefinitions = colDefs();
        foreach (var (b, _, _) in rowViews.Values) if (b.Child is Grid rg) rg.ColumnDefinitions = colDefs();
    }

    void sortBy(DeskCol<R> c)
    {
        if (c.sort == null) return;
        // Each click on a header moves through three states: ascending, then descending, then
        // unsorted. Clicking a different column always starts it at ascending.
        if (sortId != c.id) { sortId = c.id; asc = true; }
        else if (asc) asc = false;
        else (sortId, asc) = (null, true);
        // The sort state is recorded per table name, so another table built under the same name
        // opens with the same order.
        sorts[name] = (sortId, asc);
        build();
    }

    // — widths ———————————————————————————————

    // The authored widths stay as given; remembered ones are stored under
    // desk.cols plus the table's name.
    string key => "desk.cols." + name;

    void load()
    {
        if (Startup.ui.@string(key) is not { } s) return;
        foreach (var part in s.Split(';'))
        {
            var kv = part.Split('=');
            // A part that does not parse as exactly one name and one number is skipped, so an
            // empty or damaged stored value just leaves the authored widths in place.
            if (kv.Length == 2 && double.TryParse(kv[1],
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var w))
                widths[kv[0]] = w;
        }
    }

    void save() => Startup.ui.@set(key, string.Join(";",
        widths.Select(p => p.Key + "=" + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))));

    static readonly IconDef ChevronUp = new(2.2, ["M6 15l6-6 6 6"]);

    Control groupLine(string k, int n)
    {
        var line = Ui.HS(6, DeskText.T(groupName(k), 11, 700, W.c.ink2), DeskText.T($"{n}", 11));
        line.HorizontalAlignment = HorizontalAlignment.Left;
        return new Border
        {
            Child = line,
            Padding = new Thickness(10, 0), Height = 26, Background = W.c.deskTable,
            BorderBrush = W.c.deskLine, BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    // — rows —————————————————————————————————

    bool focused => IsKeyboardFocusWithin;

    IBrush rowFill(string id, int i) => sel.Contains(id)
        ? (focused ? W.c.deskSel : W.c.deskSelDim)
        : i % 2 == 1 ? W.c.deskZebra : W.c.deskTable;

    /// <summary>The cells only — fill and handlers separately, so a
    /// selection change can swap the fill and the ink without rebuilding
    /// the cell tree and losing whatever hover state the cells carried.</summary>
    Control cells(R r, bool on)
    {
        var grid = new Grid { ColumnDefinitions = colDefs() };
        TextElement.SetForeground(grid, DeskText.ink(on));
        for (var i = 0; i < cols.Count; i++)
        {
            var c = cols[i];
            var cell = c.cell(r, on);
            if (cell is TextBlock t)
            {
                t.FontSize = 13; t.MaxLines = 1;
                t.TextTrimming = TextTrimming.CharacterEllipsis;
                t.TextWrapping = TextWrapping.NoWrap;
            }
            cell.HorizontalAlignment = c.end ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            cell.VerticalAlignment = VerticalAlignment.Center;
            var holder = new Border { Child = cell, Padding = new Thickness(10, 0), ClipToBounds = true };
            Grid.SetColumn(holder, i); grid.Children.Add(holder);
        }
        return grid;
    }

    Control row(R r, int i)
    {
        var id = idOf(r);
        var on = sel.Contains(id);
        var b = new Border { Height = 28, Background = rowFill(id, i), Child = cells(r, on) };
        rowViews[id] = (b, r, i);
        b.PointerPressed += (_, e) =>
        {
            var p = e.GetCurrentPoint(b);
            if (p.Properties.IsRightButtonPressed)
            {
                // A right-click outside the selection selects that row first,
                // so the menu acts on what was clicked.
                if (!sel.Contains(id)) { setSel([id]); anchor = id; }
                // Focusing the table makes arrow keys work afterwards and gives the row the
                // focused selection fill.
                Focus();
                showMenu(b, r);
                e.Handled = true;
                return;
            }
            if (!p.Properties.IsLeftButtonPressed) return;
            Focus();
            click(r, e.ClickCount, e.KeyModifiers);
            e.Handled = true;
        };
        return b;
    }

    // — menu —————————————————————————————————

    /// <summary>Open / in a new tab / preview for a single row, then the
    /// caller's verbs, then the dangerous ones below a rule. A row outside
    /// the selection is targeted alone.</summary>
    void showMenu(Control at, R r)
    {
        var on = sel.Contains(idOf(r));
        // A selected row targets the whole selection, in the order shown on screen.
        var targets = on ? flat.Where(x => sel.Contains(idOf(x))).ToList() : [r];
        var m = new ContextMenu { FontFamily = Fonts.Rubik,
            FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight };
        if (targets.Count == 1)
        {
            m.Items.Add(menuItem(I18n.t("פתיחה"), () => open(r, false)));
            m.Items.Add(menuItem(I18n.t("פתיחה בלשונית חדשה"), () => open(r, true)));
            if (space != null) m.Items.Add(menuItem(I18n.t("תצוגה מקדימה"), () => space(r)));
            m.Items.Add(new Separator());
        }
        var acts = menu(targets);
        foreach (var a in acts.Where(a => !a.danger)) m.Items.Add(menuItem(I18n.t(a.label), a.run));
        var bad = acts.Where(a => a.danger).ToList();
        if (bad.Count > 0) { m.Items.Add(new Separator()); foreach (var a in bad) m.Items.Add(menuItem(I18n.t(a.label), a.run, danger: true)); }
        // Never a separator dangling at the foot.
        if (m.Items.Count > 0 && m.Items[^1] is Separator) m.Items.RemoveAt(m.Items.Count - 1);
        m.Open(at);
    }

    internal static MenuItem menuItem(string t, System.Action run, bool danger = false)
    {
        var i = new MenuItem { Header = t };
        if (danger) i.Foreground = W.c.critical;
        i.Click += (_, _) => run();
        return i;
    }

    // — selection ————————————————————————————

    void setSel(IEnumerable<string> ids)
    {
        sel.Clear();
        foreach (var x in ids) sel.Add(x);
        paintAll();
        selChanged();
    }

    /// <summary>Refill every row, but rebuild the cells only of rows whose
    /// selected state changed.</summary>
    void paintAll()
    {
        foreach (var (id, (b, r, i)) in rowViews)
        {
            var on = sel.Contains(id);
            b.Background = rowFill(id, i);
            // Tag remembers the selected state the cells were last built for. On the first paint
            // it is not yet a bool, so the cells are built once.
            if (b.Tag is not bool cur || cur != on) { b.Tag = on; b.Child = cells(r, on); }
        }
    }

    void click(R r, int clicks, KeyModifiers mods)
    {
        var id = idOf(r);
        // A double-click selects only that row and opens it. The flag passed to open is whether
        // Alt was held.
        if (clicks >= 2) { setSel([id]); anchor = id; open(r, mods.HasFlag(KeyModifiers.Alt)); return; }
        if (mods.HasFlag(KeyModifiers.Control))
        {
            // This is a copy, because setSel clears sel before reading the ids it was given.
            var s = sel.ToHashSet();
            if (!s.Remove(id)) s.Add(id);
            anchor = id; setSel(s); return;
        }
        // Shift selects the range from the anchor to the clicked row.
        if (mods.HasFlag(KeyModifiers.Shift) && anchor != null)
        {
            var a = flat.FindIndex(x => idOf(x) == anchor);
            var b = flat.FindIndex(x => idOf(x) == id);
            // The range includes both ends. With the anchor at 5 and a click on 2, the range skips
            // 2 rows and takes 4, selecting rows 2 through 5. If either id is no longer in the
            // list, the click falls through to a single selection.
            if (a >= 0 && b >= 0) { setSel(flat.Skip(Math.Min(a, b)).Take(Math.Abs(b - a) + 1).Select(idOf)); return; }
        }
        anchor = id; setSel([id]);
    }

    // — keyboard —————————————————————————————

    void onKey(object? _, KeyEventArgs e)
    {
        if (flat.Count == 0) return;
        // The anchor is copied to a local so the lambda below reads the value as it was at the
        // time of the key press.
        var anchor = this.anchor;
        var i = anchor != null ? flat.FindIndex(x => idOf(x) == anchor) : -1;
        switch (e.Key)
        {
            case Key.Down or Key.Up:
            {
                // With no anchor, Down lands on the first row and Up on the last. Both directions
                // stop at the ends instead of wrapping.
                var ni = e.Key == Key.Down ? Math.Min(i + 1, flat.Count - 1) : Math.Max((i < 0 ? flat.Count : i) - 1, 0);
                var id = idOf(flat[ni]);
                if (e.KeyModifiers.HasFlag(KeyModifiers.Shift)) setSel(sel.Append(id).ToList());
                else setSel([id]);
                anchor = this.anchor = id;
                if (rowViews.TryGetValue(id, out var nr)) nr.row.BringIntoView();
                e.Handled = true;
                break;
            }
            // Enter and Space act on the anchor row, not on the whole selection.
            case Key.Enter: if (i >= 0) open(flat[i], e.KeyModifiers.HasFlag(KeyModifiers.Alt)); e.Handled = true; break;
            case Key.Space: if (i >= 0 && space != null) space(flat[i]); e.Handled = true; break;
            case Key.Escape: setSel([]); e.Handled = true; break;
            case Key.A when e.KeyModifiers.HasFlag(KeyModifiers.Control):
                setSel(flat.Select(idOf)); e.Handled = true; break;
        }
    }
}
