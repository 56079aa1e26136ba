namespace Norvirex;

using Avalonia;using Avalonia.Controls;using Avalonia.Input;using Avalonia.Layout;using Avalonia.Interactivity;using Avalonia.Threading;using Avalonia.Media;using System.Collections.Immutable;using static Norvirex.Ext;using E = Avalonia.Media.TextAlignment;using I = Norvirex.I18n;

public static class MDocRowCompact
{
    /// <summary>
    /// Sample rows get an empty action list; the list is built only when asked for, keyed by the
    /// document's id.
    /// </summary>
    public static Control Make(Doc doc, Action open, bool sample = false, bool picked = false) => RowActsHover.RowActs(
        MQRow.Make(I.t(doc.typeName), doc.clientName + " · " + G.heDate(doc.issueDate), open, picked,
            Ui.HS(10, MAmount.Make(G.money(doc.shownTotal, doc.currency), 14.3), MPill.Make(G.statusOf(doc).text, G.statusOf(doc).tone))),
        "home-doc:" + doc.id, () => sample ? new System.Collections.Generic.List<RowAct>() : RowActions.doc(doc, MRouter.shared));
}

/// <summary>The small tag that marks sample content.</summary>
public static class MSampleChip
{
    public static Control Make() => new Border
    {
        Height = 20, Padding = new Avalonia.Thickness(8, 0), CornerRadius = new CornerRadius(10), Background = W.c.sampleTag,
        Child = Ui.T("דוגמה", 12, 600, W.c.sampleTagInk, align: E.Start)
    };
}

/// <summary>A clickable row: a name with an optional detail line, and its values stacked at the end.</summary>
public static class MQRow
{
    public static Control Make(string name, string? detail, Action action, params Control[] value) => Make(name, detail, action, false, value);

    /// <summary>
    /// The row is built again for each hover state, with the name recolored while pointed at.
    /// </summary>
    public static Control Make(string name, string? detail, Action action, bool picked, params Control[] value) => Hover.RowButton(h =>
    {
        var labels = Ui.VS(2, HorizontalAlignment.Left,
            Ext.With<TextBlock>(Ui.TV(name, 14.9, 400, h ? W.c.iconInk : W.c.ink1, align: E.Start), t => t.Height = 20),
            detail is null ? null : Ext.With<TextBlock>(Ui.TV(detail, 12.6, 400, W.c.inkMuted, align: E.Start), t => t.Height = 17));
        var group = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        foreach (var c in value)
        {
            // A control can have only one parent, and the builder runs more than once, so each
            // value is taken from wherever it sits now.
            if (c.Parent is Avalonia.Controls.Panel p) p.Children.Remove(c);    // the one they belong to loses them, so they'll have their place here
            c.HorizontalAlignment = HorizontalAlignment.Right;
            group.Children.Add(c);
        }
        labels.VerticalAlignment = VerticalAlignment.Center;
        // Column 1 is the fixed 12-unit gap, and the labels stay in column 0.
        Grid.SetColumn(group, 2);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,Auto"), MinHeight = 39, Margin = new Avalonia.Thickness(10, 9),
            Children = { labels, group }
        };
    }, action, picked: picked);
}

/// <summary>The state of a card's search: whether it is open, its terms, and what it keeps alongside.</summary>
public sealed class CardSearch
{
    /// <summary>Whether the search is open.</summary>
    public bool open;
    /// <summary>The terms of the search so far.</summary>
    public string q = "";
    /// <summary>A position kept with the search, or none.</summary>
    public int? at;
    /// <summary>Actions kept with the search; cleared on reset.</summary>
    public System.Collections.Generic.List<System.Action> opens = new();

    /// <summary>Whether the search is open and its terms aren't blank.</summary>
    public bool typed => open && !G.searchBare(q).isBlank();

    /// <summary>Close it and clear its terms, position and actions.</summary>
    public void reset() { open = false; q = ""; at = null; opens = new(); }

    /// <summary>
    /// Only open, q and at are shown; the kept actions aren't listed.
    /// </summary>
    public override string ToString() => $"open: {open}, q: \"{q}\", at: {at?.ToString() ?? "none"}";
}
