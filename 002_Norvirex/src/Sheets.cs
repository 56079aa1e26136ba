/*
 * Holds two display helpers. MPdfPages renders every page of a PDF into a bitmap and stacks the
 * pages as white, shadowed cards. If no page renders, it tries to read the bytes as an ordinary
 * image. AgorotAmount builds a TextBlock that shows an amount as three runs with a smaller middle
 * part whenever G.agorotSplit can split the text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
namespace Norvirex;

// Pages of a PDF, each on its own white card.
public sealed class MPdfPages : StackPanel
{
    // `unreadable` runs when the data has no renderable page, not even as a plain image.
    public MPdfPages(byte[] data, double width, System.Action unreadable = null)
    {
        Spacing = 16;
        var count = PdfRender.pageCount(data);
        var shown = new System.Collections.Generic.List<Bitmap>();
        for (var p = 0; p < count; p++)
        {
            // Each page is rendered at twice the display width and then shown at that width, so
            // width 300 renders at 600 pixels. A page that yields null is skipped.
            var bitmap = PdfRender.page(data, p, (int)(width * 2));
            if (bitmap != null) shown.Add(bitmap);
        }
        // The plain-image fallback is tried only when no page rendered. If decoding fails there,
        // the list simply stays empty.
        if (shown.Count == 0)
        {
            try
            {
                using var stream = new System.IO.MemoryStream(data);
                shown.Add(new Bitmap(stream));
            }
            catch { }
        }
        // Reported only when nothing rendered at all.
        if (shown.Count == 0 && unreadable != null) Dispatcher.UIThread.Post(unreadable);
        foreach (var image in shown)
        {
            // The outer border carries the shadow and does not clip. The inner border clips the
            // image to the rounded corners. The height keeps the bitmap's aspect ratio, so a
            // 600×848 bitmap shown at width 300 is 424 high.
            Children.Add(new Border
            {
                Background = Brushes.White, CornerRadius = new CornerRadius(8), ClipToBounds = false,
                BoxShadow = BoxShadows.Parse("0 3 10 0 #24000000"),
                Child = new Border
                {
                    CornerRadius = new CornerRadius(8), ClipToBounds = true,
                    Child = new Image { Source = image, Width = width, Height = width * image.Size.Height / image.Size.Width },
                },
            });
        }
    }
}

public static class AgorotAmount
{
    public static TextBlock Make(string text, double size = 14.9, int weight = 400)
    {
        // LeftToRight keeps the parts of the amount in their order even inside a right-to-left
        // layout.
        var t = new TextBlock { FontFamily = Fonts.Rubik, FontWeight = Fonts.Weight(weight),
            FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = VerticalAlignment.Center };
        var split = G.agorotSplit(text);
        if (split.HasValue)
        {
            // The middle run is drawn at 0.45 of the size, so 14.9 gives about 6.7 before
            // Fonts.rubik is applied. Without a split, the whole text is drawn at full size.
            var (a, sep, b) = split.Value;
            t.Inlines.Add(new Run(a) { FontSize = Fonts.rubik(size) });
            t.Inlines.Add(new Run(sep) { FontSize = Fonts.rubik(size * 0.45) });
            t.Inlines.Add(new Run(b) { FontSize = Fonts.rubik(size) });
        }
        else { t.Text = text; t.FontSize = Fonts.rubik(size); }
        return t;
    }
}
