/*
 * Builds small dashboard widgets, each from a static Make that returns a ready control, plus one
 * custom-drawn chart. Colors come from W.c, and text goes through I.t or the Ui text helpers.
 * MChoicePill and MTile take callbacks that fire on a menu choice or a click. MBarChart scales its
 * columns against a rounded top value that it works out once in its constructor. It keeps a
 * hovered index that its pointer handlers update and that Render reads to dim the other columns
 * and draw a caption box.
 */
namespace Norvirex;

using Avalonia;using Avalonia.Controls;using Avalonia.Controls.Documents;using Avalonia.Input;using Avalonia.Layout;using Avalonia.Media;using Avalonia.Media.Immutable;using Avalonia.Themes.Fluent;using PDFtoImage;using SkiaSharp;using System.Collections.Immutable;using System.Runtime.InteropServices;using static Norvirex.Ext;using E = Avalonia.Media.TextAlignment;using I = Norvirex.I18n;





/// <summary>Tile icon badge: a vertical gradient behind a white icon.</summary>
public static class TitleTile
{
    /// <summary>
    /// colors.Item2 is placed at the top and colors.Item1 at the bottom. The icon takes 62% of the
    /// side, so the default size of 28 gives an icon of about 17.4.
    /// </summary>
    public static Control Make(IconDef icon, (uint, uint) colors, double size = 28, double radius = 7) => new Border
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(radius),
        Background = new LinearGradientBrush { StartPoint = new RelativePoint(.5, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(.5, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.FromUInt32(colors.Item2), 0), new GradientStop(Color.FromUInt32(colors.Item1), 1) } },
        Child = new IconView(icon, size * .62, Brushes.White) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
    };
}

/// <summary>A pill with a label and a chevron that opens a menu of choices and reports the picked key.</summary>
public static class MChoicePill
{
    public static Control Make(string text, (string, string)[] options, Action<string> pick)
    {
        var pill = new Border
        {
            Height = 32, CornerRadius = new CornerRadius(999), Background = W.c.surface1,
            Padding = new Avalonia.Thickness(13, 0, 11, 0), Cursor = Ui.Hand,
            Child = Ui.HS(7, Ui.TV(I.t(text), 13.8, 500, W.c.ink2, align: E.Start), new IconView(Icons.Chevron, 12, W.c.icon2))
        };
        // These two handlers swap the background for hover feedback, so nothing else in the widget
        // has to track hover.
        pill.PointerEntered += (_, _) => pill.Background = W.c.rowhover;
        pill.PointerExited += (_, _) => pill.Background = W.c.surface1;
        var menu = new MenuFlyout();
        foreach (var o in options)
        {
            // Each option is a key and a label pair: the label passes through I.t for display, and
            // only the key reaches pick.
            var key = o.Item1;
            var item = new MenuItem { Header = I.t(o.Item2), FontFamily = Fonts.Rubik };
            item.Click += (_, _) => pick(key);
            menu.Items.Add(item);
        }
        // The menu opens anchored to the pill, and a choice reports its key without changing the
        // pill's own text.
        Ui.OnClick(pill, () => menu.ShowAt(pill));
        return pill;
    }
}

