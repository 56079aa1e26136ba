/*
 * Shows a live camera preview and closes with the latest frame as JPEG bytes when the user shoots,
 * or with null on cancel or Escape. The feed starts once the window has opened, and each frame
 * arrival posts at most one pending Draw to the UI thread. Draw copies the newest frame into a
 * reused bitmap shown by the preview image. Closing disposes the feed. Any failure to open or to
 * shoot shows a message over the stage.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Norvirex;

/// <summary>Takes a photograph of an invoice from a camera and closes with it as JPEG bytes, or with nothing when cancelled.</summary>
[SupportedOSPlatform("windows")]
public sealed class MCameraWindow : Window
{
    readonly CameraInfo camera;
    readonly Image preview = new() { Stretch = Stretch.Uniform };
    readonly TextBlock problem;

    /// <summary>
    /// Reused across frames and replaced only when the frame size changes.
    /// </summary>
    WriteableBitmap? bitmap;
    CameraFeed? feed;
    /// <summary>
    /// Shared by the feed's callback and Draw. It is set before a Draw is posted and cleared when
    /// that Draw begins, so a frame that arrives during a draw queues exactly one more.
    /// </summary>
    bool drawQueued;

    public MCameraWindow(CameraInfo camera)
    {
        this.camera = camera;
        Title = I18n.t("צילום חשבונית");
        Width = 720; Height = 600; MinWidth = 420; MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanMinimize = false; ShowInTaskbar = false;
        Background = W.c.bg;
        FlowDirection = I18n.rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        Icon = new WindowIcon(TrayArt.icon(0, 64));
        Avalonia.Media.TextOptions.SetTextRenderingMode(this, Avalonia.Media.TextRenderingMode.Antialias);

        problem = Ui.T("", 14.3, 400, Brushes.White, align: Avalonia.Media.TextAlignment.Center); problem.HorizontalAlignment = HorizontalAlignment.Center;
        problem.IsVisible = false;

        var stage = new Border
        {
            CornerRadius = new CornerRadius(10), ClipToBounds = true,
            Background = new SolidColorBrush(Color.FromUInt32(0xFF26292E), 1),
            Margin = new Thickness(12, 12, 12, 0),
            Child = new Panel { Children = { preview, problem } },
        };

        var shoot = new MBtn("צילום", MBtnKind.blue, total: false, icon: Icons.Camera, action: Shoot);
        var cancel = new MBtn("ביטול", MBtnKind.grey, total: false, action: () => Close(null));
        var keys = Ui.HS(8, shoot, cancel); keys.Margin = new Thickness(12); keys.HorizontalAlignment = HorizontalAlignment.Left;

        Grid.SetRow(keys, 1);
        Content = new Grid { RowDefinitions = new RowDefinitions("*,Auto"), Children = { stage, keys } };

        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(null); };
        Opened += (_, _) => StartFeed();
        // Clearing the field makes any Draw still posted after closing find no feed and return.
        Closed += (_, _) => { feed?.Dispose(); feed = null; };
    }

    void StartFeed()
    {
        try
        {
            // If the feed cannot be built, the error is logged and shown, and the preview stays
            // empty.
            feed = new CameraFeed(camera.link);
            feed.arrived += () =>
            {
                // a camera can run thirty a second; the screen needs no more than its own refresh
                if (drawQueued) return;
                drawQueued = true;
                Dispatcher.UIThread.Post(Draw);
            };
        }
        catch (Exception e) { Links.log("camera open: " + e.Message); Say("המצלמה לא נפתחה. אולי היא בשימוש בתוכנה אחרת."); }
    }

    void Say(string text)
    {
        problem.Text = I18n.t(text);
        problem.IsVisible = true;
    }

    /// <summary>Copies the camera's latest frame into the bitmap the screen draws, row by row as it came.</summary>
    unsafe void Draw()
    {
        drawQueued = false;
        // Nothing to draw yet, or the feed is gone.
        if (feed?.latest is not { } latest) return;
        var (raw, width, height) = latest;

        if (bitmap is null || bitmap.PixelSize.Width != width || bitmap.PixelSize.Height != height)
        {
            bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Opaque);
            preview.Source = bitmap;
        }

        // Frames come as packed BGRA, width × 4 bytes per row. The bitmap's rows may be padded to
        // RowBytes, so rows are copied one at a time. For example, a 640-wide frame has 2560-byte
        // source rows. Long arithmetic keeps offsets in large frames from overflowing int.
        using (var frame = bitmap.Lock())
            fixed (byte* source = raw)
                for (int y = 0; y < height; y++)
                    Buffer.MemoryCopy(source + (long)y * width * 4, (void*)(frame.Address + (nint)((long)y * frame.RowBytes)), frame.RowBytes, width * 4);

        // The image's source object is unchanged, so the control must be told to repaint.
        preview.InvalidateVisual();
    }

    void Shoot()
    {
        if (feed?.latest is not { } latest) return;
        var (raw, width, height) = latest;
        try
        {
            // Uses the same pixel layout as the frames, so the raw buffer is copied in one block.
            using var copy = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
            Marshal.Copy(raw, 0, copy.GetPixels(), raw.Length);
            using var image = SkiaSharp.SKImage.FromBitmap(copy);
            // Quality 90 of 100.
            using var file = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
            Close(file.ToArray());
        }
        catch { Say("לא הצלחנו לצלם. אפשר לנסות שוב."); }
    }
}
