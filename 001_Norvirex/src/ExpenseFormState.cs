/*
 * Holds the editable state of an expense form as strings and flags, filled either from a saved
 * Expense through fill or from automatic receipt reads through applyRead, applyAgain, invSet and
 * invFile. The got list records which field keys the latest read filled, and readBase keeps the
 * values from before the first read, so a later applyRead can put read-filled fields back while
 * leaving typed ones alone. Derived properties such as totalValue, badVat, badAllocation and
 * canSave check the text fields. input builds an ExpenseInput from those fields, and invApply adds
 * item and document data to a given input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norvirex;

public sealed record ExpenseFormState
{
	public bool loaded { get; set; }
	public DupRef? dupOf { get; set; } = null;
	/// <summary>
	/// Stored as text. invMonth falls back to the current month when this does not parse.
	/// </summary>
	public string date { get; set; } = G.today().toString();
	/// <summary>
	/// When a read brings no usable date and this is set, applyRead clears date and sets
	/// missingDate instead of keeping the old value.
	/// </summary>
	public bool dateAuto { get; set; } = false;
	public bool missingDate { get; set; } = false;
	public string supplier { get; set; } = "";
	public string taxId { get; set; } = "";
	public bool taxLeft { get; set; } = false;
	public string reference { get; set; } = "";
	public string desc { get; set; } = "";
	public string categoryId { get; set; } = "";
	public string total { get; set; } = "";
	public string vat { get; set; } = "";
	public bool noVat { get; set; } = false;
	public bool credit { get; set; } = false;
	/// <summary>
	/// Empty means the deductible amount equals the VAT, which is how fill shows that case.
	/// </summary>
	public string deductible { get; set; } = "";
	public bool isAsset { get; set; } = false;
	public string allocation { get; set; } = "";
	public string allocationStatus { get; set; } = "";
	/// <summary>
	/// savedAllocation, savedTaxId and savedReport are copied from the loaded expense by fill and
	/// are not changed by edits or reads.
	/// </summary>
	public string savedAllocation { get; set; } = "";
	public string savedTaxId { get; set; } = "";
	public string savedReport { get; set; } = "";
	public string reportPick { get; set; } = "";

	public ExpenseFormState(bool loaded)
	{
		this.loaded = loaded;
	}

	public YearMonth invMonth
	{
		get
		{
			LocalDate? d = LocalDate.parseOrNull(date);
			return d == null ? YearMonth.from(G.today()) : YearMonth.from(d.Value);
		}
	}

	/// <summary>
	/// A picked month counts only if it is not before the invoice month. A blank reportPick falls
	/// back to savedReport. For example, an invoice dated March with a pick of February falls
	/// through to ReportMonth.defaultMonth.
	/// </summary>
	public YearMonth reportCur(LocalDate? until)
	{
		YearMonth inv = invMonth;
		YearMonth? picked = YearMonth.parseOrNull(StringExt.isBlank(reportPick) ? savedReport : reportPick);
		return picked != null && !picked.Value.isBefore(inv) ? picked.Value : ReportMonth.defaultMonth(inv, until);
	}
	public ExpenseOriginal? original { get; set; } = null;
	public bool mailCheck { get; set; } = false;
	public string mailVia { get; set; } = "";
	public string mailFrom { get; set; } = "";
	/// <summary>
	/// Field keys filled by the latest read. Keys removed from here by untouch are then treated as
	/// typed by the user.
	/// </summary>
	public VList<string> got { get; set; } = VList<string>.Empty;
	public bool oldDate { get; set; } = false;
	/// <summary>
	/// Snapshot of the form values taken before the first applyRead and kept after it. Later reads
	/// restore got keys from it.
	/// </summary>
	public Dictionary<string, string>? readBase { get; set; } = null;
	/// <summary>
	/// Set when a read switched noVat on while it was off, so the next applyRead can put noVat back
	/// from readBase.
	/// </summary>
	public bool noVatByRead { get; set; } = false;
	public bool invOn { get; set; } = false;
	public VList<ExpenseItem> items { get; set; } = VList<ExpenseItem>.Empty;
	public bool itemsTouched { get; set; } = false;
	public ExpenseDetails details { get; set; } = new ExpenseDetails();
	public string docKind { get; set; } = "";
	public int pages { get; set; } = 0;
	public VList<int> unread { get; set; } = VList<int>.Empty;
	public int pending { get; set; } = 0;
	public bool more { get; set; } = false;
	public bool readPending { get; set; } = false;
	public string upload { get; set; } = "";
	public bool saveItems { get; set; } = true;
	public bool invOpen { get; set; } = false;
	public bool invMoreOpen { get; set; } = false;
	public bool vatOpen { get; set; } = false;
	public bool allItems { get; set; } = false;
	public int? editItem { get; set; } = null;
	public bool catBusy { get; set; } = false;
	public string catMsg { get; set; } = "";
	public bool catOpen { get; set; } = false;
	public bool adding { get; set; } = false;
	public bool invReading => more && pages > 0;
	/// <summary>
	/// Count of read pages: 5 pages with 2 entries in unread gives 3.
	/// </summary>
	public int invRead => pages - unread.Count;

	/// <summary>
	/// Items are replaced only while the user has not edited them. Details are merged through
	/// fillFrom, an empty kind keeps the current docKind, and unread is always replaced.
	/// </summary>
	public void invSet(ReceiptRead r)
	{
		if (!itemsTouched) items = r.items;
		details = details.fillFrom(r.details);
		if (r.kind.Length > 0) docKind = r.kind;
		unread = r.unread;
		invOn = true;
	}

	/// <summary>
	/// pages and upload change only on a positive count or a non-empty string, while pending and
	/// more always follow the file.
	/// </summary>
	public void invFile(ReceiptFile f)
	{
		if (f.pages > 0) pages = f.pages;
		pending = f.pending;
		more = f.more;
		if (f.upload.Length > 0) upload = f.upload;
	}

	/// מוסיף על מה שכבר נקרא. שדה שהמשתמש כבר מילא לא נדרס
	public void applyAgain(ReceiptRead r)
	{
		// put checks the got list as it was on entry, so keys added during this call do not unlock
		// other fields. Unlike applyRead, keys are only added here, and categoryId is never set.
		List<string> g = got.ToList();
		void put(string k, string cur, string v, Action<string> set)
		{
			// Skip an empty read value, or a field that already has text which did not come from a
			// read.
			if (v.Length == 0 || (StringExt.isNotBlank(cur) && !got.Contains(k))) return;
			set(v);
			if (!g.Contains(k)) g.Add(k);
		}
		put("supplierName", supplier, StringExt.take(r.supplierName, 120), x => supplier = x);
		put("supplierTaxId", taxId, r.supplierTaxId, x => taxId = x);
		// The date is only considered when the read date passes G.parseIso. When "date" is already
		// in got, a blank current value is passed so the field can be overwritten.
		if (G.parseIso(r.date) != null) put("date", got.Contains("date") ? "" : date, r.date, x => { date = x; oldDate = r.tooOld; });
		put("reference", reference, StringExt.take(r.reference, 30), x => reference = x);
		put("total", total, r.total, x => total = x);
		put("description", desc, StringExt.take(r.description, 300), x => desc = x);
		// VAT and allocation are not taken from a read that reports no VAT.
		if (!r.noVat) put("vat", vat, r.vat, x => vat = x);
		if (!r.noVat) put("allocationNumber", allocation, r.allocationNumber, x => allocation = x);
		got = (VList<string>)g;
		invSet(r);
	}

	/// <summary>
	/// An item whose total does not parse adds 0.
	/// </summary>
	public decimal invSum => items.Aggregate(0m, (a, i) => a + (G.parseDecimal(i.total) ?? 0));

	public decimal itemsGap
	{
		get
		{
			// Tolerance is the larger of 1 and 0.5% of the amount, so 1 for anything up to 200.
			decimal tolerance(decimal x) => Math.Max(1m, DecimalExt.abs(x) * 0.005m);
			if (items.Count == 0 || G.parseDecimal(total) is not decimal tot || tot == 0) return 0;
			// Net is total minus VAT. When vat is blank or does not parse, VAT is taken as total
			// minus total/1.18 rounded: a total of 118 gives VAT 18 and net 100. With noVat, net
			// equals the total.
			decimal net = tot - (noVat ? 0 : G.parseDecimal(vat) ?? tot - DecimalExt.divide(tot, 1.18m, 2, DecimalRounding.halfUp));
			bool misfit(decimal x) => DecimalExt.abs(x - net) > tolerance(net) && DecimalExt.abs(x - tot) > tolerance(tot);
			decimal sum = invSum;
			decimal disc = G.parseDecimal(details.discount) ?? 0;
			bool discount = disc > 0 && misfit(sum);
			// Items fit when their sum is within tolerance of either net or total, or, when a
			// discount exists, after subtracting it. With net 100, total 118 and items summing 90
			// with no discount, the result is 10. With a discount of 10 and items of 110 the
			// result is 0, because 110 - 10 fits net.
			return misfit(sum) && (!discount || misfit(sum - disc))
				? DecimalExt.setScale(net + (disc > 0 ? disc : 0) - sum, 2, DecimalRounding.halfUp) : 0;
		}
	}
	/// <summary>
	/// Only flags problems while items are shown and will be saved: an item with a blank
	/// description, or a total whose text is not a plain number with at most two decimals.
	/// </summary>
	public bool invBad => invOn && saveItems && items.Any(it => StringExt.isBlank(it.description) || !Regex.IsMatch(G.amountText(it.total), @"^-?[0-9]+(\.[0-9]{1,2})?$"));
	/// <summary>
	/// Trims and truncates text fields, and drops items whose description and total are both empty.
	/// </summary>
	public VList<ExpenseItem> invClean() => VListExt.toVList(items
		.Select(i => new ExpenseItem { description = StringExt.take(StringExt.trim(i.description), 300), quantity = StringExt.trim(i.quantity), unitPrice = G.amountText(i.unitPrice), total = G.amountText(i.total), code = StringExt.take(StringExt.trim(i.code), 40), page = i.page, priceRead = i.priceRead, sale = i.sale, saleInc = i.saleInc })
		.Where(i => i.description.Length > 0 || i.total.Length > 0));

	/// <summary>
	/// Works on a copy of input. Item data is applied only when invOn is set, but the docKind
	/// credit mapping in done runs on every path.
	/// </summary>
	public ExpenseInput invApply(ExpenseInput input, ReceiptSrc? src)
	{
		ExpenseInput o = input with { };
		ExpenseInput done()
		{
			o.docKind = credit ? "credit" : o.docKind == "credit" ? "tax_invoice" : o.docKind;
			return o;
		}
		if (!invOn) return done();
		o.items = saveItems ? invClean() : VList<ExpenseItem>.Empty;
		o.saveItems = saveItems;
		o.details = details;
		o.docKind = docKind;
		o.pages = pages;
		// The original is marked pending only while more pages are expected and the source upload
		// matches the one this form is tracking.
		if (more && src != null && src.upload == upload && o.original != null) o.original = o.original with { pending = true };
		return done();
	}

	/// <summary>
	/// Rebuilds got only when at least one key is present in it.
	/// </summary>
	public void untouch(params string[] ks)
	{
		if (ks.Any(k => got.Contains(k))) got = VListExt.toVList(got.Where(k => !ks.Contains(k)));
	}

	public void setCredit(bool on)
	{
		credit = on;
		// Turning credit off turns a "credit" kind into "tax_invoice". Any other kind is kept.
		docKind = on ? "credit" : docKind == "credit" ? "tax_invoice" : docKind;
	}

	public void fill(Expense e)
	{
		date = e.date;
		supplier = e.supplierName;
		taxId = e.supplierTaxId;
		reference = e.reference;
		// Amounts below are shown as absolute values, and a negative total or a "credit" kind
		// shows as the credit flag.
		credit = e.docKind == "credit" || DecimalExt.signum(e.total) < 0;
		desc = e.description;
		categoryId = e.categoryId;
		total = G.editable(DecimalExt.abs(e.total));
		noVat = DecimalExt.signum(e.vat) == 0;
		vat = noVat ? "" : G.editable(DecimalExt.abs(e.vat));
		// A vatDeductible equal to vat (17 and 17) leaves the field empty. A different value (8.5)
		// is shown.
		deductible = DecimalExt.compareTo(e.vatDeductible, e.vat) == 0 ? "" : G.editable(DecimalExt.abs(e.vatDeductible));
		isAsset = e.isAsset;
		allocation = e.allocationNumber;
		allocationStatus = e.allocationStatus;
		// The VAT section opens whenever any non-default VAT setting is present.
		vatOpen = noVat || credit || deductible.Length > 0 || isAsset;
		savedAllocation = e.allocationNumber;
		savedTaxId = e.supplierTaxId;
		savedReport = e.reportMonth;
		reportPick = "";
		original = e.original;
		mailCheck = e.mailCheck;
		mailVia = e.mailVia;
		mailFrom = e.mailFrom;
		// Item and document data are loaded only when the expense has some. Otherwise invOn and
		// the item fields keep their current values.
		if (e.items.Count > 0 || e.readPending || e.docKind.Length > 0 || !e.details.empty)
		{
			items = e.items;
			details = e.details;
			docKind = e.docKind;
			pages = e.pages;
			readPending = e.readPending;
			// Items stay in save mode if they were saved before, or if any items exist.
			saveItems = e.itemsSaved || e.items.Count > 0;
			invOn = true;
		}
		loaded = true;
	}

	public ReceiptNote? applyRead(ReceiptRead r, IReadOnlyList<ExpenseCategory> categories, bool fromMail = false, bool anyway = false)
	{
		oldDate = false;
		// Only the first read takes the snapshot. Later reads keep the original base values.
		if (readBase == null)
			readBase = new Dictionary<string, string>()
			{
				["supplierName"] = supplier, ["supplierTaxId"] = taxId, ["date"] = date,
				["reference"] = reference, ["total"] = total, ["vat"] = vat,
				["description"] = desc, ["categoryId"] = categoryId, ["allocationNumber"] = allocation,
				["noVat"] = noVat ? "true" : "false",
			};
		else
			// נקרא קובץ נוסף : מה שהוקלד אחר כך נשאר, מה שהמכונה מלאה חוזר לערך שלה
			foreach (string k in got)
			{
				if (!readBase.TryGetValue(k, out string? v)) continue;
				switch (k)
				{
					case "supplierName": supplier = v; break;
					case "supplierTaxId": taxId = v; break;
					case "date": date = v; break;
					case "reference": reference = v; break;
					case "total": total = v; break;
					case "vat": vat = v; break;
					case "description": desc = v; break;
					case "categoryId": categoryId = v; break;
					case "allocationNumber": allocation = v; break;
				}
			}
		// Undoes a noVat that a previous read turned on, before this read decides again.
		if (noVatByRead)
		{
			noVat = readBase.GetValueOrDefault("noVat") == "true";
			noVatByRead = false;
		}
		// A document flagged as not an invoice drops its duplicate reference unless anyway is set.
		dupOf = !G.NOT_INVOICE_TITLE.ContainsKey(r.notInvoice) || anyway ? r.duplicateOf : null;
		if (G.NOT_INVOICE_TITLE.TryGetValue(r.notInvoice, out string? notIssue) && !anyway)
		{
			// Clearing got means the next read restores nothing. The warning carries the read in
			// anyway so the caller can apply it again with anyway set.
			got = VList<string>.Empty;
			return new ReceiptNote(Tone.warn, notIssue, G.NOT_INVOICE_TEXT.GetValueOrDefault(r.notInvoice) ?? "ההוצאה נרשמת לפי החשבונית שהספק שולח. כשהיא מגיעה, מצלמים אותה כאן.")
			{ anyway = r };
		}
		// got is rebuilt from scratch, so a key filled by an earlier read but missing from this
		// one keeps its restored base value and is no longer tracked.
		System.Collections.Generic.List<string> g = new System.Collections.Generic.List<string>();
		if (r.supplierName.Length > 0) { supplier = StringExt.take(r.supplierName, 120); g.Add("supplierName"); }
		if (r.supplierTaxId.Length > 0) { taxId = r.supplierTaxId; g.Add("supplierTaxId"); }
		if (r.date.Length > 0 && G.parseIso(r.date) != null) { date = r.date; g.Add("date"); oldDate = r.tooOld; missingDate = false; }
		else if (dateAuto) { date = ""; missingDate = true; }
		if (r.reference.Length > 0) { reference = StringExt.take(r.reference, 30); g.Add("reference"); }
		if (r.total.Length > 0) { total = r.total; g.Add("total"); }
		if (r.description.Length > 0) { desc = StringExt.take(r.description, 300); g.Add("description"); }
		// A category is accepted only if it exists in the given list.
		if (r.categoryId.Length > 0 && categories.Any(c => c.id == r.categoryId)) { categoryId = r.categoryId; g.Add("categoryId"); }
		// A no-VAT read leaves vat as it is but records whether noVat was newly switched on.
		if (r.noVat) { if (!noVat) noVatByRead = true; noVat = true; }
		else if (r.vat.Length > 0) { noVat = false; vat = r.vat; g.Add("vat"); }
		if (r.allocationNumber.Length > 0 && !r.noVat) { allocation = r.allocationNumber; g.Add("allocationNumber"); }
		if (r.kind.Length > 0) credit = r.kind == "credit";
		if (noVat || credit) vatOpen = true;
		got = (VList<string>)g;
		invSet(r);
		string sep = I18n.lang == "ar" ? "، " : ", ";
		// categoryId is reported as filled only if it was actually accepted above.
		List<string> filled = r.filled.Where(k => G.RECEIPT_NAMES.ContainsKey(k) && (k != "categoryId" || categoryId == r.categoryId)).ToList();
		// Notes are chosen in a fixed order: several invoices, a missing page, a document issued
		// by the business itself, a foreign currency, nothing filled, supplier and total both
		// found, and otherwise a list of what was found and what is missing.
		if (r.several) return new ReceiptNote(Tone.warn, "נראה שיש בקובץ כמה חשבוניות", "הקובץ נרשם כמסמך אחד עם סכום אחד. כדי לרשום כל חשבונית, העלו אותה בנפרד.");
		if (r.missingPage is MissingPage mp) return G.missingNote(mp);
		if (r.ownIssued) return new ReceiptNote(Tone.info, "נראה שהעסק שלך הפיק את החשבונית הזאת", fromMail ? "השם של העסק מופיע בה כמי שהפיק אותה, ולכן היא לא נשמרה לבד. אם זו בכל זאת הוצאה, ממלאים את הספק ושומרים." : "השם של העסק מופיע בה כמי שהפיק אותה. אם זו בכל זאת הוצאה, ממלאים את הספק ושומרים.");
		if (r.currency != "ILS")
		{
			// The amount is wrapped in Unicode directional isolate marks so it reads correctly
			// inside right-to-left text.
			if (r.foreign is ForeignTotal fx) return new ReceiptNote(Tone.info, G.RECEIPT_CURRENCY.GetValueOrDefault(r.currency) ?? "החשבונית במטבע חוץ", I18n.t("{0} בשער היציג של בנק ישראל ביום {1} ({2}).").Replace("{0}", "\u2066" + fx.money + "\u2069").Replace("{1}", G.heDate(fx.rateDate)).Replace("{2}", fx.rate) + " " + I18n.t("אפשר לתקן לסכום שירד מהחשבון.") + (r.noVat ? " " + I18n.t("ללא מע״מ, כי לא כתוב בה מע״מ.") : ""));
			return new ReceiptNote(Tone.warn, G.RECEIPT_CURRENCY.GetValueOrDefault(r.currency) ?? "החשבונית במטבע חוץ", I18n.t("ההוצאה נרשמת בשקלים: רשמו את הסכום שירד מהחשבון.") + (r.noVat ? " " + I18n.t("ללא מע״מ, כי לא כתוב בה מע״מ.") : ""));
		}
		if (filled.Count == 0) return new ReceiptNote(Tone.warn, "לא מצאנו פרטים בקובץ", "נסו צילום ישר וקרוב יותר, באור טוב, או מלאו בעצמכם.");
		string list(IEnumerable<string> ks) => string.Join(sep, ks.Select(k => I18n.t(G.RECEIPT_NAMES.GetValueOrDefault(k) ?? k)));
		if (filled.Contains("supplierName") && filled.Contains("total")) return G.filledNote(filled.Count);
		List<string> missing = new[] { "supplierName", "total" }.Where(k => !filled.Contains(k)).ToList();
		string body = list(filled) + ".";
		if (missing.Count > 0) body += " " + I18n.t("לא נמצאו בו:") + " " + list(missing) + ".";
		body += " " + I18n.t("בדקו אותם לפני השמירה.");
		return new ReceiptNote(Tone.info, filled.Count == 1 ? "מולא פרט אחד מהמסמך" : $"מולאו {filled.Count} פרטים מהמסמך", body);
	}

	/// <summary>
	/// Null unless the text is a positive number with at most two decimals. Zero, negative and
	/// malformed values all give null.
	/// </summary>
	public decimal? totalValue
	{
		get
		{
			string v = G.amountText(total);
			return Regex.IsMatch(v, @"^\d+(\.\d{1,2})?$") && G.parseDecimal(v) is decimal d && d > 0 ? d : null;
		}
	}
	public bool badVat => !noVat && StringExt.isNotBlank(vat) && G.parseDecimal(vat) == null;
	public bool badDeductible => !noVat && StringExt.isNotBlank(deductible) && G.parseDecimal(deductible) == null;
	public string allocDigits => new string(allocation.Where(c => CharExt.isDigit(c)).ToArray());
	/// <summary>
	/// A blank allocation is valid. Otherwise it must hold 9 to 30 digits, and spaces and hyphens
	/// are the only other characters allowed: "123-456 789" passes, while "12345678A9" fails
	/// because it has 9 digits but 10 counted characters.
	/// </summary>
	public bool badAllocation
	{
		get
		{
			int n = allocDigits.Length;
			return StringExt.isBlank(allocation) ? false : n < 9 || n > 30 || n != allocation.Count(c => !char.IsWhiteSpace(c) && c != '-');
		}
	}
	/// <summary>
	/// The date must pass G.parseIso and all amount and allocation checks must pass, along with a
	/// supplier and a valid total.
	/// </summary>
	public bool canSave => StringExt.isNotBlank(supplier) && totalValue != null && !badVat && !badDeductible && !badAllocation && G.parseIso(date) != null;

	/// <summary>
	/// The tax id comes from the caller rather than taxId. With noVat, VAT and deductible are sent
	/// as "0", and the allocation is sent as digits only.
	/// </summary>
	public ExpenseInput input(string tax)
	{
		return new ExpenseInput
		{
			date = date, supplierName = StringExt.trim(supplier), supplierTaxId = tax,
			reference = StringExt.trim(reference), description = StringExt.trim(desc), categoryId = categoryId,
			total = G.amountText(total), vat = noVat ? "0" : G.amountText(vat),
			vatDeductible = noVat ? "0" : G.amountText(deductible), isAsset = isAsset, allocationNumber = allocDigits,
		};
	}
}
