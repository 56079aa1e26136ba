using Avalonia.Controls;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// quick search hit for an addon, either already on or only on offer — the built-ins not yet on open the market
/// page on its addons tab
/// </summary>
public sealed record MFoundAddon(string id, string name, string desc, bool on = false, bool addable = false)
{
	/// <summary>
	/// the line that lists the tenants addon, under its name, in search and on offer
	/// </summary>
	public const string TENANTS_DESC = "לבעלי דירות ונכסים: מי שילם החודש ומי באיחור, טיוטה בכל חודש, חוזים ותזכורות לשוכרים";
	public const string LAWYERS_DESC = "תיקי לקוחות, רישום שעות, אגרות בקבלה נפרדת מחוץ להכנסות, ריטיינר ואבני דרך, וכספי פיקדון ונאמנות";

	/// <summary>both optional addons first, then the pool's own; name and line in one place a query could search</summary>
	public static List<MFoundAddon> all(AppModel app)
	{
		// only a user who may change business settings is offered to switch a built-in on
		var canConfigure = app.can("settings.business");
		var made = new List<MFoundAddon>();
		// a built-in is listed only when the server has it and the user may view documents;
		// addable only while off
		if (app.rentalsServer && app.can("documents.view")) made.Add(new("rentals", "שוכרים", TENANTS_DESC, app.rentalsOn, canConfigure && !app.rentalsOn));
		if (app.lawyersServer && app.can("documents.view")) made.Add(new("lawyers", "עורכי דין", LAWYERS_DESC, app.lawyersOn, canConfigure && !app.lawyersOn));
		// pool hits carry on and addable as false, so they only ever open their own page
		made.AddRange(MMarket.poolFor(app, false, false, false, false).Select(a => new MFoundAddon(a.id, a.name, a.desc)));
		return made;
	}

	public static List<MFoundAddon> matching(AppModel app, string q)
	{
		// a query that is blank once bared finds nothing, rather than every addon
		if (G.searchBare(q).isBlank()) return [];
		// a word of the query naming the addons themselves lists every one of them
		var every = G.searchQs(q).Where(t => t.Length >= 3)
			.Any(t => SearchMatch.searchHit(t, "תוספים") || SearchWords.hit(t, "תוספים"));
		return all(app).Where(a => every
			|| SearchMatch.searchHit(q, a.name, a.desc)
			|| SearchWords.hit(q, a.name)).ToList();
	}

	/// <summary>addon: its own page. builtin (tenants/lawyers): the section when on, the market's addons tab when not</summary>
	public void open(MRouter router)
	{
		if (id is "rentals" or "lawyers")
		{
			if (on) router.go(id == "rentals" ? MScreen.rentals : MScreen.cases);
			else
			{
				// marks the addon for the market page to pick out before it opens on the addons
				// tab
				MMarket.lit = "addon." + id;
				router.go(MScreen.market("all"));
			}
			return;
		}
		router.go(MScreen.addon(id));
	}

	/// <summary>switches a built-in on: tenants for the rentals hit, cases for any other, then rebuilds the menu and
	/// opens its section. a failure is toasted and reported as false</summary>
	public async Task<bool> add(AppModel app, MRouter router)
	{
		try
		{
			// any id but rentals switches lawyers on, so only call this on a built-in hit
			if (id == "rentals")
			{
				await app.setRentalsOn(true);
				// the menu is rebuilt before the push so the new section's entry is there when it
				// opens
				Program.Rebuild();
				app.toast("שוכרים נוסף לתפריט");
				router.push(MScreen.rentals);
				return true;
			}
			await app.setLawyersOn(true);
			Program.Rebuild();
			app.toast("תיקים נוסף לתפריט");
			router.push(MScreen.cases);
			return true;
		}
		catch (Exception e)
		{
			// an api error shows its own message, anything else a generic retry line
			app.toast((e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.");
			return false;
		}
	}

	/// <summary>wraps a card in a faint ring of the first series color</summary>
	public static Control ring(Control card)
		=> new Border { Child = card, Padding = new Avalonia.Thickness(6), Margin = new Avalonia.Thickness(-6),
			CornerRadius = new Avalonia.CornerRadius(16),
			Background = W.c.series1 is ISolidColorBrush s ? new SolidColorBrush(s.Color, 0.22) : W.c.series1 };
}