/// <summary>A summary tile: a label, an optional note above or below, and an amount; clickable when
/// given an action.</summary>
public static class MTile
{
    public static Control Make(string label, string? meta, string value, Action? action = null, bool metaBelow = false)
    {
        // When metaBelow is set, the note moves under the amount, the label gets a fixed height
        // and the amount's top margin shrinks from 6 to 2. A null meta drops the note altogether.
        var stack = Ui.VS(2, HorizontalAlignment.Left,
            Ext.With<TextBlock>(Ui.T(label, 13.8, 400, W.c.ink2, align: E.Start), t => { if (metaBelow) t.Height = 21; }),
            meta is not null && !metaBelow ? Ui.TV(I.t(meta), 13.2, 400, W.c.inkMuted, align: E.Start) : null,
            Ext.With<TextBlock>(MAmount.Make(value, 22, 650), t => { t.Height = 33; t.Margin = new Avalonia.Thickness(0, metaBelow ? 2 : 6, 0, 0); }),
            meta is not null && metaBelow ? Ext.With<TextBlock>(Ui.TV(I.t(meta), 13.2, 400, W.c.inkMuted, align: E.Start), t => t.Height = 20) : null);
        var card = new Border
        {
            Child = stack, Padding = metaBelow ? new Avalonia.Thickness(17, 14) : new Avalonia.Thickness(16),
            Background = W.c.surface1, CornerRadius = new CornerRadius(12),
            Cursor = Ui.Hand
        };
        TextElement.SetForeground(card, W.c.ink1);
        // Without an action the card still shows the hand cursor but does nothing when clicked.
        if (action is not null) Ui.OnClick(card, action);
        return Ui.Fill(card);
    }
}

/// <summary>A column per month against a scale, the latest one highlighted. Pointing at a column
/// shows its month and total in a box at the top.</summary>
public sealed class MBarChart : Control
{
    readonly System.Collections.Generic.List<YearMonth> months;
    readonly System.Collections.Generic.List<decimal> values;
    int? hover;
    readonly double top;
    /// <summary>
    /// Each column is axisW wide, the same width as the scale strip. The gap separates the plot
    /// from the scale, and monthRow is the band kept under the plot for month names.
    /// </summary>
    const double axisW = 34, gap = 14, monthRow = 26;
    double plotW => Math.Max(0, Bounds.Width - axisW - gap);
    double plotH => Math.Max(0, Bounds.Height - monthRow);

    public MBarChart(System.Collections.Generic.List<YearMonth> months, System.Collections.Generic.List<decimal> values)
    {
        this.months = months;
        this.values = values;
        // An empty list gives 0 here. Raising it to at least 1 keeps Log10 in niceTop defined, so
        // top is never below 1.
        double max = values.Count > 0 ? values.Max(v => (double)v) : 0;
        top = niceTop(Math.Max(max, 1));
        FlowDirection = FlowDirection.LeftToRight;        // the month under its bar, whatever the reader is
        PointerMoved += (_, e) => setHover(barAt(e.GetPosition(this)));
        PointerExited += (_, _) => setHover(null);
    }

    /// <summary>
    /// For example, v = 3700 gives step 1000 and f = 4, so the top is 4000. v = 12000 gives step
    /// 10000 and f = 2, so the top is 20000.
    /// </summary>
    static double niceTop(double v)
    {
        // The smallest round value at or above v.
        double step = Math.Pow(10, Math.Floor(Math.Log10(v)));
        foreach (var f in new[] { 1.0, 2, 4, 5, 8, 10 })
            if (f * step >= v) return f * step;
        return 10 * step;
    }
    /// <summary>
    /// The value is truncated, not rounded: 2,500,000 shows as "2M" and 1,999 as "1K".
    /// </summary>
    static string shortNum(double v) => v >= 1_000_000 ? $"{(int)(v / 1_000_000)}M" : v >= 1000 ? $"{(int)(v / 1000)}K" : $"{(int)v}";

    int? barAt(Point p)
    {
        if (values.Count == 0 || p.X < 0 || p.X > plotW || p.Y < 0 || p.Y > plotH) return null;
        // Each column takes plotW / n, and the result is capped at n - 1 because a point exactly
        // on the right edge would otherwise give n.
        return Math.Min(values.Count - 1, (int)(p.X / (plotW / values.Count)));
    }
    /// <summary>
    /// A redraw is only requested when the index actually changes, so moving within the same column
    /// costs nothing.
    /// </summary>
    void setHover(int? i) { if (hover == i) return; hover = i; InvalidateVisual(); }

    static FormattedText text(string s, double size, int weight, IBrush fg) => new(
        s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
        new Typeface(Fonts.Rubik, weight: Fonts.Weight(weight)), Fonts.rubik(size), fg);

