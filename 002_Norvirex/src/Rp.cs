/*
 * Holds the report catalogue as two arrays of RpDef records, plus helpers that draw parts of the
 * report screens: theme-picked brushes, fixed-height text lines, value and icon tiles, and paired
 * drop shadows. macLines walks a finished tree and gives each text block that has no line height
 * one computed from its font's metrics. RpIcon draws solid icons from their path data, parsing
 * each icon's geometry once and caching it, and hands other icons to IconView.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using System.Collections.Generic;
using System.Linq;
using System;

// Definitions and small drawing pieces shared by the mobile report screens.
namespace Norvirex;

/// <summary>
/// key is the value the screens switch on to pick a report; soon defaults to false.
/// </summary>
public sealed record RpDef(string key, string title, string sub, string who, IconDef icon, bool soon = false);

public static class RpDefs {
    /// <summary>
    /// The theme is read once, when the brush is made, so the brush keeps that color if the theme
    /// changes afterwards.
    /// </summary>
    public static IBrush dyn(uint light, uint dark) => new ImmutableSolidColorBrush(Color.FromUInt32(W.c.Dark ? dark : light));
    public static IBrush argb(uint c) => new ImmutableSolidColorBrush(Color.FromUInt32(c));

    /// <summary>
    /// The order here is the order of the rows in the accounting card.
    /// </summary>
    public static readonly RpDef[] ACCOUNTING = {
        new("yearend", "סיכום שנתי",
            "השנה, קובץ 6111 וחבילה לרואה החשבון",
            "עבור: רואה החשבון, הדוח השנתי",
            Icons.Calendar),
        new("income", "דוח הכנסות",
            "חשבוניות וקבלות, לפי סוג ואמצעי תשלום",
            "עבור: רואה החשבון, ביטוח לאומי",
            Icons.DocFile),
        new("expenses", "דוח הוצאות",
            "מסמכי ההוצאות, לפי סיווג או ספק",
            "עבור: רואה החשבון",
            Icons.Wallet),
        new("pnl", "דוח רווח והפסד",
            "הכנסות פחות הוצאות, והרווח של התקופה",
            "עבור: רואה החשבון, הבנק, הדוח השנתי",
            Icons.Swap),
        new("vat", "דוח מע״מ",
            "מע״מ עסקאות פחות מע״מ תשומות",
            "עבור: דיווח המע״מ החודשי או הדו־חודשי",
            Icons.Percent),
        new("advance", "דוח מקדמות",
            "מקדמת מס הכנסה לפי המחזור",
            "עבור: תשלום המקדמות למס הכנסה",
            Icons.Chart),
    };

    public static readonly RpDef[] AUTHORITIES = {
        new("export", "מבנה קבצים אחיד",
            "BKMVDATA ו-INI",
            "עבור: ביקורת של רשות המיסים, או מעבר לתוכנה אחרת",
            Icons.Download),
        new("book", "ספר תקבולים ותשלומים",
            "כל התקבולים והתשלומים של התקופה",
            "עבור: רואה החשבון, ביקורת של רשות המיסים",
            Icons.Ledger),
        new("continuity", "דוח רציפות מספור מסמכים",
            "בודק שלא חסר מספר בסוג מסמך",
            "עבור: ביקורת של רשות המיסים",
            Icons.Hash),
    };

    /// <summary>Pins a block of text to a fixed height and centers it vertically inside it.</summary>
    public static Control line(TextBlock t, double h) {
        t.VerticalAlignment = VerticalAlignment.Center;
        return new Panel { Height = h, Children = { t } };
    }
    /// <summary>
    /// Runs over the root and all of its logical descendants; text blocks that already have a line
    /// height are left as they are.
    /// </summary>
    public static T macLines<T>(this T root) where T : Control {
        static double line(FontFamily family, FontWeight w, double size) {
            static double r(double v) => double.Round(v, MidpointRounding.AwayFromZero);
            FontMetrics m = new Typeface(family, weight: w).GlyphTypeface.Metrics;
            double em = m.DesignEmHeight;
            // Ascent, descent and gap are each scaled to the size and rounded away from zero
            // before adding: with an em of 1000, ascent 800, descent 200, gap 90 and size 15, that
            // is 12 + 3 + 1 (from 1.35), so 16.
            return r(Math.Abs(m.Ascent) * size / em) + r(Math.Abs(m.Descent) * size / em) + r(m.LineGap * size / em);
        }
        foreach (TextBlock t in root.GetLogicalDescendants().Concat(new ILogical[] { root }).OfType<TextBlock>()) {
            if (double.IsNaN(t.LineHeight)) {
                double size = t.FontSize;
                FontWeight weight = t.FontWeight;
                InlineCollection inlines = t.Inlines;
                // When a run has an explicitly set font size larger than the block's, the largest
                // such run and its weight decide the line height, so the height follows the
                // biggest text.
                if (inlines is not null && inlines.Count > 0) {
                    foreach (Run r in inlines.OfType<Run>()) {
                        if (r.IsSet(TextElement.FontSizeProperty) && r.FontSize > size) { size = r.FontSize; weight = r.FontWeight; }
                    }
                }
                t.LineHeight = line(t.FontFamily, weight, size);
            }
        }
        return root;
    }
    /// <summary>
    /// Carries the scroll position of a replaced scroll viewer over to its replacement; any other
    /// pair of controls, or an old viewer still at offset zero, is returned untouched.
    /// </summary>
    public static Control keepScroll(Control old, Control now) {
        if (old is ScrollViewer o && now is ScrollViewer n) {
            if (o.Offset != default) {
                Vector at = o.Offset;
                // Posted at Loaded priority so that the offset is applied after the new viewer has
                // been loaded.
                Dispatcher.UIThread.Post(() => n.Offset = at, DispatcherPriority.Loaded);
            }
        }
        return now;
    }

    /// <summary>Sets the text's direction from its first strong character: a right-to-left mark
    /// or a Hebrew or Arabic letter makes it right to left, anything else leaves it left to right.</summary>
    public static T natural<T>(this T t) where T : TextBlock {
        string s = t.Text ?? "";
        FlowDirection dir = FlowDirection.LeftToRight;
        foreach (char c in s) {
            // A left-to-right mark ends the search, leaving left to right.
            if (c == '\u200E') break;
            if (c == '\u200F'
                || (c >= 0x0590 && c <= 0x08FF) || (c >= 0xFB1D && c <= 0xFDFF) || (c >= 0xFE70 && c <= 0xFEFF)) {
                dir = FlowDirection.RightToLeft;
                break;
            }
            // Digits, spaces and punctuation are skipped, and the first other letter ends the
            // search with left to right, so "12 שלום" reads right to left while "A שלום" reads
            // left to right.
            if (char.IsLetter(c)) break;
        }
        t.FlowDirection = dir;
        // Alignment follows the app's language setting, not the direction just found for the text.
        t.TextAlignment = I18n.rtl ? TextAlignment.Right : TextAlignment.Left;
        return t;
    }

    /// <summary>
    /// A card with a small label above an amount; the amount line is pinned to a height of 33.
    /// </summary>
    public static Control valueTile(string label, string value) {
        var v = Ui.VS(2, HorizontalAlignment.Left,
            Ui.T(label, 13.8, 400, W.c.ink2, maxLines: 1, align: TextAlignment.Start),
            line(MAmount.Make(value, 22, 650), 33).Pad(0, 6, 0, 0));
        var b = new Border { Child = v, Padding = new Thickness(16), Background = W.c.surface1,
            CornerRadius = new CornerRadius(12), Cursor = Ui.Hand };
        TextElement.SetForeground(b, W.c.ink1);
        return Ui.Fill(b);
    }

    public static Border tile(IconDef icon, double iconSize, IBrush tint, IBrush wash, double size = 40, double radius = 12) {
        // The icon is centered in a square of size by size with rounded corners.
        var el = RpIcon.Make(icon, iconSize, tint).With(i => { i.HorizontalAlignment = HorizontalAlignment.Center; i.VerticalAlignment = VerticalAlignment.Center; });
        return new Border { Width = size, Height = size, CornerRadius = new CornerRadius(radius), Background = wash, Child = el };
    }
}

public sealed class RpIcon : Control {
    /// <summary>
    /// Parsed geometries are shared by every instance, one per icon definition.
    /// </summary>
    static readonly Dictionary<IconDef, Geometry> shapes = new();
    readonly IconDef def;
    readonly double size;
    readonly IBrush tint;
    /// <summary>
    /// Only solid icons are drawn by this class; the rest go to IconView.
    /// </summary>
    public static Control Make(IconDef def, double size, IBrush tint) =>
        !def.Solid ? new IconView(def, size, tint) : new RpIcon(def, size, tint);
    RpIcon(IconDef def, double size, IBrush tint) {
        this.def = def; this.size = size; this.tint = tint;
        Width = size; Height = size;
        FlowDirection = FlowDirection.LeftToRight; // the shape is drawn with its own left and right
        // Not hit-testable, so taps pass through to the tile or row beneath.
        IsHitTestVisible = false;
    }
    public override void Render(DrawingContext ctx) {
        if (!shapes.TryGetValue(def, out Geometry? g)) {
            // The "F0" prefix selects the even-odd fill rule, so inner paths cut holes in the
            // outer ones.
            g = StreamGeometry.Parse("F0 " + string.Join(" ", def.Fills));
            shapes[def] = g;
        }
        // Paths are laid out on a 24-unit grid; at size 40 each grid unit becomes 40/24.
        double k = size / 24.0;
        Matrix xf = Matrix.CreateScale(k, k);
        // Mirrored icons are flipped only when the interface is not right to left: x becomes 24 −
        // x before scaling, so x = 4 lands at 20k.
        if (def.Mirror && !I18n.rtl) xf = Matrix.CreateScale(-1, 1) * Matrix.CreateTranslation(24, 0) * xf;
        using (ctx.PushTransform(xf)) ctx.DrawGeometry(tint, null, g);
    }
}

public static class SwiftShadow {
    /// <summary>
    /// Blur radius is the given radius minus half a unit, divided by 0.2887, and never below zero:
    /// radius 6 gives about 19.05, and a radius of 0.5 or less gives 0.
    /// </summary>
    public static DropShadowEffect effect(double opacity, double radius, double y) => new() {
        OffsetX = 0, OffsetY = y,
        BlurRadius = Math.Max(0, (radius - 0.5) / 0.2887),
        Color = Colors.Black, Opacity = opacity
    };
    /// <summary>Two shadows: the first on the control itself, the second on a border around it.</summary>
    public static Control both(Control c, (double, double, double) first, (double, double, double) second) {
        // Each tuple holds opacity, radius and vertical offset, in that order; the second shadow
        // needs its own wrapping border because a control carries only one effect.
        c.Effect = effect(first.Item1, first.Item2, first.Item3);
        return new Border { Child = c, Effect = effect(second.Item1, second.Item2, second.Item3) };
    }
}
