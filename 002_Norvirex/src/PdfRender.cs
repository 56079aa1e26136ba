using System;
using System.IO;
using Avalonia.Media.Imaging;
using PDFtoImage;
using SkiaSharp;

namespace Norvirex;

// The pages of a PDF as pictures, through PDFtoImage (PDFium). Data that is not a readable PDF
// has no pages, so callers can fall back to showing it as an image.
public static class PdfRender
{
    public static int pageCount(byte[] pdf)
    {
        try { return Conversion.GetPageCount(pdf); }
        catch { return 0; }
    }

    // Page index (from 0) drawn widthPx wide, its height kept to the page's proportions.
    public static Bitmap? page(byte[] pdf, int index, int widthPx)
    {
        try
        {
            using var image = Conversion.ToImage(pdf, index, options: new RenderOptions(Width: widthPx, WithAspectRatio: true));
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            using var stream = new MemoryStream(png.ToArray());
            return new Bitmap(stream);
        }
        catch { return null; }
    }
}
