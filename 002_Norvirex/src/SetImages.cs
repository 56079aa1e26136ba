using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;

namespace Norvirex;

public static class SetImages
{
	const float R = 0.2126f;
	const float G = 0.7152f;
	const float B = 0.0722f;

	public static readonly FilePickerFileType pngJpeg = new("PNG, JPEG")
	{
		Patterns = ["*.png", "*.jpg", "*.jpeg"], MimeTypes = ["image/png", "image/jpeg"],
		AppleUniformTypeIdentifiers = ["public.png", "public.jpeg"],
	};

	public static FilePickerFileType anyImage => FilePickerFileTypes.ImageAll;

	// the same bytes come up again and again on every screen: one Bitmap per array, kept as long as the array lives
	static readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], Bitmap> cache = [];

	public static Bitmap? bitmap(byte[] data)
	{
		// the table holds the array weakly, so the bitmap goes with the array; a new array with
		// the same bytes decodes again
		if (cache.TryGetValue(data, out var ready)) return ready;
		try
		{
			// bytes that aren't a readable image give null and nothing is cached
			ready = new Bitmap(new MemoryStream(data));
			cache.AddOrUpdate(data, ready);
			return ready;
		}
		catch { return null; }
	}

	public static async Task<Bitmap?> pick(FilePickerFileType type)
	{
		// with no top window there is no picker, and the result is null as if cancelled
		var storage = WinFiles.top?.StorageProvider;
		if (storage is null) return null;
		var files = await storage.OpenFilePickerAsync(new FilePickerOpenOptions { AllowMultiple = false, FileTypeFilter = [type] });
		if (files.Count == 0) return null;
		try { await using var s = await files[0].OpenReadAsync(); return new Bitmap(s); }
		catch { return null; }
	}

	/// <summary>
	/// whatever format was picked, the bytes come back re-encoded as png
	/// </summary>
	public static async Task<byte[]?> pickPng(FilePickerFileType type) => (await pick(type)) is { } b ? png(b) : null;

	public static byte[] png(Bitmap b)
	{
		using var m = new MemoryStream();
		b.Save(m, PngBitmapEncoderOptions.Default);
		return m.ToArray();
	}

	// rec709 luma of the rgb, 0.2126r + 0.7152g + 0.0722b, keeping alpha so a transparent back stays that way
	public static Color grey(Color c)
	{
		// white gives 0.2126·255 + 0.7152·255 + 0.0722·255 = 255, so the clamp only guards
		// rounding
		var v = (byte)Math.Clamp(Math.Round((double)(c.R * R + c.G * G + c.B * B)), 0, 255);
		return Color.FromArgb(c.A, v, v, v);
	}

	// a whole picture, same weights, through an encoded png and back to a bitmap
	public static Bitmap? grey(Bitmap b)
	{
		try
		{
			// the avalonia bitmap goes to skia through png bytes; any failure gives null and the
			// caller keeps the colour picture
			using var src = SkiaSharp.SKBitmap.Decode(png(b));
			using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(src.Width, src.Height, SkiaSharp.SKColorType.Rgba8888, SkiaSharp.SKAlphaType.Premul));
			// each of r, g and b becomes the same luma sum, and alpha passes through as it was
			using var paint = new SkiaSharp.SKPaint { ColorFilter = SkiaSharp.SKColorFilter.CreateColorMatrix([
					R, G, B, 0f, 0f,
					R, G, B, 0f, 0f,
					R, G, B, 0f, 0f,
					0,       0,       0,       1f, 0 ]) };
			// cleared to transparent so pixels the image leaves alone keep no old content
			surface.Canvas.Clear(SkiaSharp.SKColors.Transparent);
			using var img = SkiaSharp.SKImage.FromBitmap(src);
			surface.Canvas.DrawImage(img, 0, 0, new SkiaSharp.SKSamplingOptions(SkiaSharp.SKFilterMode.Linear), paint);
			using var snap = surface.Snapshot();
			using var encoded = snap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
			return new Bitmap(new MemoryStream(encoded.ToArray()));
		}
		catch { return null; }
	}
}

