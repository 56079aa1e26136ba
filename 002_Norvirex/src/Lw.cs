using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Norvirex
{
// The law app's shared pieces: case chips and status lines, fee wording, figures,
// record rows and lists, and the form fields that already know the palette.
static class Lw
{
	// The brand's indigo and the colour a running clock takes.
	public static readonly Avalonia.Media.IBrush INDIGO = Addon.C(0xFF5856D6);
	public static readonly Avalonia.Media.IBrush GREEN = Addon.C(0xFF0B775C);
	// The filled part of a progress track, plain and in warning.
	public static readonly Avalonia.Media.IBrush TRACK = Addon.C(0xFF13A37F);
	public static readonly Avalonia.Media.IBrush WARN = Addon.C(0xFFE0A21A);

	// Surfaces and inks that differ between light and dark.
	public static Avalonia.Media.IBrush PASS_BG => dyn(0xFFE1F1F8, 0xFF143242);
	public static Avalonia.Media.IBrush BUBBLE => dyn(0xFFFFFFFF, 0xFF2F3032);
	public static Avalonia.Media.IBrush PASS_INK => dyn(0xFF0E5A7A, 0xFF72C8EE);
	public static Avalonia.Media.IBrush TRUST_BG => dyn(0xFFE8E9FB, 0xFF23244A);
	public static Avalonia.Media.IBrush TRUST_INK => dyn(0xFF3D42A6, 0xFFA8ABFF);
	// A running clock's colours, as for the timer surface.
	public static Avalonia.Media.IBrush LIVE_BG => dyn(0xFFE3F4EC, 0xFF16302A);
	public static Avalonia.Media.IBrush LIVE_INK => dyn(0xFF0B775C, 0xFF5FD0A8);
	public static Avalonia.Media.IBrush YEL_BG => dyn(0xFFFDF0CC, 0xFF3D3214);
	public static Avalonia.Media.IBrush YEL_INK => dyn(0xFF8A5A00, 0xFFF5B301);

	static Avalonia.Media.IBrush dyn(uint light, uint dark) => W.c.Dark ? Addon.C(dark) : Addon.C(light);

	// The share VAT adds for this office.
	public static decimal vat(AppModel app) => app.business is { vatRate: > 0 } b ? b.vatRate : 0.18m;

	// Whole figures print without decimals, all others with them.
	public static string money(decimal v) => v == decimal.Truncate(v) ? G.money0(v, "ILS") : G.money(v, "ILS");

	// A figure rounded to the whole shekel.
	public static string shek(decimal v) => G.money0(System.Math.Round(v, 0, System.MidpointRounding.AwayFromZero), "ILS");

	// The translated sentence with its figures put in.
	public static string fill(string s, string a, string b = "") => I18n.t(s).Replace("{0}", a).Replace("{1}", b);

	// The case chip's shape: rounded fully, the ink of the tone on its soft paint.
	public static Control chip(string text, Tone tone)
	{
		var (bg, ink) = tone switch
		{
			Tone.ok => (dyn(0xFFDFF2E4, 0xFF16302A), dyn(0xFF146C2E, 0xFF5FD0A8)),
			Tone.warn => (dyn(0xFFFDF0D5, 0xFF3A2F12), dyn(0xFF8A5A00, 0xFFF0C66A)),
			Tone.late => (dyn(0xFFFBE3E1, 0xFF3A1D1B), dyn(0xFFB3261E, 0xFFFF8A7E)),
			Tone.pass => (PASS_BG, PASS_INK),
			Tone.trust => (TRUST_BG, TRUST_INK),
			_ => (dyn(0xFFE5EAF0, 0xFF2C2C2E), dyn(0xFF4C535C, 0xFFC3C8D0)),
		};
		return new Border
		{
			CornerRadius = new CornerRadius(999),
			Background = bg,
			Padding = new Thickness(9, 3),
			HorizontalAlignment = HorizontalAlignment.Left,
			VerticalAlignment = VerticalAlignment.Center,
			Child = Ui.TV(text, 12.4, 600, ink, 1),
		};
	}

	// One line of status for a case.
	public static (string text, Tone tone) status(LegalCase k)
	{
		// Order matters: a closed case reads closed whatever its other status, and late, ready and
		// draft outrank the fee kind.
		if (!k.active) return (I18n.t("סגור"), Tone.plain);
		// A single day takes its own sentence rather than the number.
		if (k.status == "late") return (k.lateDays == 1 ? I18n.t("באיחור יום אחד") : fill("באיחור {0} ימים", k.lateDays + ""), Tone.late);
		if (k.status == "ready") return (I18n.t("אבן דרך מוכנה"), Tone.warn);
		if (k.status == "draft") return (I18n.t("טיוטה להפקה"), Tone.plain);
		// A retainer case shows the hours used against the hours it holds.
		if (k.feeKind == "retainer")
			return (LawWords.hours(k.hoursUsed) + " / " + LawWords.hours(k.retainerHours) + " " + I18n.t("שעות"), Tone.ok);
		// Only reached for an open case with no status line of its own and not on a retainer.
		if (k.costs > 0) return (I18n.t("החזר אגרות · קבלה"), Tone.pass);
		return (I18n.t("פתוח"), Tone.plain);
	}

	// The case's second line: the kind of fee and its figure.
	public static string kindLine(LegalCase k) => k.feeKind switch
	{
		"hourly" => fill("שעתי · {0}", money(k.rate ?? 0)),
		"retainer" => fill("ריטיינר {0} ש׳", LawWords.hours(k.retainerHours)),
		"milestones" => I18n.t("אבני דרך"),
		_ => fill("{0}% מהפיצוי", LawWords.hours(k.percent)),
	};

	// The fee's shape as one line, with the VAT said after it.
	public static string feeText(LegalCase x)
	{
		// A patur of null counts as not exempt, so VAT is said unless it is exactly true.
		var vat = x.patur == true ? "" : " " + I18n.t("+ מע״מ");
		return x.feeKind switch
		{
			"hourly" => fill("שעתי · {0}", money(x.rate ?? 0)) + vat,
			"retainer" => fill("ריטיינר · {0} בחודש, {1} שעות", money(x.retainerAmount ?? 0), LawWords.hours(x.retainerHours)) + vat,
			"milestones" => fill("אבני דרך · {0}", money(x.totalFee ?? 0)) + vat,
			_ => fill("{0}% מהפיצוי", LawWords.hours(x.percent))
				+ (x.percentMin is { } mn && mn > 0 ? " · " + fill("מינימום {0}", money(mn)) : "") + vat,
		};
	}

	// A progress track, fully rounded, the part done filled from the start.
	public static Control track(double pct, bool warn = false)
	{
		// Out of range values are held to 0..1, so 1.4 fills the whole track and -0.2 leaves it
		// empty.
		var p = System.Math.Clamp(pct, 0, 1);
		var g = new Grid
		{
			Height = 6,
			ColumnDefinitions = new ColumnDefinitions
			{
				new ColumnDefinition(p, GridUnitType.Star),
				new ColumnDefinition(1 - p, GridUnitType.Star),
			},
		};
		var back = new Border { Background = W.c.plane, CornerRadius = new CornerRadius(3) };
		// The background spans both columns so the unfilled part shows it.
		Grid.SetColumnSpan(back, 2);
		g.Children.Add(back);
		// With nothing done no fill is added, which avoids a rounded sliver at the start.
		if (p > 0) g.Children.Add(new Border { Background = warn ? WARN : TRACK, CornerRadius = new CornerRadius(3) });
		return Ui.Fill(g);
	}

	// One figure of the three the detail opens on.
	public static Control fig(string t, string v, Avalonia.Media.IBrush c, string small) => new Border
	{
		Background = W.c.surface1,
		CornerRadius = new CornerRadius(12),
		Padding = new Thickness(16, 12),
		Child = Ui.VS(2, HorizontalAlignment.Left, Ui.TV(t, 12.4, 400, W.c.inkMuted, 1), MAmount.Make(v, 21, 600, c), Ui.TV(small ?? " ", 12.4, 400, W.c.inkMuted, 1)),
	};

	// Figures side by side across the width, a measure apart.
	public static Control figs(params Control[] boxes)
	{
		var g = new Grid();
		for (var i = 0; i < boxes.Length; i++)
		{
			g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
			// Every box but the first gets a 12 wide gap on its leading side, so the outer edges
			// stay flush.
			boxes[i].Margin = new Thickness(i == 0 ? 0 : 12, 0, 0, 0);
			Grid.SetColumn(boxes[i], i);
			g.Children.Add(boxes[i]);
		}
		return Ui.Fill(g);
	}

	// The timer's round control. The press is handled as well, so it does not reach
	// whatever lies beneath.
	public static Control play(bool on, System.Action onClick)
	{
		var b = new Border
		{
			Width = 32,
			Height = 32,
			CornerRadius = new CornerRadius(16),
			Background = on ? GREEN : (W.c.Dark ? W.c.plane : Avalonia.Media.Brushes.White),
			BoxShadow = on || W.c.Dark ? default : Avalonia.Media.BoxShadows.Parse("0 1 2 0 #1A000000, 0 2 6 0 #14000000"),
			Cursor = Ui.Hand,
			VerticalAlignment = VerticalAlignment.Center,
			HorizontalAlignment = HorizontalAlignment.Center,
			Child = Ui.Frame(Ui.Icon(on ? Icons.StopSolid : Icons.PlaySolid, 13, on ? Avalonia.Media.Brushes.White : GREEN)),
		};
		// The press is swallowed too, not just the release, so a row or card beneath never sees
		// half a click.
		b.PointerPressed += (_, e) => e.Handled = true;
		b.PointerReleased += (_, e) =>
		{
			e.Handled = true;
			// The action runs only for a left-button press let go while the pointer is still over
			// the circle, so dragging off cancels it.
			if (e.InitialPressMouseButton == Avalonia.Input.MouseButton.Left && b.IsPointerOver) onClick();
		};
		Avalonia.Controls.ToolTip.SetTip(b, I18n.t(on ? "עצירת השעון" : "הפעלת שעון"));
		return b;
	}

	// Flips the timer: running on this case it stops, otherwise it starts here.
	public static async System.Threading.Tasks.Task<LegalCase?> toggle(AppModel app, LegalCase k)
	{
		// Only a clock running on this very case counts as this case's; one running on any other
		// case is not stopped first here, but starting on this one is left to the server.
		var mine = MCaseStore.shared.timer?.caseId == k.id;
		var r = await (mine ? app.api.caseTimerStop() : app.api.caseTimerStart(k.id));
		// The shared clock is replaced with whatever the server answers, and the case list is
		// emptied, so the next screen reloads it rather than showing hours from before the press.
		MCaseStore.shared.timer = r.timer;
		app.cases = null;
		// After a stop the first time entry on the returned case is taken as the one just logged;
		// with no entries the toast only says the clock stopped.
		if (mine) app.toast(r.lcase?.time.FirstOrDefault() is { } t
			? fill("נרשמו {0} שעות", LawWords.hours(t.hours)) : I18n.t("השעון נעצר"));
		else app.toast(I18n.t("השעון רץ"));
		return r.lcase;
	}

	// Stops whatever runs; the open case is refreshed when it is the one stopped.
	public static async System.Threading.Tasks.Task stop(AppModel app, string id)
	{
		var r = await app.api.caseTimerStop();
		MCaseStore.shared.timer = r.timer;
		app.cases = null;
		if (r.lcase?.time.FirstOrDefault() is { } t) app.toast(fill("נרשמו {0} שעות", LawWords.hours(t.hours)));
		else app.toast(I18n.t("השעון נעצר"));
		// Only the case open on screen is refreshed, and only when the case the server returned is
		// that one; stopping a clock on another case leaves the open case as it was.
		if (r.lcase?.id == id) MCaseStore.shared.one = r.lcase;
	}

	// One column the full width of the page.
	public static Control wide(params Control[] kids) => Ui.Fill(Ui.VS(16, HorizontalAlignment.Stretch, kids));

	// One column at the forms' width, 760 at most.
	public static Control column(params Control[] kids)
	{
		var s = Ui.VS(16, HorizontalAlignment.Left, kids);
		s.MaxWidth = 760;
		// Left aligned so the 760 cap leaves space to the side rather than centring the column.
		s.HorizontalAlignment = HorizontalAlignment.Left;
		return s;
	}

	// A label and its value on one line.
	public static Control kv(string k, string v) =>
		Ui.Fill(Ext.With(Ui.Row(12, Ui.T(k, 14.9, 400, W.c.ink2, 0), Ui.Spring(12), Ui.TV(v, 14.9, 600, null, 0)), r => r.MinHeight = 34));

	// A label with a switch at its end.
	public static Control switchRow(string t, bool on, bool enabled, System.Action<bool> set)
	{
		var sw = new MSwitch(on) { Opacity = enabled ? 1 : 0.5, IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center };
		sw.changed += v => set(v);
		return Ui.Fill(Ext.With(Ui.Row(12, Ui.T(t, 14.9, 400, null, 0), Ui.Spring(12), sw), r => r.MinHeight = 40));
	}

	// One row's shape: the title over its meta line, the figure, chip and note at the side.
	public static Control row(string title, string sub, string? amount = null, Avalonia.Media.IBrush? amountColor = null,
		(string text, Tone tone)? tag = null, string? note = null, Control? trailing = null, System.Action? onDelete = null, string? titleTag = null)
	{
		// A tagged title is muted and carries its tag beside it.
		Control titleLine = titleTag is null
			? Ui.TV(title, 14.9, 600, null, 0)
			: Ui.HS(6, Ui.TV(title, 14.9, 600, W.c.inkMuted, 0),
				new Border
				{
					Background = W.c.plane, CornerRadius = new CornerRadius(999),
					Padding = new Thickness(7, 1), VerticalAlignment = VerticalAlignment.Center,
					Child = Ui.TV(titleTag, 11.5, 600, W.c.inkMuted, 1),
				});
		// An empty meta line is dropped rather than leaving an empty gap under the title.
		var meta = Ui.VS(2, HorizontalAlignment.Left, titleLine, sub.Length == 0 ? null : Ui.TV(sub, 12.4, 400, W.c.inkMuted, 1));
		var right = Ui.VS(3, HorizontalAlignment.Right,
			amount == null ? null : MAmount.Make(amount, 14.9, 600, amountColor),
			tag is { } t ? chip(t.text, t.tone) : null,
			note == null ? null : Ui.TV(note, 12.4, 400, W.c.inkMuted, 1));
		right.VerticalAlignment = VerticalAlignment.Center;
		// An empty panel stands in when there is nothing to delete, so column 3 always holds
		// something.
		Control actions = new Panel();
		if (onDelete != null)
		{
			var x = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = W.c.plane,
				Child = Ui.Frame(Ui.Icon(Icons.Close, 12, W.c.critical)) };
			actions = Ui.Button(x, onDelete);
			Avalonia.Controls.ToolTip.SetTip(actions, I18n.t("מחיקה"));
		}
		// The title takes what is left and shrinks first; the figure, trailing control and action
		// size to their content.
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto"), MinHeight = 56, Margin = new Thickness(18, 0) };
		meta.VerticalAlignment = VerticalAlignment.Center;
		grid.Children.Add(meta);
		right.Margin = new Thickness(12, 0, 0, 0);
		Grid.SetColumn(right, 1);
		grid.Children.Add(right);
		if (trailing != null)
		{
			trailing.Margin = new Thickness(12, 0, 0, 0);   // the gap every other cell keeps
			trailing.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(trailing, 2);
			grid.Children.Add(trailing);
		}
		// The gap is only kept when the delete button exists, so a row without it ends flush.
		actions.Margin = new Thickness(onDelete == null ? 0 : 12, 0, 0, 0);
		actions.VerticalAlignment = VerticalAlignment.Center;
		Grid.SetColumn(actions, 3);
		grid.Children.Add(actions);
		return Ui.Fill(grid);
	}

	public static Control list(System.Collections.Generic.IEnumerable<Control> rows)
	{
		var s = new StackPanel();
		var first = true;
		foreach (var r in rows)
		{
			// A divider goes between rows only, never before the first or after the last; no rows
			// gives an empty card.
			if (!first) s.Children.Add(MRowLine.Make());
			first = false;
			s.Children.Add(r);
		}
		return MCard.Make(0, Ui.Fill(s));
	}

	// The line above a record list, with the action at its end when there is one to take.
	public static Control head(string t, string? link = null, System.Action? action = null)
	{
		Control actions = new Panel();
		// The link shows only when both its text and its action are given.
		if (link != null && action != null) actions = Ui.Button(Ui.TV(link, 13.8, 600, W.c.seriesInk, 1), action)!;
		return Ui.Fill(Ext.With(Ui.Row(8, Ui.T(t, 13.8, 600, W.c.ink2, 1), Ui.Spring(8), actions), r => r.Margin = new Thickness(4, 4, 4, 0)));
	}

	// An empty list says so inside a card.
	public static Control empty(string t) => MCard.Make(18, Ui.T(t, 13.8, 400, W.c.inkMuted, 0));

	// A callout: a bold line over its text.
	public static Control note(string bold, string text, Avalonia.Media.IBrush bg, Avalonia.Media.IBrush ink) => Ui.Fill(new Border
	{
		CornerRadius = new CornerRadius(10),
		Background = bg,
		Padding = new Thickness(10),
		Child = Ui.VS(2, HorizontalAlignment.Left,
			Ui.TV(bold, 13.8, 700, ink), text.Length == 0 ? null : Ui.TV(text, 13.2, 400, ink)),
	});

	// A segmented choice: every option a pill, the chosen one green with white ink.
	public static Control choice<K>(System.Collections.Generic.IEnumerable<(K key, string text)> options, K selected, System.Action<K> pick)
	{
		var row = new WrapPanel { ItemSpacing = 7, LineSpacing = 7, HorizontalAlignment = HorizontalAlignment.Left };
		foreach (var (v, text) in options)
		{
			// The default equality of K decides which pill is chosen; if none equal the selection,
			// none is green.
			var on = System.Collections.Generic.EqualityComparer<K>.Default.Equals(v, selected);
			var pill = new Border
			{
				CornerRadius = new CornerRadius(999), Padding = new Thickness(12, 6),
				Background = on ? GREEN : W.c.plane,
				Child = Ui.TV(text, 13.8, on ? 600 : 400, on ? Avalonia.Media.Brushes.White : W.c.ink1, 1),
			};
			// The key is copied into its own variable so each pill's press hands back its own
			// option.
			var key = v;
			row.Children.Add(Ui.Button(pill, () => pick(key)));
		}
		return row;
	}

	// A one line text entry with its label and placeholder translated.
	// number: digits, entered left to right; last: the form's last field (a desktop keyboard has no next/done key to set).
	public static MField field(string label, string text, System.Action<string> set, string placeholder = "", bool ltr = false, bool amount = false, bool number = false, bool last = false)
	{
		ltr |= number;
		// Empty label or placeholder are not looked up for translation; the label becomes null.
		var f = new MField(label.Length == 0 ? null : I18n.t(label), text, placeholder.Length == 0 ? "" : I18n.t(placeholder), false, ltr, amount);
		f.changed += v => set(v);
		return f;
	}

	// A one line select with its label translated.
	public static Control select(string label, string value, System.Collections.Generic.IReadOnlyList<(string key, string text)> options, System.Action<string> set)
	{
		var o = new MSelect(label.Length == 0 ? null : I18n.t(label), value, options);
		o.changed += v => set(v);
		return o;
	}

	// Two fields side by side in the remaining width.
	public static Control two(Control a, Control b)
	{
		var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
		a.Margin = new Thickness(0, 0, 6, 0);
		b.Margin = new Thickness(6, 0, 0, 0);
		// Both fields sit on the bottom edge, so fields with and without a label still line up on
		// their entry boxes.
		a.VerticalAlignment = b.VerticalAlignment = VerticalAlignment.Bottom;
		Grid.SetColumn(b, 1);
		g.Children.Add(a);
		g.Children.Add(b);
		return Ui.Fill(g);
	}

	public enum Tone
	{
		ok,
		warn,
		late,
		plain,
		pass,
		trust,
	}
}
}
