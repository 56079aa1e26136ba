using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Runtime.CompilerServices;

namespace Norvirex;

/// <summary>The dialog's generic little rows, ported from 10/Helpers.swift. They're plain stateless SwiftUI
/// views, so each port is a plain static that returns the Avalonia control; the stateful ones (the
/// dashed drop box, the biography sheet) stay subpages.</summary>
internal static class Addon
{
    /// <summary>The hairline separator: a 1-DIP line inset 16 each side over the dialog's own line colour.</summary>
    // 10/Helpers.swift.
    public static Control line() => Ext.With(MRowLine.Make(), l => l.Margin = new Thickness(16, 0));

    /// <summary>A hint under a surface: 14.3 plane-2, top-aligned; at negative top margin it crowds the
    /// section above (the separator label sits at -38 just below the row, like Swift's
    /// `.padding(.top, -38)`); pass `bottom` 0/10 to choose the bottom breathing room.</summary>
    // 10/Helpers.swift.
    public static Control hint(string t, double bottom = 22) => new Border
    {
        Margin = new Thickness(0, 0, 0, bottom),
        Child = Ext.With(Ui.T(t, 14.3, 400, W.c.ink2), x =>
        {
            // The negative top margin pulls the hint 38 DIPs up into the section above. The outer
            // border's bottom margin alone sets the room below, so 0, 10 or 22 changes only that
            // gap.
            x.Margin = new Thickness(0, -38, 0, 0);
            // Top alignment anchors the upward shift to the border's top edge, so the text keeps
            // its place however tall the border is.
            x.VerticalAlignment = VerticalAlignment.Top;
        }),
    };

