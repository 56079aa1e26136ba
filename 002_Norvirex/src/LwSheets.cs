/*
 * Builds the modal sheets for one legal case: stopping a running timer, logging hours, adding a
 * court fee or expense, moving money in or out of trust, viewing or reversing a single trust line,
 * settling compensation, and sharing a client link. Each public method keeps its form state in
 * local variables captured by closures, and wraps its body and buttons in Live controls that are
 * redrawn after that state changes. Server calls run through Job.launch. A failure puts the
 * message into a local error string that the body shows, and a success hands the server's reply to
 * the caller's callback. Most saving sheets create one GUID key when the sheet opens and send it
 * with every save from that sheet.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace Norvirex;

/// <summary>
/// Stateless factory: each method builds a fresh sheet, and nothing is shared between sheets except
/// the AppModel passed in.
/// </summary>
static class LwSheets
{
  /// <summary>
  /// Asks whether a running case timer should keep going or be stopped at a time the user can
  /// correct; onDone runs after either choice completes.
  /// </summary>
  public static Control still(AppModel app, CaseTimer t, Action onClose, Action onDone)
  {
    // Falls back to the current moment when the start time can't be turned into epoch
    // milliseconds, so the elapsed clock then starts from zero.
    long? ms = G.epochMillis(t.startedAt);
    DateTimeOffset started = ms.HasValue ? DateTimeOffset.FromUnixTimeMilliseconds(ms.Value) : DateTimeOffset.Now;
    // Windows uses Windows zone IDs and other systems use IANA IDs, so the same zone needs a
    // different name on each platform.
    var tz = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Israel Standard Time" : "Asia/Jerusalem");
    string Time(DateTimeOffset d) => TimeZoneInfo.ConvertTime(d, tz).ToString("HH:mm");
    // Pre-fills the stop time with the current local time in that zone, as HH:mm; the field below
    // overwrites it as the user types.
    var at = Time(DateTimeOffset.Now);
    string? error = null;
    // Elapsed whole seconds, since a tick is 100 ns: a timer started 90 minutes ago gives
    // 54,000,000,000 ticks, which is 5400 seconds.
    var secs = MAmount.Make(LawWords.clock((DateTimeOffset.Now - started).Ticks / 10_000_000), 15.4, 700);
    // The builder reads the captured error variable, which is why each catch assigns error and
    // then calls Redraw.
    var errBox = new Live(() => error == null ? new Panel() : Ui.TV(error, 13.8, 400, W.c.critical));

    async Task stopAt()
    {
      try
      {
        // Sends the typed time as text after trimming; a time the server rejects arrives as an
        // exception and is shown in errBox.
        var r = await app.api.caseTimerStopAt(at.Trim());
        MCaseStore.shared.timer = r.timer;
        // Clears the app's case list after the timer result is stored in the shared store.
        app.cases = null;
        // When the reply carries a time entry, the toast reports the hours of the first entry;
        // otherwise it only says the clock stopped.
        app.toast(r.lcase?.time.FirstOrDefault() is { } tt
          ? Lw.fill("נרשמו {0} שעות", LawWords.hours(tt.hours))
          : I18n.t("השעון נעצר"));
        app.bump();
        onDone();
      }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; errBox.Redraw(); }
    }

    // Keeps the timer running; unlike stopAt, a failure is only toasted and onDone still runs, so
    // the sheet closes either way.
    async Task keep()
    {
      try
      {
        var c = await app.api.caseTimerKeep();
        // A null reply leaves the stored timer unchanged.
        if (c != null) MCaseStore.shared.timer = c;
      }
      catch (Exception e) { app.toast((e as ApiException)?.message ?? e.Message); }
      onDone();
    }

    var panel = Ui.VS(12, HorizontalAlignment.Stretch,
        Ui.Fill(Ui.Row(8, Ui.TV(t.clientName, 15.4, 400), Ui.Spring(8), secs)),
        Ui.TV(Lw.fill("השעון רץ מ-{0}. אם עצרתם קודם, אפשר לתקן את השעה.", Time(started), ""), 13.8, 400, W.c.inkMuted),
        Ui.Fill(Lw.field("עצרתי ב-", at, v => at = v, "10:30")),
        errBox)
      .With(v => v.Margin = new Thickness(0, 10, 0, 0));
    // Both buttons launch their task through Job.launch, so the click handler returns at once and
    // the result arrives later.
    return new MSheet(I18n.t("עדיין עובדים על התיק?"), onClose, Ui.Fill(panel), 440,
      actions: Ui.VS(9, HorizontalAlignment.Stretch,
        new MBtn("עצירה ותיקון השעה", MBtnKind.blue, onClick: () => Job.launch(stopAt), full: true),
        new MBtn("ממשיכים לעבוד", MBtnKind.ghost, onClick: () => Job.launch(keep), full: true)));
  }

  /// <summary>
  /// Logs hours worked on a case, with a date, a description and, when the firm has several
  /// lawyers, who did the work.
  /// </summary>
  public static Control hours(AppModel app, LegalCase x, Action onClose, Action<CaseReply> onDone)
  {
    // Made once per sheet, so pressing save again after an error sends the same key, while a newly
    // opened sheet sends a new one.
    var key = Guid.NewGuid().ToString();
    string hrs = "", desc = ""; LocalDate date = G.today(); string? error = null;
    var errBox = new Live(() => error == null ? new Panel() : Ui.TV(error, 13.8, 400, W.c.critical));

    // Who worked on it: offered only when the firm has more than one lawyer.
    var lawyers = new List<Lawyer>();
    string who = "";
    // Declared before it is assigned so the choice callback inside the builder can call Redraw on
    // the box itself.
    Live? whoBox = null;
    whoBox = new Live(() => lawyers.Count <= 1 ? new Panel() : Ui.VS(6, HorizontalAlignment.Stretch,
      Ui.T("מי עבד", 13.8, 400, W.c.inkMuted),
      Lw.choice(lawyers.Select(l => (l.id, l.name)).ToList(), who, w => { who = w; whoBox?.Redraw(); })));
    // A failed lawyer lookup is ignored and leaves the list empty, which hides the picker; the
    // default worker is the first lawyer's id, or empty when there is none.
    Job.launch(async () => { try { lawyers = await app.api.caseLawyers(); } catch { } who = lawyers.FirstOrDefault()?.id ?? ""; whoBox.Redraw(); });

    var body = Ui.VS(12, HorizontalAlignment.Stretch);
    body.Children.Add(Ui.TV(x.clientName + " · " + x.name, 13.8, 400, W.c.inkMuted));
    body.Children.Add(whoBox);
    body.Children.Add(Lw.two(Lw.field("שעות", hrs, v => hrs = v, "1.5", last: true, number: true),
      new MDateField("תאריך", date, onChange: d => date = d)));
    body.Children.Add(Ui.Fill(Lw.field("מה נעשה", desc, v => desc = v, "למשל: הכנת כתב תביעה", false)));
    // Shows the case's billing unit in minutes; the hours are sent as typed, and the server
    // applies the rounding the text describes.
    body.Children.Add(Ui.TV(Lw.fill("מעוגל למעלה ליחידת החיוב של התיק ({0} דקות).", x.unitMinutes.ToString(), ""), 13.2, 400, W.c.inkMuted));
    body.Children.Add(errBox);
    body.Margin = new Thickness(0, 10, 0, 0);

    void save() => Job.launch(async () =>
    {
      // Validation parses a separate invariant-culture copy, but the text itself is what gets
      // sent.
      string raw = G.amountText(hrs);
      // Requires a positive decimal with '.' as the separator: "1.5" passes, while "0", "-2" or an
      // empty field show the hours error.
      if (!(decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0)) { error = I18n.t("יש לכתוב כמה שעות"); errBox.Redraw(); return; }
      // Sends the worker's id only when there is a choice; with one lawyer or none, an empty
      // string goes in its place.
      try { var r = await app.api.caseTime(x.id, raw, date.toString(), desc.Trim(), key, lawyers.Count > 1 ? who : ""); app.toast("השעות נרשמו"); onDone(r); }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; errBox.Redraw(); }
    });

    return new MSheet(I18n.t("רישום שעות"), onClose, Ui.Fill(body), 440,
      actions: Ui.VS(9, HorizontalAlignment.Stretch,
        new MBtn("שמירה", MBtnKind.blue, onClick: save, full: true),
        new MBtn("ביטול", MBtnKind.ghost, onClick: onClose, full: true)));
  }

  /// <summary>
  /// Adds a court fee or another expense to a case, choosing whether the receipt is in the client's
  /// name or the firm's, and optionally attaching the voucher file.
  /// </summary>
  public static Control cost(AppModel app, LegalCase x, Action onClose, Action<CaseReply> onDone)
  {
    var key = Guid.NewGuid().ToString();
    // Starts on the "court" kind with the receipt in the client's name.
    string kind = "court", desc = "", amount = "", voucher = "";
    bool client = true;
    LocalDate date = G.today();
    string? file = null, error = null;
    // Both Lives are declared first so the callbacks built inside body can redraw body and the
    // buttons.
    Live? body = null, acts = null;

    void choosePick() => Job.launch(async () =>
    {
      var picked = await WinImport.pick([ "*.pdf", "*.png", "*.jpg", "*.jpeg" ]);
      // Cancelling the picker keeps any file chosen earlier instead of clearing it.
      file = picked.FirstOrDefault() ?? file;
      // The buttons are redrawn too, because clientProblem decides whether the add button is
      // enabled and it depends on the file.
      body?.Redraw(); acts?.Redraw();
    });

    // A receipt in the client's name needs the voucher file.
    bool clientProblem() => app.lawyersChecked & client && file == null;

    // When lawyersChecked is on, choosing a kind also resets the receipt owner: "courier" and
    // "appraiser" switch to the firm's name, and every other kind switches back to the client's.
    body = new Live(() => Ui.Fill(Ui.VS(12, HorizontalAlignment.Stretch,
      Lw.choice(LawWords.COSTS.Select(c => (c.Item1, I18n.t(c.Item2))).ToList(), kind, v => { kind = v; if (app.lawyersChecked) { bool inapp = v is "courier" or "appraiser"; client = !inapp; } body?.Redraw(); acts?.Redraw(); }),
      Ui.HS(8, new MBtn(file == null ? "קובץ השובר" : I18n.t("השובר צורף"), MBtnKind.grey, true, Icons.Plus, onClick: choosePick),
        file == null ? null : Ui.TV(Path.GetFileName(file), 13.2, 400, W.c.ink2, 1)),
      Ui.Fill(Lw.field("תיאור", desc, v => desc = v, "למשל: אגרת פתיחת תיק", false)),
      Lw.two(Lw.field("סכום *", amount, v => amount = v, number: true), new MDateField("תאריך", date, onChange: d => date = d)),
      Ui.Fill(Lw.field("מספר שובר", voucher, v => voucher = v, "")),
      Lw.choice(new[] { (true, I18n.t("ע״ש הלקוח · קבלה בלבד")), (false, x.patur ? I18n.t("ע״ש המשרד") : I18n.t("ע״ש המשרד · + מע״מ")) }, client, v => { client = v; body?.Redraw(); acts?.Redraw(); }),
      clientProblem() ? Ui.TV(I18n.t("לקבלה על שם הלקוח צריך את השובר: צילום או קובץ"), 13.8, 600, W.c.critical) : null,
      client
        ? Lw.note(I18n.t("ללא חשבונית מס וללא מע״מ"), I18n.t("יופרד משכר הטרחה ויוחזר בקבלה בלבד, או ישולם מהפיקדון."), Lw.PASS_BG, Lw.PASS_INK)
        : Lw.note(I18n.t("הוצאת משרד שמחויבת ללקוח"), I18n.t(x.patur
            ? "כשהקבלה המקורית על שם המשרד, ההוצאה מצטרפת לשכר הטרחה."
            : "כשהקבלה המקורית על שם המשרד, החיוב מצטרף לשכר הטרחה בחשבונית המס, עם מע״מ."), Lw.YEL_BG, Lw.YEL_INK),
      error == null ? null : Ui.TV(error, 13.8, 400, W.c.critical))
      .With(v => v.Margin = new Thickness(0, 10, 0, 0))));

    // The voucher is attached once the expense exists; the case is then fetched again.
    async Task<CaseReply> attach(CaseReply saved)
    {
      // Nothing to upload when no file was picked, or when the reply has no expense id to attach
      // it to.
      if (file == null || saved.expenseId.Length == 0) return saved;
      var bytes = await File.ReadAllBytesAsync(file);
      // Files over 20 MB (20,971,520 bytes) are not uploaded, and the reply from the save is
      // returned unchanged.
      if (bytes.Length > 20 * 1024 * 1024) return saved;
      await app.api.caseFileAdd(x.id, Path.GetFileName(file), Http.mimeOf(Path.GetFileName(file)), bytes, expense: saved.expenseId);
      // Fetches the case again so the reply passed to onDone includes the new attachment.
      return await app.api.lcase(x.id);
    }

    void save() => Job.launch(async () =>
    {
      // Same rule that sets the add button's disabled argument below; with it true, save does
      // nothing and the warning is already visible in the body.
      if (clientProblem()) return;
      string raw = G.amountText(amount);
      // Accepts only a positive invariant-culture decimal, and sends the text rather than the
      // parsed number.
      if (!(decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n) && n > 0))
      { error = I18n.t("יש לכתוב סכום"); body!.Redraw(); return; }
      try
      {
        // clientName is sent as a boolean: true means a client-name receipt with no VAT, and false
        // means a firm expense billed with the fee.
        var spent = await app.api.caseCost(x.id, JsonText.obj(
          ("kind", kind), ("description", desc.Trim()), ("amount", raw), ("spentOn", date.toString()),
          ("clientName", client), ("voucher", voucher.Trim()), ("key", key)));
        // An upload failure inside attach also lands in the catch, so the expense may already be
        // saved while the sheet shows an error.
        var fresh = await attach(spent);
        app.toast("נוסף לתיק");
        onDone(fresh);
      }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; body!.Redraw(); }
    });

    // Rebuilt whenever the kind, owner or file changes, so the disabled state follows
    // clientProblem.
    acts = new Live(() => Ui.VS(9, HorizontalAlignment.Stretch, new MBtn("הוספה", MBtnKind.blue, false, null, false, clientProblem(), full: true, onClick: save), new MBtn("ביטול", MBtnKind.ghost, onClick: onClose, full: true)));
    return new MSheet(I18n.t("אגרה או הוצאה בתיק"), onClose, body, 480, actions: acts);
  }

  /// A deposit into trust, or a payment, refund, fee or fee offset out of it.
  /// `kind0` and `prefill` let a caller open the sheet on a given kind, already filled in.
  public static Control trust(AppModel app, LegalCase x, bool deposit, Action onClose, Action<CaseReply> onDone, Action<CaseReply>? onCase = null, string kind0 = "", (string kind, string purpose, string amount, string party)? prefill = null)
  {
    // One key per sheet, reused on every save attempt from it.
    var key = Guid.NewGuid().ToString();
    // The kind comes from prefill first, then from kind0 when it is non-empty, and otherwise
    // defaults to "deposit" or "third" by direction.
    string kind = prefill?.kind ?? (kind0.Length > 0 ? kind0 : deposit ? "deposit" : "third");
    var lawyersChecked = app.lawyersChecked;
    // Purposes that currently hold a positive trust balance in this case, in LawWords.PURPOSES
    // order.
    var has = LawWords.PURPOSES.Select(p => p.Item1).Where(p => x.trustOf(p) > 0).ToList();
    // A withdrawal starts on the first purpose that holds money, or on "fees" when none does; a
    // deposit always starts on "fees".
    string purpose = prefill?.purpose ?? (!deposit ? has.FirstOrDefault() ?? "fees" : "fees");
    string amount = prefill?.amount ?? "", party = prefill?.party ?? "", reference = "";
    string? offAmt = null;
    bool notify = true;
    CaseFile? agreement = null;
    LocalDate date = G.today();
    string? error = null;
    Live? body = null, acts = null, warn = null;
    // The fee amount an offset can cover: unbilled plus waiting. With 4000 unbilled and 1000
    // waiting, due is 5000.
    decimal due = x.unbilled + x.waiting;

    // The categories the money can come out of: none for a deposit or when not checked,
    // only fees for a fee or an offset.
    List<string> cats() => (!lawyersChecked | deposit) ? new List<string>()
      : kind is "fee" or "offset" ? ["fees"]
      : has.Count > 0 ? has : ["fees"];
    // Returns the chosen purpose when it is allowed, or else the first allowed category. For a
    // "fee" withdrawal, cats() is ["fees"], so any other chosen purpose becomes "fees".
    string pick()
    {
      var c = cats();
      return !deposit && c.Count != 0 && !c.Contains(purpose) ? c[0] : purpose;
    }
    // With per-purpose tracking the balance is the picked purpose's share; without it, it is the
    // case's whole trust balance.
    decimal balance() => lawyersChecked ? x.trustOf(pick()) : x.trust;
    // Until the user types, the offset defaults to the smaller of balance and due, floored at
    // zero: balance 3000 with due 5000 gives 3000, and a negative due gives 0.
    string offsetText() => offAmt ?? Math.Max(0, Math.Min(balance(), due)).toPlainString();
    // Unparseable text counts as 0, which save then rejects as a missing offset amount.
    decimal offsetValue() => decimal.TryParse(G.amountText(offsetText()), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    // An agreement already on the case wins; otherwise the one uploaded in this sheet is used.
    CaseFile? agreementFile() => x.agreementFile ?? agreement;
    string saveLabel() => kind switch
    {
      "deposit" => "שמירת הפקדה",
      "third" => "שמירת העברה מנאמנות",
      "refund" => "שמירת החזר מנאמנות",
      "fee" => "רישום אגרה מתוך הפיקדון",
      _ => "קיזוז ופתיחת טיוטת מס-קבלה",
    };
    // Returns a new Live on each call; the body makes one per redraw so that typing an offset
    // amount redraws only this note.
    Live warnBox() => new Live(() =>
    {
      decimal amt = offsetValue();
      // An amount of at least due promises a full tax-invoice-receipt draft, and a smaller one a
      // draft against the issued demand. The remaining balance is floored at zero: balance 3000
      // with amount 2000 shows 1000.
      return Lw.note(Lw.fill(amt >= due ? "תיפתח טיוטת חשבונית מס - קבלה על {0}" : "תיפתח טיוטה על {0}, על הדרישה שהופקה", Lw.money(amt)), Lw.fill("שכר הטרחה יירשם כהכנסה ויקוזז מהפיקדון. נשאר בפיקדון: {0}.", Lw.money(Math.Max(0, balance() - amt))), Lw.YEL_BG, Lw.YEL_INK);
    });

    // Uploads the signed fee agreement to the case and refreshes the case.
    void attach() => Job.launch(async () =>
    {
      var picked = await WinImport.pick(["*.pdf", "*.png", "*.jpg", "*.jpeg"]);
      var f = picked.FirstOrDefault();
      if (f == null) return;
      var bytes = await File.ReadAllBytesAsync(f);
      // Files above 20 MB are refused with an error before anything is sent.
      if (bytes.Length > 20 * 1024 * 1024) { error = I18n.t("הקובץ גדול מ-20MB"); body?.Redraw(); return; }
      try
      {
        agreement = await app.api.caseFileAdd(x.id, Path.GetFileName(f), Http.mimeOf(Path.GetFileName(f)), bytes, role: "agreement");
        // A failed refresh of the case is ignored, since the upload itself has already succeeded
        // and is recorded in agreement.
        try { if (onCase != null) onCase(await app.api.lcase(x.id)); } catch { }
        app.toast("הקובץ צורף");
      }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; }
      // Redraws on success and on failure alike, so either the ✓ row or the error appears.
      body?.Redraw();
    });

    body = new Live(() =>
    {
      var panel = Ui.VS(12, HorizontalAlignment.Stretch);
      if (!deposit)
      {
        // Switching kind clears any typed offset so its default is recomputed, and redraws the
        // buttons because the save label depends on the kind. The offset kind is offered only when
        // lawyersChecked is on.
        panel.Children.Add(Lw.choice(new[] { ("third", I18n.t("העברה לצד ג׳")), ("refund", I18n.t("החזר ללקוח")), ("fee", I18n.t("אגרה / הוצאה")) }.Concat(lawyersChecked ? [("offset", I18n.t("קיזוז שכר טרחה"))] : new (string, string)[0]).ToList(), kind, k => { kind = k; offAmt = null; body?.Redraw(); acts?.Redraw(); }));
      }
      // Only a deposit with per-purpose tracking asks what the money is for; withdrawals take it
      // from the source picker below.
      if (deposit & lawyersChecked) { panel.Children.Add(Ui.T("הכסף הוא בשביל", 13.8, 400, W.c.inkMuted)); panel.Children.Add(Lw.choice(LawWords.PURPOSES.Select(p => (p.Item1, I18n.t(p.Item2))).ToList(), purpose, v => { purpose = v; body?.Redraw(); })); }
      var c = cats();
      // Without per-purpose tracking the total balance is shown; with one allowed category, that
      // category and its balance are shown as fixed; with several, a picker and the selected
      // balance are shown.
      if (!lawyersChecked) panel.Children.Add(Ui.TV(Lw.fill("יתרה בנאמנות: {0}", Lw.money(x.trust)), 13.8, 400, W.c.inkMuted));
      else if (c.Count == 1) panel.Children.Add(Ui.Fill(Ui.Row(8, Ui.TV(Lw.fill("מתוך: {0}", I18n.t(LawWords.purposeName(c[0]))), 15.4, 400), Ui.Spring(8), MAmount.Make(Lw.money(x.trustOf(c[0])), 15.4, 700))));
      else if (c.Count > 1)
      {
        panel.Children.Add(Ui.T("מתוך", 13.8, 400, W.c.inkMuted));
        // The picker is seeded with pick() rather than purpose, so a purpose that is no longer
        // allowed shows its replacement as selected.
        panel.Children.Add(Lw.choice(c.Select(p => (p, I18n.t(LawWords.purposeName(p)))).ToList(), pick(), v => { purpose = v; body?.Redraw(); }));
        panel.Children.Add(Ui.TV(Lw.fill("יתרה: {0}", Lw.money(balance())), 13.8, 400, W.c.inkMuted));
      }

      // The offset form has no party, date or reference fields; it needs an amount, the signed
      // agreement and the notify switch.
      if (kind == "offset")
      {
        panel.Children.Add(Ui.Fill(Ui.Row(8, Ui.T("שכר הטרחה לחיוב", 15.4, 400), Ui.Spring(8), MAmount.Make(G.money(due, "ILS"), 15.4, 700))));
        // The field shows offsetText(), so it starts on the computed default until the user edits
        // it.
        panel.Children.Add(Ui.Fill(Lw.field("סכום לקיזוז *", offsetText(), t => { offAmt = t; warn?.Redraw(); }, number: true)));
        panel.Children.Add(Ui.T("הסכם שכר הטרחה החתום", 13.8, 400, W.c.inkMuted));
        var agFile = agreementFile();
        if (agFile != null)
          panel.Children.Add(Ui.Fill(Ui.Row(8, Ui.TV(agFile.name, 14.3, 400), Ui.Spring(8), Ui.TV("✓", 14.3, 700, W.c.good))));
        else
          panel.Children.Add(new MBtn("צירוף ההסכם החתום", MBtnKind.grey, true, onClick: attach).With(b => b.HorizontalAlignment = HorizontalAlignment.Left));
        panel.Children.Add(Lw.switchRow(I18n.t("שליחת פירוט הקיזוז ללקוח"), notify, true, n => { notify = n; }));

        // warn is reassigned on every body redraw, so the amount field always redraws the note
        // that is currently on screen.
        warn = warnBox();
        panel.Children.Add(warn);
      }
      else
      {
        // The label of the free-text field depends on the kind: who paid for a deposit, the payee
        // for a transfer, the recipient for a refund, and the fee or expense itself for "fee".
        string pLabel = kind switch { "deposit" => "ממי", "third" => "לפקודת", "refund" => "החזר ל", _ => "האגרה או ההוצאה" };
        panel.Children.Add(Lw.two(Lw.field("סכום *", amount, v => amount = v, number: true), new MDateField("תאריך", date, onChange: d => date = d)));
        panel.Children.Add(Ui.Fill(Lw.field(pLabel, party, v => party = v, last: false)));
        panel.Children.Add(Ui.Fill(Lw.field("אסמכתא", reference, v => reference = v, last: true)));
        if (deposit & lawyersChecked)
          panel.Children.Add(Ui.T("אפשר לקזז שכר טרחה רק מכסף לשכר טרחה ולהוצאות.", 13.2, 400, W.c.inkMuted));

        // Every withdrawal kind except offset shows the note that it is recorded as a trust
        // withdrawal only.
        if (!deposit) panel.Children.Add(Ui.Fill(new Border { Child = Ui.T("תירשם משיכת פיקדון, בלי השפעה על הכנסות המשרד או על המע״מ.", 13.2, 400, Lw.TRUST_INK), Padding = new Thickness(10), CornerRadius = new CornerRadius(10), Background = Lw.TRUST_BG }));
      }

      if (error != null) panel.Children.Add(Ui.TV(error, 13.8, 400, W.c.critical));
      return Ui.Fill(panel.With(v => v.Margin = new Thickness(0, 10, 0, 0)));
    });

    async Task save()
    {
      bool offset = kind == "offset";
      // Computed for every kind, but used only when offsetting.
      decimal n = offsetValue();
      if (offset)
      {
        // Offset checks run in this order: agreement present, amount positive, amount within the
        // balance, amount within due. The first one that fails sets the error and stops the save.
        if (agreementFile() == null) { error = I18n.t("לקיזוז מהפיקדון צריך לצרף את הסכם שכר הטרחה החתום"); body!.Redraw(); return; }
        if (n <= 0) { error = I18n.t("יש לכתוב סכום לקיזוז"); body!.Redraw(); return; }
        if (n > balance()) { error = Lw.fill("בכסף לשכר טרחה ולהוצאות {0} בלבד", Lw.money(balance())); body!.Redraw(); return; }
        if (n > due) { error = Lw.fill("שכר הטרחה לחיוב {0}", Lw.money(due)); body!.Redraw(); return; }
      }
      string raw = G.amountText(amount);
      // Non-offset kinds need a positive invariant-culture decimal in the amount field; offsets
      // skip this check because they use offsetValue instead.
      if (!offset && !(decimal.TryParse(raw, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var n2) && n2 > 0)) { error = I18n.t("יש לכתוב סכום"); body!.Redraw(); return; }
      // For a fee the name goes in the note, not as a party.
      string byParty = (kind == "fee" ? "" : party).Trim(), byNote = (kind == "fee" ? party : "").Trim();
      try
      {
        // An offset equal to due omits the amount, so only a partial offset sends a number.
        // Per-purpose tracking adds the picked purpose to the request.
        JObj request = offset
          ? (n == due ? JsonText.obj(("kind", "offset"), ("notify", notify), ("key", key)) : JsonText.obj(("kind", "offset"), ("amount", n.toPlainString()), ("notify", notify), ("key", key)))
          : lawyersChecked
              ? JsonText.obj(("kind", kind), ("amount", raw), ("movedOn", date.toString()), ("party", byParty), ("note", byNote), ("reference", reference.Trim()), ("key", key), ("purpose", pick()))
              : JsonText.obj(("kind", kind), ("amount", raw), ("movedOn", date.toString()), ("party", byParty), ("note", byNote), ("reference", reference.Trim()), ("key", key));
        var r = await app.api.caseTrust(x.id, request);
        // A notify error takes priority in the toast. Otherwise, a reply with no documents reports
        // a plain trust entry, and one with documents reports a ready draft, plus a note when the
        // breakdown was sent to the client.
        app.toast(r.notifyError.Length > 0 ? r.notifyError : r.docs.Count == 0 ? I18n.t("נרשם בפיקדון") : I18n.t("הטיוטה מוכנה להפקה") + (r.notified.Length > 0 ? " · " + I18n.t("פירוט הקיזוז נשלח ללקוח") : ""));
        // Bumps the app only when the server opened documents.
        if (r.docs.Count > 0) app.bump();
        onDone(r);
      }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; body!.Redraw(); }
    }

    acts = new Live(() => Ui.VS(9, HorizontalAlignment.Stretch,
      new MBtn(saveLabel(), MBtnKind.blue, onClick: () => Job.launch(save), full: true),
      new MBtn("ביטול", MBtnKind.ghost, onClick: onClose, full: true)));

    // The title follows direction and kind at build time; it is not rebuilt when the kind changes
    // later.
    return new MSheet(I18n.t(deposit ? "קבלת פיקדון" : kind == "offset" ? "קיזוז שכר טרחה" : "משיכה או העברה מנאמנות"), onClose, body, 480, actions: acts);
  }

  /// <summary>
  /// Shows one trust movement and, when allowed, reverses it by adding an opposite line. onDoc
  /// opens the document linked to an offset or costs line.
  /// </summary>
  public static Control line(AppModel app, LegalCase x, CaseMove m, Action onClose, Action<CaseReply> onDone, Action<string> onDoc)
  {
    // A "reverse" row records the undoing of another movement and cannot itself be undone.
    bool undo = m.kind == "reverse";
    // Reversal needs the documents.draft permission and an active case. The row must not already
    // be reversed, must not be a reversal, must not be an offset or costs row (those are undone
    // through their documents), and must not be settled.
    bool canUndo = app.can("documents.draft") && x.active && !undo && !m.reversed && m.kind != "offset" && m.kind != "costs" && !m.settled; string why = "";
    string? error = null;
    Live? body = null;

    // The deposit confirmation, saved as a PDF.
    async Task ack()
    {
      try
      {
        var doc = await app.api.caseTrustAck(m.id);
        // A null reply means the movement wasn't found, which is shown as an error instead of
        // saving an empty file.
        if (doc == null) { error = I18n.t("התנועה לא נמצאה"); body!.Redraw(); return; }
        await WinFiles.save(doc, I18n.t("אישור הפקדה") + ".pdf");
      }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; body!.Redraw(); }
    }

    body = new Live(() =>
    {
      var panel = Ui.VS(10, HorizontalAlignment.Stretch);
      // A reversal is labelled by the kind it undoes, falling back to a generic word. Any other
      // row uses its own kind's label, or the raw kind when it has none, followed by the party, or
      // the note when the party is empty.
      string label = undo
        ? I18n.t(LawWords.TRUST_UNDO.GetValueOrDefault(m.reversesKind, "ביטול"))
        : I18n.t(LawWords.TRUST.GetValueOrDefault(m.kind, m.kind)) + (new[] { m.party, m.note }.FirstOrDefault(t => t.Length > 0) is { } who ? " · " + who : "");
      // The left-to-right mark keeps the sign beside the number inside right-to-left text; a
      // positive dir shows "+" and any other dir shows "-".
      panel.Children.Add(Ui.Fill(Ui.Row(8, Ui.TV(label, 15.4, 400), Ui.Spring(8), MAmount.Make("\u200E" + (m.dir > 0 ? "+" : "-") + Lw.money(m.amount), 15.4, 700))));
      panel.Children.Add(Ui.TV(string.Join(" · ", new[] { G.heDate(m.date), m.reference.Length == 0 ? "" : Lw.fill("אסמכתא {0}", m.reference, "") }.Where(t => t.Length > 0)), 13.2, 400, W.c.inkMuted));
      // The confirmation link is offered only for deposits that have not been reversed.
      Control? receipt = m.kind == "deposit" && !m.reversed
        ? Ui.Button(Ui.T("אישור הפקדה", 14.3, 600, W.c.seriesInk).With(t => t.TextDecorations = TextDecorations.Underline), () => Job.launch(ack))
        : null;
      panel.Children.Add(Ui.Fill(Ui.Row(8, Ui.T(LawWords.purposeName(m.purpose), 15.4, 400, W.c.ink2), Ui.Spring(8), receipt)));
      // For a reversal, names the original kind and shows its date, and then the reason, which is
      // stored in the note.
      if (undo) panel.Children.Add(Ui.TV(Lw.fill(LawWords.TRUST_OF.GetValueOrDefault(m.reversesKind, ""), G.heDate(m.reversesDate)), 13.2, 400, W.c.inkMuted));
      if (undo) panel.Children.Add(Ui.TV(I18n.t("סיבת הביטול") + ": " + m.note, 13.2, 400, W.c.ink2));
      if (m.reversed) panel.Children.Add(Ui.T("התנועה בוטלה ברישום נגדי. שתי השורות נשארות בספר הפיקדונות.", 13.2, 400, W.c.inkMuted));
      if (m.kind == "offset") panel.Children.Add(Ui.T("קיזוז מבטלים עם הטיוטה שלו, ואחרי ההפקה בחשבונית זיכוי.", 13.2, 400, W.c.inkMuted));
      if (m.kind == "costs") panel.Children.Add(Ui.T("החזר הוצאות מבטלים עם הקבלה שלו.", 13.2, 400, W.c.inkMuted));
      if (m.kind == "deposit" && m.settled) panel.Children.Add(Ui.T("ההפקדה בהתחשבנות הפיצויים, ואי אפשר לבטל אותה.", 13.2, 400, W.c.inkMuted));
      if (canUndo)
      {
        panel.Children.Add(Ui.Fill(Lw.field("סיבת הביטול *", why, t => why = t, last: false)));
        // Shows the opposite sign of the original, since the new line cancels it: a deposit of
        // +500 is reversed by -500.
        panel.Children.Add(Ui.TV(Lw.fill("תיווסף שורה נגדית של {0}. שתי השורות נשארות בספר הפיקדונות.", "\u200E" + (m.dir > 0 ? "-" : "+") + Lw.money(m.amount) + "\u200E"), 13.2, 400, W.c.inkMuted));
      }
      if (error != null) panel.Children.Add(Ui.TV(error, 13.8, 400, W.c.critical));
      return Ui.Fill(panel.With(v => v.Margin = new Thickness(0, 10, 0, 0)));
    });

    async Task undoIt()
    {
      string reason = why.Trim();
      // An empty or whitespace-only reason stops the reversal before any server call.
      if (reason.Length == 0) { error = I18n.t("יש לכתוב את סיבת הביטול"); body!.Redraw(); return; }
      try { var r = await app.api.caseTrustReverse(m.id, reason); app.toast("נוספה שורה נגדית"); onDone(r); }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; body!.Redraw(); }
    }

    // Null entries leave out the buttons that do not apply; the document button needs an offset or
    // costs row with a non-empty docId.
    var actions = Ui.VS(9, HorizontalAlignment.Stretch,
      canUndo ? new MBtn("ביטול ברישום נגדי", MBtnKind.danger, onClick: () => Job.launch(undoIt), full: true) : null,
      (m.kind is "offset" or "costs") && m.docId.Length > 0 ? new MBtn("פתיחת המסמך", MBtnKind.ghost, onClick: () => onDoc(m.docId), full: true) : null,
      new MBtn("סגירה", MBtnKind.ghost, onClick: onClose, full: true));
    return new MSheet(I18n.t("תנועת פיקדון"), onClose, body, 480, actions: actions);
  }

  /// <summary>
  /// Shows a compensation settlement: the pending figures or the last completed one, a step that
  /// opens the drafts and report, and hooks to record the transfer or open the report.
  /// </summary>
  public static Control settle(AppModel app, LegalCase x, Action onClose, Action<CaseReply> onDone, Action<CaseReply> onCase, Action<string> onTransfer, Action<string> onReport)
  {
    // pending selects the live figures in s; otherwise l, the last completed settlement, may be
    // null.
    var s = x.settle; bool pending = s.pending; var l = s.last;
    CaseFile? agreement = null; string? error = null; bool busy = false;
    Live? body = null;

    // A pending settlement shows the current figures; a done one shows what was settled.
    decimal figure(Func<CaseSettle, decimal> now, Func<CaseSettled, decimal> was) => pending ? now(s) : l != null ? was(l) : 0;

    body = new Live(() =>
    {
      var fileRow = x.agreementFile ?? agreement;
      // VAT is left out for an exempt case, and the costs line is shown only when it is positive;
      // every deduction gets a leading left-to-right mark and a minus sign.
      var panel = Ui.VS(11, HorizontalAlignment.Stretch,
        LwSheets.amountRow(I18n.t("פיצויים שהתקבלו לנאמנות"), Lw.money(figure(a => a.compensation, b => b.compensation)), false),
        LwSheets.amountRow(pending && s.minUsed ? I18n.t("שכר טרחה (המינימום לפי ההסכם)") : Lw.fill("שכר טרחה ({0}%)", LawWords.hours(figure(a => a.percent, b => b.percent))), "\u200E-" + Lw.money(figure(a => a.fee, b => b.fee)), false),
        x.patur ? null : LwSheets.amountRow(Lw.fill("מע״מ ({0}%)", LawWords.hours(s.vatRate)), "\u200E-" + Lw.money(figure(a => a.vat, b => b.vat)), false),
        figure(a => a.costs, b => b.costs) > 0 ? LwSheets.amountRow(I18n.t("החזר אגרות והוצאות"), "\u200E-" + Lw.money(figure(a => a.costs, b => b.costs)), false) : null,
        MRowLine.Make(),
        LwSheets.amountRow(I18n.t("להעברה ללקוח"), Lw.money(figure(a => a.toClient, b => b.toClient)), true));
      if (!pending && l != null) panel.Children.Add(Ui.TV(Lw.fill("הטיוטות נפתחו ב-{0}", G.heDate(l.date)), 13.2, 400, W.c.inkMuted));
      // A negative amount to the client means the compensation does not cover the deductions, and
      // a warning is shown.
      if (pending && s.toClient < 0) panel.Children.Add(Lw.note("", I18n.t("הפיצויים אינם מכסים את שכר הטרחה, המע״מ וההוצאות"), Lw.YEL_BG, Lw.YEL_INK));

      if (pending)
      {
        panel.Children.Add(Ui.T("הסכם שכר הטרחה החתום", 13.8, 400, W.c.inkMuted));
        if (fileRow != null) panel.Children.Add(Ui.Fill(Ui.Row(8, Ui.TV(fileRow.name, 14.3, 400), Ui.Spring(8), Ui.TV("✓", 14.3, 700, W.c.good))));
        else panel.Children.Add(new MBtn("צירוף ההסכם החתום", MBtnKind.grey, true, onClick: attach).With(b => b.HorizontalAlignment = HorizontalAlignment.Left));
      }
      if (error != null) panel.Children.Add(Ui.TV(error, 13.8, 400, W.c.critical));
      return Ui.Fill(panel.With(v => v.Margin = new Thickness(0, 10, 0, 0)));
    });

    // Uploads the signed fee agreement to the case and refreshes the case.
    void attach() => Job.launch(async () =>
    {
      // Same upload flow as in the trust sheet: a cancelled pick does nothing, and a file over 20
      // MB is refused.
      var picked = await WinImport.pick(["*.pdf", "*.png", "*.jpg", "*.jpeg"]);
      var f = picked.FirstOrDefault();
      if (f == null) return;
      var bytes = await File.ReadAllBytesAsync(f);
      if (bytes.Length > 20 * 1024 * 1024) { error = I18n.t("הקובץ גדול מ-20MB"); body!.Redraw(); return; }
      try
      {
        agreement = await app.api.caseFileAdd(x.id, Path.GetFileName(f), Http.mimeOf(Path.GetFileName(f)), bytes, role: "agreement");
        // onCase gets the refreshed case; a failed refresh is ignored because the upload already
        // succeeded.
        try { onCase(await app.api.lcase(x.id)); } catch { }
        app.toast("הקובץ צורף");
      }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; }
      body!.Redraw();
    });

    async Task confirm()
    {
      // busy blocks a second confirm while the first is still waiting, and finally clears it
      // whether the call fails or not.
      if (busy) return;
      // The signed agreement, either on the case or uploaded here, must exist before settling.
      if (x.agreementFile == null && agreement == null) { error = I18n.t("לקיזוז מהפיקדון צריך לצרף את הסכם שכר הטרחה החתום"); body!.Redraw(); return; }
      busy = true;
      // A non-empty report error replaces the success toast, but the drafts still count as done
      // and onDone still runs.
      try { var r = await app.api.caseSettle(x.id); app.toast(r.reportError.Length == 0 ? I18n.t("הטיוטות ודו״ח ההתחשבנות מוכנים") : r.reportError); app.bump(); onDone(r); }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; body!.Redraw(); }
      finally { busy = false; }
    }

    // While pending, the main button opens the drafts; afterwards it opens the saved report, and
    // only when a report id exists. The transfer button appears whenever s.transfer is positive
    // and passes the amount as plain text.
    var actions = Ui.VS(9, HorizontalAlignment.Stretch,
      pending
        ? new MBtn("פתיחת הטיוטות ודו״ח התחשבנות", MBtnKind.blue, onClick: () => Job.launch(confirm), full: true)
        : l != null && l.reportFileId.Length > 0 ? new MBtn("פתיחת דו״ח ההתחשבנות", MBtnKind.blue, onClick: () => onReport(l.reportFileId), full: true) : null,
      s.transfer > 0 ? new MBtn("רישום ההעברה ללקוח", MBtnKind.ghost, onClick: () => onTransfer(s.transfer.toPlainString()), full: true) : null,
      new MBtn(pending ? "ביטול" : "סגירה", MBtnKind.ghost, onClick: onClose, full: true));
    return new MSheet(I18n.t("התחשבנות פיצויים"), onClose, body, 480, actions: actions);
  }

  // Label/value row for the settlement breakdown; the value is an amount.
  internal static Control amountRow(string t, string v, bool strong) => Ui.Fill(Ui.Row(8,
    Ui.TV(t, strong ? 15.4 : 15.4, strong ? 650 : 400),
    Ui.Spring(8),
    MAmount.Make(v, strong ? 17 : 15.4, strong ? 800 : 700)));

  /// A private link to the client's page on the case, with a message to send by
  /// WhatsApp when the client has a phone, or to copy.
  public static Control page(AppModel app, LegalCase x, Action onClose, Action<CaseReply> onChanged)
  {
    // url is known only after build() returns; a link that already exists shows its expiry but not
    // its address.
    string? url = null, error = null;
    // fresh is true when the case has no link expiry, meaning a new link has to be made, and
    // build() runs right away.
    string until = x.linkUntil; bool fresh = x.linkUntil.isBlank();
    Live? body = null, acts = null;
    // Stays empty until the client lookup finishes; an empty phone hides the WhatsApp button.
    string phone = "";

    body = new Live(() =>
    {
      var panel = Ui.VS(10, HorizontalAlignment.Stretch,
        Ui.T("קישור פרטי, בלי כניסה: שכר הטרחה בנפרד מהחזר האגרות, והמסמכים של התיק.", 13.8, 400, W.c.inkMuted));
      // An error replaces both the link and the loading indicator; the loader shows only while a
      // new link is being made.
      if (error != null) panel.Children.Add(Ui.TV(error, 13.8, 400, W.c.critical));
      else if (url != null)
        panel.Children.Add(Ui.Fill(new Border { Child = Ui.TV(url, 13.8, 400).With(t => t.FlowDirection = FlowDirection.LeftToRight), Padding = new Thickness(12), CornerRadius = new CornerRadius(7), BorderBrush = W.c.border, BorderThickness = new Thickness(1) }));
      else if (fresh) panel.Children.Add(MLoading.Make());
      if (!until.isBlank())
        panel.Children.Add(Ui.Fill(Ui.Row(8, Ui.TV(Lw.fill("בתוקף עד {0}", G.heDate(until)), 13.8, 600, W.c.good), Ui.Spring(8), Ui.TV(I18n.t("נסגר כשהתיק נסגר"), 13.8, 400, W.c.inkMuted))));
      if (url != null)
      {
        panel.Children.Add(Ui.T("ההודעה", 13.2, 400, W.c.inkMuted));
        panel.Children.Add(Ui.Fill(new Border { Child = Ui.TV(LwSheets.pageText(x, url, app.business?.name ?? ""), 14.3, 400), Padding = new Thickness(12), CornerRadius = new CornerRadius(12, 12, 3, 12), Background = Lw.BUBBLE, BoxShadow = BoxShadows.Parse("0 1 3 0 #1A000000") }));
      }
      else if (!fresh) panel.Children.Add(Ui.T("את הקישור הזה כבר שלחת. קישור חדש מבטל אותו.", 13.8, 400, W.c.inkMuted));
      return Ui.Fill(panel.With(v => v.Margin = new Thickness(0, 10, 0, 0)));
    });

    void build() => Job.launch(async () =>
    {
      try
      {
        var l = await app.api.caseLinkUntil(x.id);
        // The reply pairs the link with its expiry date.
        url = l.Item1; until = l.Item2;
        // Passes the refreshed case to onChanged and ignores a failed refresh, since the link
        // itself was already made.
        try { onChanged(await app.api.lcase(x.id)); } catch { }
      }
      catch (Exception e) { error = (e as ApiException)?.message ?? e.Message; }
      // Both the body and the buttons depend on url, so both are redrawn.
      body!.Redraw(); acts?.Redraw();
    });

    // Uses the cached client when there is one and fetches it otherwise; a missing client or phone
    // leaves phone empty.
    Job.launch(async () => { var c = app.api.cachedClient(x.clientId) ?? await app.api.clientOrNull(x.clientId); phone = LwSheets.waPhone(c?.phone ?? ""); acts?.Redraw(); });
    if (fresh) build();

    async Task Copy()
    {
      var cb = WinFiles.top?.Clipboard;
      // With no window clipboard nothing is copied, though the toast still shows.
      if (cb != null) await cb.SetTextAsync(url!);
      app.toast("הועתק");
    }

    async Task revoke()
    {
      // Revoking closes the sheet only on success; on failure the toast shows the API message, or
      // nothing when the error is not an ApiException.
      try { var r = await app.api.caseLinksOff(x.id); onChanged(r); onClose(); app.toast("הקישור בוטל"); }
      catch (Exception e) { app.toast((e as ApiException)?.message ?? ""); }
    }

    // With no url, only "new link" (when a link exists) and "cancel link" are offered. Once a url
    // exists, WhatsApp (when there is a phone) and copy are offered; copy is the main button when
    // there is no phone.
    acts = new Live(() => Ui.VS(9, HorizontalAlignment.Stretch,
      url == null || phone.Length == 0 ? null : new MBtn("וואטסאפ", MBtnKind.blue, onClick: () => app.app.platform.open(new Uri("https://wa.me/" + phone + "?text=" + Uri.EscapeDataString(LwSheets.pageText(x, url!, app.business?.name ?? "")))), full: true),
      url == null ? null : new MBtn("העתקה", phone.Length > 0 ? MBtnKind.ghost : MBtnKind.blue, onClick: () => Job.launch(Copy), full: true),
      url != null || fresh ? null : new MBtn("קישור חדש", MBtnKind.blue, onClick: () => { fresh = true; body!.Redraw(); acts?.Redraw(); build(); }, full: true),
      url == null && fresh ? null : new MBtn("ביטול הקישור", MBtnKind.ghost, onClick: () => Job.launch(revoke), full: true)));

    return new MSheet(I18n.t("דף ללקוח"), onClose, body, 440, actions: acts);
  }

  static string pageText(LegalCase x, string url, string firm)
  {
    // An empty firm name adds no suffix. A name that already starts with the word for office gets
    // only the preposition, and any other name gets the preposition and that word before it.
    string f = firm.Trim(), on = f.Length == 0 ? "" : f.StartsWith("משרד") ? " ב" + f : " במשרד " + f;
    return $"שלום {x.clientName.Trim()}, זה הקישור לדף שלך{on}: {url}";
  }

  // WhatsApp's link takes the client's international number without the "+".
  static string waPhone(string raw)
  {
    // Keeps only the digits, so spaces, dashes and a leading "+" are dropped.
    string d = new string(raw.Where(char.IsDigit).ToArray());
    // A leading trunk 0 becomes Israel's country code 972: "050-123-4567" gives "0501234567" and
    // then "972501234567".
    if (d.StartsWith('0')) d = "972" + d.Substring(1);
    // Results shorter than 11 digits are treated as no phone: "123" gives an empty string, which
    // hides the WhatsApp button.
    return d.Length < 11 ? "" : d;
  }
}
