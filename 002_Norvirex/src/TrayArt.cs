using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace Norvirex;

/// <summary>
/// The program's icon, drawn from the app icon's artwork (LorvarexAppIcon): for the window and the
/// tray with a count and the dev dot, the taskbar's count overlay, and the .ico and PNG files.
/// </summary>
public static class TrayArt
{
    static readonly IBrush red = new SolidColorBrush(Color.FromUInt32(0xFFD94841));
    static readonly IBrush yellow = new SolidColorBrush(Color.FromUInt32(0xFFFFC21A));

    /// <summary>A count above zero shows in a red disc at the top corner; dev adds the logo's yellow dot.</summary>
    public static Bitmap icon(int badge, int size = 64, bool dev = false)
    {
        var art = new Panel { Width = size, Height = size };
        art.Children.Add(new LorvarexAppIcon(size));
        if (dev)
            art.Children.Add(new Border { Width = size * 0.3, Height = size * 0.3, CornerRadius = new CornerRadius(size * 0.15),
                Background = yellow, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom });
        if (badge > 0)
            art.Children.Add(count(badge, size * 0.55).With(c => { c.HorizontalAlignment = HorizontalAlignment.Right; c.VerticalAlignment = VerticalAlignment.Top; }));
        return render(art, size);
    }

    /// <summary>The count alone, for the taskbar button's overlay.</summary>
    public static Bitmap overlay(int badge, int size) => render(count(badge, size), size);

    /// <summary>An .ico holding one PNG image for each size (a side of 256 is written as 0).</summary>
    public static byte[] ico(int[] sizes, bool dev)
    {
        var pngs = sizes.Select(s => png(icon(0, s, dev))).ToList();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write((short)0); w.Write((short)1); w.Write((short)sizes.Length);
        int at = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; i++)
        {
            w.Write((byte)(sizes[i] % 256)); w.Write((byte)(sizes[i] % 256)); w.Write((byte)0); w.Write((byte)0);
            w.Write((short)1); w.Write((short)32); w.Write(pngs[i].Length); w.Write(at);
            at += pngs[i].Length;
        }
        foreach (var p in pngs) w.Write(p);
        w.Flush();
        return ms.ToArray();
    }

    public static byte[] png(Bitmap b)
    {
        using var ms = new MemoryStream();
        b.Save(ms);
        return ms.ToArray();
    }

    static Border count(int n, double side) => new()
    {
        Width = side, Height = side, CornerRadius = new CornerRadius(side / 2), Background = red,
        Child = new TextBlock { Text = n > 9 ? "9+" : n.ToString(), FontSize = side * (n > 9 ? 0.45 : 0.6), FontWeight = FontWeight.Bold,
            Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };

    static Bitmap render(Control art, int size)
    {
        art.Measure(new Size(size, size));
        art.Arrange(new Rect(0, 0, size, size));
        var b = new RenderTargetBitmap(new PixelSize(size, size), new Vector(96, 96));
        b.Render(art);
        return b;
    }
}