/// <summary>the brand's own small mark as a reusable tile: its logo when there is one, otherwise its first letter
/// on a gradient picked by the brand's position. without a brand of that id and nothing typed, the business' own
/// logo. <see cref="typed"/> set, for a form still being written: its live letter and the next brand's colors.
/// <see cref="picked"/> set: a bitmap already chosen but not saved, drawn instead. the brand's logo loads itself,
/// async, once attached. <see cref="grey"/> draws every color as its own luma, faded</summary>
public sealed class MBrandTile : Border
{
	readonly AppModel app = AppModel.instance;
	readonly string brandId;
	readonly double size;
	readonly string? typed;
	readonly Bitmap? picked;
	readonly bool grey;
	Bitmap? logo;
	string? loadedFor;

	public MBrandTile(string brandId, double size = 40, string? typed = null, Bitmap? picked = null, bool grey = false)
	{
		this.brandId = brandId; this.size = size; this.typed = typed; this.picked = picked; this.grey = grey;
		Width = Height = size; CornerRadius = new(size < 36 ? 9 : 11); ClipToBounds = true;
		if (grey) Opacity = .55;
		draw();
	}

	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		var id = app.business?.nameOf(brandId)?.logoId ?? "";
		// a tile re-attached for the same logo id does not load it again
		if (id == loadedFor) return;
		loadedFor = id;
		// no logo id: the letter tile stays
		if (id.Length == 0) return;
		// a late answer for a logo no longer wanted is dropped
		Job.launch(async () =>
		{
			var data = await app.brandLogoData(id);
			// a newer attach may have moved loadedFor on; this result is then dropped
			if (loadedFor != id) return;
			logo = data is null ? null : SetImages.bitmap(data.png);
			draw();
		});
	}

	void draw()
	{
		var business = app.business;
		var b = business?.nameOf(brandId);
		// the business' own logo stands in only when nothing is typed and no brand has this id
		var ownLogo = typed is null && b == null && app.logo is { } own ? SetImages.bitmap(own.png) : null;
		var picture = picked ?? (b != null ? logo : ownLogo);
		// brands count from 1 by position, a typed form takes the slot after the last brand, and
		// the business itself 0
		var idx = b != null ? indexOf(business, b.id) + 1 : typed != null ? (business?.names.Count ?? 0) + 1 : 0;
		// a blank typed text falls back to the brand's name, or to "+" when there is none
		var txt = typed == null ? b?.name ?? business?.name ?? "" : typed.ifBlank(() => b?.name ?? "+");
		// the index wraps, so a fifth brand shares the first brand's colours
		var pair = brandTiles[idx % brandTiles.Length];
		if (picture != null)
		{
			// a transparent back is drawn white
			var bp = new Panel { Background = Brushes.White };
			bp.Children.Add(new Image { Source = grey ? SetImages.grey(picture) ?? picture : picture, Stretch = Stretch.Uniform });
			Child = bp;
			return;
		}
		var ca = Color.FromUInt32(pair.a);
		var cb = Color.FromUInt32(pair.b);
		if (grey) { ca = SetImages.grey(ca); cb = SetImages.grey(cb); }
		// takes one whole text element, so a letter with its combining marks stays together
		var firstLetter = txt.Length == 0 ? "" : StringInfo.GetNextTextElement(txt);
		var letterTile = new Panel { Background = new LinearGradientBrush { StartPoint = new RelativePoint(0.5, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0.5, 1, RelativeUnit.Relative),
			GradientStops = { new GradientStop(ca, 0), new GradientStop(cb, 1) } } };
		letterTile.Children.Add(Ext.With(Ui.TV(firstLetter, size < 36 ? 14 : 18, 700, Brushes.White), t => { t.HorizontalAlignment = HorizontalAlignment.Center; t.VerticalAlignment = VerticalAlignment.Center; }));
		Child = letterTile;
	}

	static readonly (uint a, uint b)[] brandTiles =
	[
		(4294286005, 4292431743),
		(4285514185, 4280254355),
		(4294361999, 4293233210),
		(4291012338, 4287457500),
	];

	static int indexOf(Business? business, string id)
	{
		// an id not found gives 0, the same slot as the first brand; business must not be null
		// here
		for (var i = 0; i < business!.names.Count; i++) if (business.names[i].id == id) return i;
		return 0;
	}
}
