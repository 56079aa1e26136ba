using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Skia.Helpers;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Norvirex;

/// <summary>
/// Windows/Skia renderer for the platform-agnostic <see cref="PdfReport"/>. It lays
/// the report out with the same <see cref="TextLayout"/> machinery the app's
/// <c>TextBlock</c> uses, so the PDF matches the preview. Each line is drawn with
/// <c>TextLine.Draw</c>, so complex-script shaping (Hebrew vowels/diacritics) follows
/// the same path as the live preview. SkiaSharp is only the document (page) sink; each
/// page's laid-out text is rendered into it.
/// </summary>
public static class WinReportPdf
{
    /// <summary>
    /// Page is A4 in PDF points (595 × 842); MARGIN applies on all four sides, leaving a 515pt
    /// content width and 762pt of usable height.
    /// </summary>
    private const double PAGE_W = 595, PAGE_H = 842, MARGIN = 40, CELL_PAD = 4;
    private const uint INK = 0xFF1F2328, MUTED = 0xFF59636E, RULE = 0xFFE3E5E8;

    public static byte[] render(PdfReport report)
    {
        var pages = new List<List<Op>>();
        List<Op>? page = null;
        double y = MARGIN, width = PAGE_W - 2 * MARGIN;

        // Starts a new page when nothing has been emitted yet or when h would cross the bottom
        // margin; a block taller than a whole page is still placed at the top of a fresh page
        // rather than looping forever, because y <= MARGIN short-circuits.
        void fit(double h) { if (page != null && (y + h <= PAGE_H - MARGIN || y <= MARGIN)) return; page = []; pages.Add(page); y = MARGIN; }
        void fill(Rect r, uint color) => page!.Add(new FillOp(r, color));
        Paint p(double size, int weight = 400, uint color = INK) => new(size, weight, color);

        foreach (var block in report.blocks)
        {
            switch (block)
            {
                case PdfBlock.Text t:
                {
                    var (style, gap, after) = t.style switch
                    {
                        PdfBlock.Style.title => (p(16, 700), 0.0, 4.0),
                        PdfBlock.Style.sub => (p(9.5, color: MUTED), 0.0, 6.0),
                        PdfBlock.Style.heading => (p(11, 700), 16.0, 4.0),
                        PdfBlock.Style.body => (p(10), 4.0, 4.0),
                        PdfBlock.Style.strong => (p(10, 700), 4.0, 4.0),
                        _ => (p(8.5, color: MUTED), 14.0, 0.0) // Footer
                    };
                    var l = layout(t.text, style, width, rtl: true);
                    fit(gap + l.height);
                    // The gap is added after fit so a block that opens a page starts flush at the
                    // margin, yet fit still reserved room for it.
                    if (y > MARGIN) y += gap; // space above a block, none at the top

                    page!.Add(new TextOp(l, MARGIN, y));
                    y += l.height + after;
                    break;
                }
                case PdfBlock.Row r:
                {
                    var style = r.kind switch
                    {
                        PdfBlock.Kind.head => p(9, 500, MUTED),
                        PdfBlock.Kind.plain => p(10),
                        PdfBlock.Kind.strong => p(10, 700),
                        _ => p(13, 700)
                    };

                    // rtl layout; each row is a full-width container, so RTL reading order
                    // falls out of laying the cells out right→left: the first-declared
                    // (leading) cell sits at the right edge, the last at the left.
                    var weights = r.cells.Sum(c => c.weight);
                    double right = MARGIN + width; // right edge of the content area
                    // Select is lazy and mutates right, so ToList must run exactly once here;
                    // enumerating laid a second time would shift every cell further left.
                    var laid = r.cells.Select(c =>
                    {
                        // Example: weights 2 and 1 across 515pt give cells of about 343.3pt and
                        // 171.7pt, the first at the right edge.
                        double cw = width * c.weight / weights;
                        right -= cw;
                        return (x: right + CELL_PAD, laid: layout(c.text, style, cw - 2 * CELL_PAD, rtl: !c.ltr));
                    }).ToList();
                    // Row height follows its tallest wrapped cell; a row with no cells still gets
                    // the vertical padding.
                    var tallest = laid.Count == 0 ? 0 : laid.Max(v => v.laid.height);
                    double pad = r.kind == PdfBlock.Kind.total ? 8 : 6, over = r.kind == PdfBlock.Kind.total ? 12.0 : 0;
                    double rowH = tallest + 2 * pad;
                    // The 12pt lead above a summary is reserved together with the row so the ink
                    // rule never sits alone at a page bottom.
                    fit(over + rowH);
                    if (r.kind == PdfBlock.Kind.total)
                    {
                        y += over;
                        fill(new Rect(MARGIN, y, width, 1.5), INK); // 1.5pt running ink rule above the totals
                    }

                    foreach (var (x, cell) in laid) page!.Add(new TextOp(cell, x, y + pad));
                    y += rowH;
                    if (r.kind != PdfBlock.Kind.total)
                    {
                        double rule = r.kind == PdfBlock.Kind.head ? 1.2 : 0.75;
                        // The rule is drawn inside the row's bottom edge, so it consumes none of
                        // the next row's space.
                        fill(new Rect(MARGIN, y - rule, width, rule), RULE);
                    }

                    break;
                }
            }
        }

        // An empty report yields one blank page instead of a PDF with zero pages.
        if (page == null) fit(0); // empty report → one blank page, not zero
        using var ms = new MemoryStream();
        using (var doc = SKDocument.CreatePdf(ms))
        {
            foreach (var ops in pages)
            {
                var canvas = doc.BeginPage((float)PAGE_W, (float)PAGE_H);
                var visual = new PageVisual(ops) { Width = PAGE_W, Height = PAGE_H };
                visual.Measure(new Size(PAGE_W, PAGE_H));
                visual.Arrange(new Rect(0, 0, PAGE_W, PAGE_H));
                // RenderAsync is awaited synchronously because render is a synchronous API; each
                // page must finish before EndPage.
                DrawingContextHelper.RenderAsync(canvas, visual).GetAwaiter().GetResult();
                doc.EndPage();
            }
            doc.Close();
        }
        // The document must be closed before ToArray so the PDF trailer is written into the
        // stream.
        return ms.ToArray();
    }