    /// <summary>A plane chip row — the lazy-badge legend, the selectable document kinds. `fg` overrides
    /// the label tint.</summary>
    // 10/Helpers.swift.
    public static Border chip(string t, bool on, IBrush? fg = null) => new()
    {
        Padding = new Thickness(9, 3),
        CornerRadius = new CornerRadius(999),
        Background = on ? MTint.green.Item2 : W.c.plane,
        Child = Ui.T(t, 12.5, 600, fg ?? (on ? W.c.iconInk : W.c.ink2), 1),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A key/value row on the plane: key plane-2 14.3, value colour 14.9 in its rounded weight —
    /// e.g. `kv("Version", Ext.appVersion)` and `kv("Hold Backup", MSettings.hold > 0 ? "\(hold) days" :
    /// "Off", fg: ...)`. `trailingText` end-aligns the value text (multi-line, e.g. a business address);
    /// the row height and vertical padding are overridable to match the odd-18 rows.</summary>
    // 10/Helpers.swift.
    public static Control kv(string k, string v, double size = 14.9, int weight = 500, IBrush? fg = null,
               double h = 16, double vpad = 12, bool trailingText = false)
    {
        // The key takes its natural width and the value gets the rest. The defaults give 16 DIPs
        // left and right and 12 above and below.
        var g = new Grid { Margin = new Thickness(h, vpad), ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        g.Children.Add(Ui.T(k, 14.3, 400, W.c.ink2));
        var value = Ui.TV(v, size, weight, fg ?? W.c.ink1);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        // These 8 DIPs keep a long value off the key when both fill the row.
        value.Margin = new Thickness(8, 0, 0, 0);
        // HorizontalAlignment moves the whole text block right. TextAlignment also lines up every
        // wrapped line at the end, which matters only for multi-line values.
        if (trailingText) value.TextAlignment = TextAlignment.End;
        Grid.SetColumn(value, 1);
        g.Children.Add(value);
        return Ui.Fill(g);
    }

    /// <summary>A switch in its own row: the label (14.9) left, the switch right at a 10 vertical pad.</summary>
    // 10/Helpers.swift.
    public static Control switchRow(string t, bool value, Action<bool> set, double h = 16, double vpad = 10)
    {
        // The label column takes the spare width, so the switch always sits at the right edge.
        var g = new Grid { Margin = new Thickness(h, vpad), ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        g.Children.Add(Ui.T(t, 14.9, 400));
        var sw = new MSwitch(value) { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        // The caller's setter is reached only through the switch's changed event. Nothing here
        // writes back into `value`.
        sw.changed += set;
        Grid.SetColumn(sw, 1);
        g.Children.Add(sw);
        return Ui.Fill(g);
    }

    /// <summary>A plane surface from its rows — the form groups. The kids lay out at their own padding and
    /// tone, exactly as in the dialog; empties are skipped.</summary>
    // 10/Helpers.swift.
    public static Control soft(params Control?[] kids)
    {
        var s = new StackPanel();
        // Null kids are dropped, so callers can pass conditional rows inline as `cond ? row :
        // null`.
        foreach (var k in kids) if (k is not null) s.Children.Add(k);
        return Ui.Fill(new Border
        {
            Child = s,
            Padding = new Thickness(14, 0),
            CornerRadius = new CornerRadius(12),
            Background = W.c.plane,
        });
    }

    /// <summary>One half of a capability line — a green check or a red cross (16) + its text (14.3).
    /// The two patterns on the dialog's own tones, same call sites.</summary>
    // 10/Helpers.swift.
    public static Control role(bool yes, string t) =>
        Ui.HS(8, Ui.Icon(yes ? Icons.Check : Icons.Close, 16, yes ? W.c.good : W.c.critical), Ui.T(t, 14.3, 400));

    /// <summary>A tappable row keeping its natural height: a clear border carries the action, and a
    /// rectangle with no fill never hit-tests its body — the fill is what makes the whole padded row
    /// one target.</summary>
    // 10/Helpers.swift PlainButton.
    public static Control rowButton(Control content, Action action)
    {
        // A transparent background, unlike a null one, makes the whole padded border hit-testable.
        // Without it, only the child's own pixels would take the click.
        var b = new Border
        {
            Child = content,
            Background = Brushes.Transparent,
            Cursor = Ui.Hand,
        };
        // Hover and click go on the same border, so the highlight covers exactly the clickable
        // area.
        Hover.HoverRow(b);
        Ui.OnClick(b, action);
        return Ui.Fill(b); // a PlainButton fills what the stack gives it
    }

    /// <summary>The trailing disclosure chevron beside a pushed sub-page — ink-muted, 14.</summary>
    // 10/Helpers.swift.
    public static Control chevron() =>
        new IconView(Icons.ChevronForward, 14, W.c.iconMuted) { VerticalAlignment = VerticalAlignment.Center };

    /// <summary>The row shape nearly every sub-page list shares — lead, text, trailing: one Grid with
    /// the given gaps between the three columns, every child vertical-centred, spans fixed at 0/1/2,
    /// optional end column omitted.</summary>
    // 10/Helpers.swift HStack(10-12).
    public static Grid leadRow(Control lead, Control texts, Control? end = null, double spacing = 12)
    {
        // All three columns always exist. Without `end`, the last Auto column is zero wide and the
        // texts reach the right edge.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        lead.VerticalAlignment = VerticalAlignment.Center;
        g.Children.Add(lead);
        // `spacing` is a left margin on the texts and the end rather than a grid gap. With the
        // default 12, that is 12 between lead and texts and 12 more before the end.
        texts.Margin = new Thickness(spacing, 0, 0, 0);
        texts.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(texts, 1);
        g.Children.Add(texts);
        if (end is not null)
        {
            end.Margin = new Thickness(spacing, 0, 0, 0);
            end.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(end, 2);
            g.Children.Add(end);
        }
        return g;
    }

    /// <summary>The word-letter medallion: the first letter(s) of a sales-channel label in a cornered
    /// tile. The word is one line, centred in the tile and always laid out left to right,
    /// whatever language the word is written in.</summary>
    // 10/Helpers.swift ChannelGlyph.
    public static Border letterTile(string t, IBrush bg, double size = 40, double font = 16, IBrush? fg = null) =>
        new()
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 11 / 40),
            Background = bg,
            Child = Ext.With(Ui.TV(t, font, 700, fg ?? Brushes.White, 1), x =>
            {
                x.HorizontalAlignment = HorizontalAlignment.Center;
                x.VerticalAlignment = VerticalAlignment.Center;
                x.FlowDirection = FlowDirection.LeftToRight; // Зара and ホビー keep their written order
            }),
        };

    /// <summary>A symbol centred on a 40pt cornered tile in a tinted field — a plugin tile, the Add-on
    /// rows.</summary>
    // 10/Helpers.swift PluginIconMark.
    public static Border iconTile(IconDef icon, IBrush tint, IBrush bg, double radius = 12, double size = 22) =>
        new()
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(radius),
            Background = bg,
            Child = new IconView(icon, size, tint) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

    /// <summary>A solid colour brush from one 0xAARRGGBB literal — the fixed provider tints and any
    /// other literal the dialog's stacks reuse.</summary>
    // 10/Theme.swift Color(light:dark:).
    public static IBrush C(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));

    /// <summary>A theme-keyed colour from two literals: the light or the dark one, whichever
    /// `W.c.Dark` holds at the call site.</summary>
    // 10/Theme.swift Color(light:dark:).
    public static IBrush dyn(uint light, uint dark) => C(W.c.Dark ? dark : light);

    /// <summary>Copy text to the clipboard, fire-and-forget from a handler, through the clipboard of
    /// WinFiles.top.</summary>
    // 10/Helpers.swift copyText: NSPasteboard.setString → Avalonia's Clipboard.SetTextAsync.
    public static void copy(string text) => Job.launch(async () =>
    {
        // With no top window or clipboard, nothing is copied and nothing is reported. The copy
        // runs after `copy` has returned.
        var c = WinFiles.top?.Clipboard;
        if (c is not null) await c.SetTextAsync(text);
    });
}

/// <summary>Hands its child the available width capped at a maximum (the maximum itself when the
/// width is unbounded) and takes the child's own height.</summary>
public sealed class MaxFrame : Decorator
{
    private readonly double max;

    public MaxFrame(Control child, double max)
    {
        this.max = max;
        Child = child;
    }

    protected override Size MeasureOverride(Size available)
    {
        // An infinite width falls back to `max`, otherwise the smaller wins. With max 640: 900
        // gives 640, 300 gives 300, infinity gives 640.
        var width = Math.Min(double.IsInfinity(available.Width) ? max : available.Width, max);
        Child!.Measure(new Size(width, available.Height));
        // The frame reports the capped width, not the child's desired width, so it claims the full
        // capped width even when the child is narrower.
        return new Size(width, Child.DesiredSize.Height);
    }

    protected override Size ArrangeOverride(Size final)
    {
        // The child gets the whole final rect at the origin. The cap applies while measuring, so a
        // parent that arranges wider passes that width through.
        Child!.Arrange(new Rect(0, 0, final.Width, final.Height));
        return final;
    }
}
