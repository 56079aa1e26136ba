/*
 * Builds page models from parsed JSON objects. RentalsPage reads rentals, month totals, alerts,
 * reminder settings and buildings, using an empty object when "month" or "reminders" is absent so
 * those fields take the accessors' defaults. RentalSwitch carries a flag and an offer that is null
 * when "offer" is missing. RentalOffer.text builds a localized rent sentence.
 */
namespace Norvirex;

public sealed record RentalsPage
{
	public List<Rental> rentals { get; set; } = new();
	public string period { get; set; } = "";
	public decimal expected { get; set; }
	public decimal received { get; set; }
	public decimal open { get; set; }
	public decimal late { get; set; }
	public List<RentalAlert> alerts { get; set; } = new();
	public bool remindOn { get; set; }
	public List<int> remindSteps { get; set; } = new();
	public List<RentalBuilding> buildings { get; set; } = new();

	public static RentalsPage of(JObj j)
	{
		JObj m = j.obj("month") ?? JsonText.obj();
		JObj rem = j.obj("reminders") ?? JsonText.obj();
		// Non-numeric step entries are dropped and the int cast truncates, so [3, 1.9, "x"] gives
		// [3, 1].
		return new RentalsPage
		{
			rentals = j.objs("rentals").Select(Rental.of).ToList(),
			period = m.text("period"),
			expected = m.money("expected"),
			received = m.money("received"),
			open = m.money("open"),
			late = m.money("late"),
			alerts = j.objs("alerts").Select(RentalAlert.of).ToList(),
			remindOn = rem.@bool("on"),
			remindSteps = rem.arr("steps").OfType<JNum>().Select(n => (int)n.@decimal).ToList(),
			buildings = j.objs("buildings").Select(RentalBuilding.of).ToList(),
		};
	}
}

public sealed record RentalOffer
{
	public string clientId { get; set; } = "";
	public string clientName { get; set; } = "";
	public int docs { get; set; }
	public bool invoices { get; set; }
	public string rent { get; set; } = "";
	public int payDay { get; set; }
	public string startsOn { get; set; } = "";
	public string type { get; set; } = "";

	public string text(bool he)
	{
		string trail = I18n.t("Norvirex תראה כל חודש מי שילם ומי באיחור, תכין טיוטה ביום התשלום ותזכיר לשוכר לבד.");
		// Without a client id only the closing sentence is returned.
		if (clientId.Length == 0) return trail;
		// True when the name starts in the Unicode Hebrew block; an empty name gives false.
		bool rtl = clientName.Length > 0 && clientName[0] >= 0x0590 && clientName[0] <= 0x05FF;
		// For Hebrew output, a name not starting with a Hebrew letter gets a hyphen after the
		// template's ל prefix.
		string name = (he && !rtl ? "-" : "") + clientName;
		// Translation runs before substitution, so translated templates must keep {0} and {1};
		// docs=3 with invoices picks the plural invoice template with "3".
		string head = I18n.t(
			docs == 0 ? "יש לך מסמך חוזר על שכר דירה, ל{1}." :
			docs == 1 ? (invoices ? "יש לך חשבונית על שכר דירה, ל{1}." : "יש לך מסמך על שכר דירה, ל{1}.") :
			(invoices ? "יש לך {0} חשבוניות על שכר דירה, ל{1}." : "יש לך {0} מסמכים על שכר דירה, ל{1}.")
		).Replace("{0}", docs.ToString()).Replace("{1}", name);
		return head + " " + trail;
	}

	public static RentalOffer of(JObj j) => new()
	{
		clientId = j.text("clientId"),
		clientName = j.text("clientName"),
		docs = j.@int("docs") ?? 0,
		invoices = j.@bool("invoices"),
		rent = j.text("rent"),
		payDay = j.@int("payDay") ?? 0,
		startsOn = j.text("startsOn"),
		type = j.text("type"),
	};
}

public sealed record RentalSwitch
{
	public bool on { get; set; }
	public RentalOffer? offer { get; set; }

	public static RentalSwitch of(JObj j)
	{
		var o = new RentalSwitch { on = j.@bool("on") };
		var off = j.obj("offer");
		o.offer = off is null ? null : RentalOffer.of(off);
		return o;
	}
}