    public override void Render(DrawingContext ctx)
    {
        double w = plotW, h = plotH;

        // Three horizontal lines: the baseline, the middle and the top
        for (int k = 0; k < 3; k++)
        {
            // The line positions for k = 0, 1 and 2 come out as h, h/2 and 0.
            var ty = h - (h * k / 2);
            IBrush ink = k == 0 ? new ImmutableSolidColorBrush(((ISolidColorBrush)W.c.baseline).Color, 0.5) : W.c.grid;
            // The baseline is lifted one pixel, and the cap of h - 1 keeps every line inside the
            // plot.
            ctx.FillRectangle(ink, new Rect(0, Math.Min(h - 1, ty - (k == 0 ? 1 : 0)), w, 1));
        }

        int n = values.Count;
        // With no values, only the grid is drawn, and the scale labels are skipped as well.
        if (n == 0) return;
        double colW = w / n;
        var rangeInk = new ImmutableSolidColorBrush(Color.FromUInt32(0xff12A37F));
        for (int i = 0; i < n; i++)
        {
            var v = (double)values[i];
            double barH = Math.Max(0, h * v / top);
            // For example, a column 100 wide offsets its bar by 33. A column narrower than 34
            // gives a negative offset.
            double x = colW * i + (colW - axisW) / 2;    // the columns are a fixed width, centered on their month
            // The last value, which is the latest month, gets its own brush.
            IBrush ink = i == n - 1 ? rangeInk : W.c.series1;
            // While any column is hovered, every other bar is drawn at 60% opacity.
            using (ctx.PushOpacity(hover is { } hv && hv != i ? 0.6 : 1)) ctx.DrawRectangle(ink, null, new RoundedRect(new Rect(x, h - barH, axisW, barH), 2));
            // months is indexed in step with values, so it needs at least as many entries.
            var mText = text(I.t(G.MONTHS[months[i].monthValue - 1]), 12.5, 400, W.c.inkMuted);
            ctx.DrawText(mText, new Point(colW * i + (colW - mText.Width) / 2, h + 8));
        }

        // The scale's values beside the plot: the top, the half and zero.
        var x0 = w + gap;
        var top1 = text(shortNum(top), 12.5, 400, W.c.inkMuted);
        // The label is lifted 8 pixels so it lines up with the top line at y = 0.
        ctx.DrawText(top1, new Point(x0, -8));
        var mid = text(shortNum(top / 2), 12.5, 400, W.c.inkMuted);
        ctx.DrawText(mid, new Point(x0, h / 2 - mid.Height / 2));
        var z = text("0", 12.5, 400, W.c.inkMuted);
        ctx.DrawText(z, new Point(x0, h - z.Height + 8));

        // The hovered bar's month and total, in a box at the top
        if (hover is { } b)
        {
            var caption = text(G.monthLabel(months[b]), 12.5, 600, W.c.ink1);
            // The hover total is always formatted in ILS, whatever currency the values came in.
            var sum = text(G.money0(values[b], "ILS"), 12.5, 400, W.c.ink1);
            double tw = Math.Max(caption.Width, sum.Width) + 16, th = caption.Height + sum.Height + 2 + 16;
            // The box is centered on its column, then clamped so it stays within the control's
            // width.
            double cx = Math.Clamp(colW * b + colW / 2 - tw / 2, 0, Math.Max(0, Bounds.Width - tw));
            var box = new RoundedRect(new Rect(cx, 0, tw, th), 8);
            // A wide, faint stroke is drawn before the fill, so the fill hides its inner half and
            // only an outer shadow remains.
            ctx.DrawRectangle(null, new Pen(new ImmutableSolidColorBrush(Colors.Black, 0.08), 6, lineJoin: PenLineJoin.Bevel), box);
            ctx.DrawRectangle(W.c.pop, null, box);
            ctx.DrawText(caption, new Point(cx + (tw - caption.Width) / 2, 8));
            ctx.DrawText(sum, new Point(cx + (tw - sum.Width) / 2, 8 + caption.Height + 2));
        }
    }
}
