using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;

namespace Norvirex;

// The rentals' shared helpers: figures, the contract's lines and the month's state. Where the
// law office has the same helper (Lw), it is used as is.
public static class Rt
{
	public static string money(decimal v) => Lw.money(v);

	// A figure as a field holds it: plain digits, no trailing zeros, e.g. 4500 or 4500.5.
	public static string plain(decimal v) => v.toPlainString();

	// A label and its value, with a small line under the value when there is one.
	public static Control kv(string k, string v, string? sub = null) => sub == null ? Lw.kv(k, v)
		: Ui.Fill(Ext.With(Ui.Row(12, Ui.T(k, 14.9, 400, W.c.ink2, 0), Ui.Spring(12),
			Ui.VS(2, HorizontalAlignment.Right, Ui.TV(v, 14.9, 600, null, 0), Ui.TV(sub, 12.4, 400, W.c.inkMuted, 0))), r => r.MinHeight = 34));

	public static Control switchRow(string t, bool on, bool enabled, System.Action<bool> set) => Lw.switchRow(t, on, enabled, set);

	// The rent as it would change: what it was on that day, and by how much. Empty while the
	// typed rent is not a figure above zero or does not change the rent.
	public static string rentHint(Rental r, string rent, LocalDate from)
	{
		if (G.parseDecimal(rent) is not { } amt || amt <= 0) return "";
		var was = r.rentAt(from.toString()[..7]);
		if (was <= 0 || amt == was) return "";
		var pct = System.Math.Round((amt - was) * 100 / was, 1);
		return I18n.t("במקום {0} ({1}%), מ-{2}").Replace("{0}", money(was))
			.Replace("{1}", "\u200E" + (pct > 0 ? "+" : "") + plain(pct)).Replace("{2}", G.heDate(from));
	}

	// A contract's end a year on: the day before the same date next year.
	public static LocalDate? yearOn(LocalDate from) => from.plusYears(1).minusDays(1);

	// The month the card acts on: the server's current month, read from the ledger where the
	// ledger has it, for its documents and check.
	public static RentalMonth? actMonth(Rental x)
	{
		var p = x.month?.period ?? YearMonth.now().toString();
		return x.months.FirstOrDefault(m => !m.debt && m.period == p) ?? x.month;
	}

	// That month's document: a draft waiting to be issued first, else the last one made.
	public static RentalDoc? monthDoc(Rental x, RentalMonth? m) =>
		m == null ? null : m.docs.FirstOrDefault(d => d.status == "draft") ?? m.docs.LastOrDefault();

	// A month's state as a chip: paid, late, part paid, or waiting.
	public static Control chip(RentalMonth m)
	{
		if (m.status == "paid" || m.amount > 0 && m.paid >= m.amount)
			return RtChecks.toneChip(m.paidOn.Length == 0 ? I18n.t("שולם") : I18n.t("שולם {0}").Replace("{0}", RentalWords.dm(m.paidOn)), "ok");
		if (m.status == "late")
			return RtChecks.toneChip(m.lateDays == 1 ? I18n.t("באיחור יום אחד") : Lw.fill("באיחור {0} ימים", m.lateDays + ""), "crit");
		if (m.paid > 0) return RtChecks.toneChip(I18n.t("שולם חלקית"), "warn");
		return RtChecks.toneChip(I18n.t("ממתין"), "plain");
	}

	// The line of the debt carried in from before the first counted month.
	public static string debtLine(Rental x)
	{
		var first = x.firstMonth.Length > 0 ? x.firstMonth : ((x.countFrom.Length > 0 ? x.countFrom : x.startsOn) is { Length: >= 7 } f ? f[..7] : "");
		return first.Length == 0 ? I18n.t("חוב קודם") : I18n.t("חוב עד {0}").Replace("{0}", G.heDate(dayBefore(first)));
	}

	// The day before a date or a month: "2024-07" and "2024-07-01" both give "2024-06-30".
	public static string dayBefore(string iso) =>
		LocalDate.parseOrNull(iso.Length == 7 ? iso + "-01" : iso) is { } d ? d.minusDays(1).toString() : iso;
}
