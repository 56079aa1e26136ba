/*
 * Builds a marketplace screen of add-on cards that can be filtered by category chips, plus a panel
 * that lays children out in an adaptive grid. The constructor hands build and a key function to
 * Live inside an MPage. Attaching to the visual tree runs load, which asks the app model for store
 * and Zapier state and then fetches the AI, accountant, API and Drive flags in a background job
 * before redrawing. build turns poolFor's list into chips and cards, and puts the rentals and
 * lawyers cards in front of them. MAdaptiveGrid picks a column count from the width it gets and
 * makes each row as tall as its tallest child.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Velopack;

namespace Norvirex;

/// תוספים: אריזות שניתן להדליק וכבות. כל כרטיס מלא ברקע, מחובר או לא
public sealed class MMarket : Panel
{
	private readonly string cat;
	private readonly Guid tab;
	private string? picked;
	private readonly AppModel app = AppModel.instance;
	/// <summary>
	/// Connection flags filled in by load. They stay false until the fetch ends or if it fails, and
	/// pool passes them to poolFor.
	/// </summary>
	private bool aiOn, cpaOn, apiOn, driveOn;
	/// <summary>
	/// The category chosen by a chip wins over the one given to the constructor.
	/// </summary>
	private string cur => picked ?? cat;
	private readonly Live live;
	private readonly MRouter router = MRouter.shared;
	/// <summary>
	/// Snapshot of app.revision, so that revision reloads only when the model's revision has really
	/// moved.
	/// </summary>
	private int lastRevision;
	/// <summary>
	/// Key of a card to highlight once. build rings the matching card, and a timer clears the key
	/// after 1.8 seconds.
	/// </summary>
	internal static string? lit;
	private static readonly (string Item1, string Item2)[] cats =
	{
		("all", "כל התוספים"), ("payments", "תשלומים"),
		("ecommerce", "מכירות אונליין"), ("accounting", "חשבונאות"), ("general", "שונות"),
	};
	/// <summary>
	/// Only the payments label is translated through I18n.tight with an extra context string. The
	/// other labels use I18n.t.
	/// </summary>
	private static string catName((string Item1, string Item2) c)
		=> c.Item1 == "payments" ? I18n.tight(c.Item2, "כותרת: תשלומים") : I18n.t(c.Item2);
	/// <summary>
	/// A category that is not in cats gets the "all add-ons" title.
	/// </summary>
	private string titleOf(string c) => cats.Any(x => x.Item1 == c) ? catName(cats.First(x => x.Item1 == c)) : "כל התוספים";
	internal sealed record Addon(string id, string cat, string name, string desc, bool on, bool isNew = false);
	public MMarket(string cat, Guid tab)
	{
		this.cat = cat; this.tab = tab; lastRevision = app.revision;
		// The key joins each add-on's id, on and isNew flags with the current category and the
		// rentals and lawyers flags, so any of these changes gives a different string.
		live = new Live(build, () => string.Join("|", pool().Select(a => $"{a.id}{a.on}{a.isNew}"))
			+ cur + (app.rentalsOn ? "|rt1" : "|rt0") + (app.rentalsServer ? "s" : "")
			+ (app.lawyersOn ? "|lw1" : "|lw0") + (app.lawyersServer ? "s" : ""), app);
		Children.Add(MPage.Make(titleOf(cat), tab, live));
	}
	protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnAttachedToVisualTree(e);
		load();
		// Paired with the unsubscribe in OnDetachedFromVisualTree, so a detached panel stops
		// reloading on model changes.
		app.changed += revision;
	}
	protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
	{
		base.OnDetachedFromVisualTree(e);
		app.changed -= revision;
	}
	private void revision() { if (app.revision != lastRevision) { lastRevision = app.revision; load(); } }
	private void load()
	{
		app.loadShopify();
		app.loadWix();
		app.loadWoo();
		app.loadZap();
		Job.launch(async () =>
		{
			// Each fetch is gated by the same permission that poolFor uses to show the card. Drive
			// has no gate, and any exception sets the flag to false.
			if (app.can("documents.view")) { try { aiOn = !(await app.api.aiConnections()).list.isEmpty; } catch { aiOn = false; } }
			if (app.can("users.invite")) { try { cpaOn = !(await app.api.accountantMine()).accountants.isEmpty; } catch { cpaOn = false; } }
			if (app.can("users.manage")) { try { apiOn = (await app.api.apiKeys()).Any(k => k.active); } catch { apiOn = false; } }
			try { driveOn = (await app.api.driveStatus()).connected; } catch { driveOn = false; }
			live.Redraw();
		});
	}
	/// רשימת התוספים בלבד, לפי ההרשאות והמצב שנטען. ללא redraw וללא רשת
	internal static List<Addon> poolFor(AppModel app, bool aiOn = false, bool cpaOn = false, bool apiOn = false, bool driveOn = false)
	{
		// Google Drive is always added and is in general, so the general chip always has at least
		// one add-on.
		var c = new List<Addon> { new("gdrive", "general", "Google Drive", "כל מסמך שמופק, והדוחות של כל חודש, נשמרים לבד בתיקייה של העסק ב-Drive", driveOn) };
		if (app.can("settings.business"))
		{
			var sh = app.shopify;
			// A store card appears only when its integration exists and is on. It counts as
			// connected when it has linked entries, and it shows the "new" badge when it has none.
			if (sh != null && sh.on) c.Add(new("shopify", "ecommerce", "Shopify",
				"כל הזמנה ששולמה בחנות מקבלת חשבונית מס קבלה, והקונה מקבל אותה במייל", !sh.linked.isEmpty, sh.linked.isEmpty));
			var wo = app.woo;
			if (wo != null && wo.on) c.Add(new("woo", "ecommerce", "WooCommerce",
				"לחנויות על וורדפרס. כל הזמנה ששולמה מקבלת חשבונית מס קבלה", !wo.linked.isEmpty, wo.linked.isEmpty));
			var w = app.wix;
			if (w != null && w.on) c.Add(new("wix", "ecommerce", "Wix",
				"לחנויות ולתורים ב-Wix. כל הזמנה ששולמה מקבלת חשבונית מס קבלה", !w.linked.isEmpty, w.linked.isEmpty));
		}
		if (app.can("users.invite")) c.Add(new("cpa", "accounting", "רואה החשבון שלי", "רואה החשבון רואה את המסמכים, ההוצאות והדוחות, ומוריד קבצים בעצמו", cpaOn));
		if (app.can("users.manage")) c.Add(new("api", "general", "חיבור API", "הפקת מסמכים ושליפת נתונים ממערכת חיצונית", apiOn));
		if (app.can("documents.view"))
		{
			c.Add(new("ai", "general", "Claude, ChatGPT ו-Gemini", "שאלו על העסק ובקשו פעולות בצ'אט: מסמכים, הוצאות, לקוחות ותזכורות", aiOn));
			var zap = app.zap;
			if (zap != null && zap.on) c.Add(new("zap", "general", "Zapier ו-Make", "מחברים את Norvirex לאלפי אפליקציות, בלי מתכנת", !zap.list.isEmpty));
		}
		return c;
	}
	private List<Addon> pool() => poolFor(app, aiOn, cpaOn, apiOn, driveOn);
	private Control build()
	{
		var c = cur;
		var all = pool();
		// The rentals and lawyers cards are not in the pool, so they are added to the chip counts
		// and to the grid separately.
		bool rt = app.rentalsServer && app.can("documents.view");
		bool lw = app.lawyersServer && app.can("documents.view");
		var list = all.Where(a => c == "all" || a.cat == c).ToList();
		var chips = Ui.HS(8);
		// Chips are shown for "all" and for every category that has at least one pooled add-on.
		foreach (var k in cats.Where(k => k.Item1 == "all" || all.Any(a => a.cat == k.Item1)))
		{
			bool sel = k.Item1 == c;
			// Example: a pool of 3 with rt true and lw false gives the "all" chip a count of 3 + 1
			// = 4.
			int n = (k.Item1 == "all" ? all.Count : all.Count(a => a.cat == k.Item1))
				+ (rt && (k.Item1 is "all" or "general") ? 1 : 0) + (lw && (k.Item1 is "all" or "general") ? 1 : 0);
			var chip = new Border
			{
				Padding = new Thickness(14, 7), CornerRadius = new CornerRadius(999),
				Background = sel ? W.c.series1 : W.c.plane, Cursor = Ui.Hand,
				Child = Ui.TV(catName(k) + " · " + n, 14.3, sel ? 600 : 400, sel ? W.c.onSeries : W.c.ink1,
					1, TextAlignment.Start),
			};
			var id = k.Item1;
			// The click stores the category, updates the router's tab title and redraws. picked
			// then drives cur and the Live key.
			Ui.OnClick(chip, () => { picked = id; router.setTitle(tab, titleOf(id)); live.Redraw(); });
			chips.Children.Add(chip);
		}
		chips.Margin = new Thickness(0, 0, 0, 16);
		var grid = new MAdaptiveGrid(260, 12);
		// The key is captured so the timer clears lit only if it still equals the key used in this
		// build.
		var litKey = lit;
		Control Ring(Control card, string key) => litKey == key ? MFoundAddon.ring(card) : card;
		if (rt && (c is "all" or "general")) grid.Children.Add(Ring(MTenants.addonCard(app, router, sheet), "addon.rentals"));
		if (lw && (c is "all" or "general")) grid.Children.Add(Ring(MLawyers.addonCard(app, router, sheet), "addon.lawyers"));
		if (litKey != null) DispatcherTimer.RunOnce(() => { if (lit == litKey) { lit = null; live.Redraw(); } },
			TimeSpan.FromSeconds(1.8));
		foreach (var a in list) grid.Children.Add(card(a));
		return Ui.VS(0, HorizontalAlignment.Left, chips, Ui.Fill(grid));
	}
	/// <summary>
	/// Keeps child 0, the page, and replaces any overlay after it. null only removes the overlay.
	/// It is passed to the rentals and lawyers cards.
	/// </summary>
	private void sheet(Control? s)
	{
		while (Children.Count > 1) Children.RemoveAt(1);
		if (s != null) Children.Add(s);
	}
	private Control card(Addon a)
	{
		// Store ids get their brand mark, scaled to 0.6 inside a 24 by 24 box.
		var title = Ui.HS(8,
			(a.id is "shopify" or "woo" or "wix")
				? new LayoutTransformControl { Child = MAddonMark.Make(a.id), LayoutTransform = new ScaleTransform(0.6, 0.6), Width = 24, Height = 24 } : null,
			Ui.TV(I18n.t(a.name), 16, 650, null, 1, TextAlignment.Start),
			a.isNew ? new Border { Padding = new Thickness(7, 2), CornerRadius = new CornerRadius(999), Background = Norvirex.Addon.C(0xFFE8590C),
				Child = Ui.T("חדש", 12, 600, Brushes.White, 1, TextAlignment.Start) } : null);
		var desc = Ui.T(a.desc, 13.8, 400, W.c.inkMuted, 0, TextAlignment.Start)
			.With(t => { t.VerticalAlignment = VerticalAlignment.Top; t.Margin = new Thickness(0, 7, 0, 7); });
		// Columns hold the status chip, a stretching gap, and the button in column 2.
		var foot = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(0, 4, 0, 0) };
		foot.Children.Add(Norvirex.Addon.chip(a.on ? "מחובר" : "לא מחובר", a.on));
		var id = a.id;
		var go = new MBtn(a.on ? "ניהול" : "חיבור", a.on ? MBtnKind.grey : MBtnKind.blue, true, null, false, false, false,
			() => router.push(MScreen.addon(id)), false);
		Grid.SetColumn(go, 2);
		foot.Children.Add(go);
		var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };
		title.HorizontalAlignment = HorizontalAlignment.Left;
		body.Children.Add(title);
		Grid.SetRow(desc, 1);
		body.Children.Add(desc);
		Grid.SetRow(foot, 2);
		body.Children.Add(foot);
		var box = new Border { Child = body, Padding = new Thickness(17, 16), MinHeight = 150,
			CornerRadius = new CornerRadius(12), Background = W.c.surface1 };
		TextElement.SetForeground(box, W.c.ink1);
		return box;
	}
}

/// פריסת רשת: מספר העמודות נקבע לפי הרוחב הזמין והרוחב המינימלי, וגובה כל שורה לפי הילד הגבוה בה
public sealed class MAdaptiveGrid : Panel
{
	private readonly double min, spacing;
	public MAdaptiveGrid(double min, double spacing) { this.min = min; this.spacing = spacing; }
	/// <summary>
	/// Example: width 800, spacing 12, min 260 gives floor(812 / 272) = 2 columns. Infinite width
	/// gives 1.
	/// </summary>
	private int columns(double w) => double.IsInfinity(w) ? 1 : Math.Max(1, (int)Math.Floor((w + spacing) / (min + spacing)));
	protected override Size MeasureOverride(Size available)
	{
		// With an infinite width, children are measured as one column of width min.
		double w = double.IsInfinity(available.Width) ? min : available.Width;
		int cols = columns(w);
		// Example: (800 − 12) / 2 gives cells 394 wide.
		double cw = (w - spacing * (cols - 1)) / cols, h = 0;
		for (int i = 0; i < Children.Count; i += cols)
		{
			double row = 0;
			for (int c = i; c < Math.Min(i + cols, Children.Count); c++)
			{ Children[c].Measure(new Size(cw, double.PositiveInfinity)); row = Math.Max(row, Children[c].DesiredSize.Height); }
			// Spacing is added only between rows, not above the first one.
			h += row + (i > 0 ? spacing : 0);
		}
		return new Size(w, h);
	}
	protected override Size ArrangeOverride(Size final)
	{
		int cols = columns(final.Width);
		double cw = (final.Width - spacing * (cols - 1)) / cols, y = 0;
		for (int i = 0; i < Children.Count; i += cols)
		{
			double row = 0;
			// Row heights reuse DesiredSize from measure, and every cell in a row is stretched to
			// the same height.
			for (int c = i; c < Math.Min(i + cols, Children.Count); c++) row = Math.Max(row, Children[c].DesiredSize.Height);
			for (int c = i; c < Math.Min(i + cols, Children.Count); c++)
				Children[c].Arrange(new Rect((c - i) * (cw + spacing), y, cw, row));
			// The spacing after the last row also goes into y, but y is not used once the loop
			// ends.
			y += row + spacing;
		}
		// Returns the full given size no matter what the rows add up to.
		return final;
	}
}