    private static Laid layout(string text, Paint p, double width, bool rtl) {
        // Width is floored and clamped to at least 1 so a narrow or zero-weight cell still lays
        // out.
        width = System.Math.Max(System.Math.Floor(width), 1);
        var typeface = new Typeface(Fonts.Rubik, FontStyle.Normal, Fonts.Weight(p.weight));
        var brush = new SolidColorBrush(Color.FromUInt32(p.color));
        // An empty string is laid out as a space so it gets one measurable line.
        var layout = new TextLayout(text.Length == 0 ? " " : text, typeface, p.size, brush,
            rtl ? TextAlignment.Right : TextAlignment.Left, TextWrapping.Wrap, null, null,
            rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, width);
        var fm = typeface.GlyphTypeface.Metrics;
        double em = fm.DesignEmHeight;
        var ascent = System.Math.Abs(fm.Ascent) * p.size / em;
        var descent = System.Math.Abs(fm.Descent) * p.size / em;
        var gap = fm.LineGap * p.size / em;
        // Each metric is rounded separately to whole points, matching the pixel-snapped line box
        // of the preview; e.g. 10pt with ascent 9.35, descent 2.5 and gap 0 gives 9 + 3 + 0 = 12.
        double lineHeight = Whole(ascent) + Whole(descent) + Whole(gap);
        // Extra spacing between wrapped lines is 15% of the unrounded line height.
        double lineSpacing = (ascent + descent + gap) * 0.15;
        int lines = System.Math.Max(1, layout.TextLines.Count);
        double height = lines * lineHeight + (lines - 1) * lineSpacing;
        // After measuring, an empty text is swapped for a truly empty layout so no glyph is drawn
        // while the reserved height stays.
        if (text.Length == 0) layout = new TextLayout("", typeface, p.size, brush, TextAlignment.Left, TextWrapping.NoWrap, null, null, FlowDirection.LeftToRight, width);
        return new Laid(layout, width, System.Math.Ceiling(height), lineHeight, lineSpacing, Whole(ascent));
    }
    private static double Whole(double v) => System.Math.Round(v, MidpointRounding.AwayFromZero);

    private sealed record Paint(double size, int weight, uint color);
    private sealed record Laid(TextLayout text, double width, double height, double lineHeight, double lineSpacing, double ascent);
    private abstract record Op;
    private sealed record TextOp(Laid laid, double x, double y) : Op; // x left edge, y top
    private sealed record FillOp(Rect rect, uint color) : Op;

    // Draws a page's laid-out text with TextLine.Draw — the same call Avalonia's
    // TextBlock makes per line — so advance metrics, Rubik's shaping tables and
    // Hebrew vowel/mark attachment all match the live preview.
    private sealed class PageVisual : Control
    {
        private List<Op> ops;

        public PageVisual(List<Op> ops) => this.ops = ops;

        public override void Render(DrawingContext ctx)
        {
            foreach (var op in this.ops)
            {
                if (op is FillOp f) { ctx.FillRectangle(new SolidColorBrush(Color.FromUInt32(f.color)), f.rect); continue; }

                if (op is not TextOp t) continue;
                double top = t.y;
                foreach (var line in t.laid.text.TextLines)
                {
                    // Baseline sits at the line's own ascent; each line box is
                    // lineHeight + lineSpacing so wrapped lines match the preview.
                    line.Draw(ctx, new Point(t.x, top + t.laid.ascent - line.Baseline));
                    top += t.laid.lineHeight + t.laid.lineSpacing;
                }
            }
        }
    }
}
