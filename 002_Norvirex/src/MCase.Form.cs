/*
 * Builds the form for creating or editing a legal case: it fills a CaseInput either empty or from
 * the case held in MCaseStore.shared.edit, lets the user set the client, the opposing party and
 * the fee arrangement, and sends a cleaned copy to the API. Every field callback writes straight
 * into input, and layout changes call body.Redraw, which reruns build from that input. Clients and
 * lawyers load once the control is attached to the visual tree. Edits to the opposing party or the
 * client start a debounced conflict check that redraws only the conflicts box. save validates
 * through missing, then creates or updates the case and navigates to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;

namespace Norvirex;

public sealed class MCaseForm : Decorator {
    private readonly AppModel app; private readonly MRouter router; private readonly Live body;
    private VList<Client> clients = VList<Client>.Empty;
    private List<Lawyer> lawyers = new();
    private readonly CaseInput input = new();
    /// <summary>
    /// locked holds the ids of the existing case's steps whose state is neither "future" nor
    /// "ready"; milestoneRow disables the milestones carrying those ids.
    /// </summary>
    private readonly LegalCase? baseCase; private readonly HashSet<string> locked = new();
    private List<CaseConflict> conflicts = new();
    private readonly Live conflictsBox;
    private DispatcherTimer? conflictTimer;
    /// <summary>
    /// busy is passed to the save button while a request runs; addingRate swaps the "+ lawyer"
    /// button for a picker of lawyers who have no rate row yet.
    /// </summary>
    private string? error; private bool busy, addingRate;
    /// <summary>
    /// True only when a business is loaded and its entityType is "osek_patur"; it hides the fee
    /// document choice and the note that amounts are before VAT.
    /// </summary>
    private bool patur { get => app.business?.entityType == "osek_patur"; }
    public MCaseForm(string id, Guid tab) {
        app = AppModel.instance; router = MRouter.shared;
        // The stored edit case is used only when its id matches a non-empty id; otherwise the form
        // starts from a fresh CaseInput, even if the store holds some other case.
        if (MCaseStore.shared.edit is { } existing && existing.id == id && id.Length > 0) {
            baseCase = existing; input = CaseInput.of(existing);
            conflicts = existing.conflicts.ToList();
            foreach (var s in existing.steps.Where(s => s.state != "future" && s.state != "ready")) locked.Add(s.id);
        }
        // Redrawn on its own by checkSoon, so a conflict result does not rebuild the whole form;
        // with no conflicts it shows an empty panel.
        conflictsBox = new Live(() => conflicts.Count == 0 ? new Panel()
            : Lw.note(I18n.t("ניגוד עניינים אפשרי"), string.Join("\n", conflicts.Select(c => c.text())), Lw.YEL_BG, Lw.YEL_INK));
        body = new Live(build);
        Child = MPage.Make(baseCase == null ? "תיק חדש" : "עריכת התיק", tab, body);
    }
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e) {
        base.OnAttachedToVisualTree(e);
        // A failed load is swallowed and the list keeps its previous value, which is empty on the
        // first attach, so the form still opens.
        Job.launch(async () => {
            try { clients = await app.api.clients(); } catch { }
            try { lawyers = await app.api.caseLawyers(); } catch { }
            // With several lawyers and no per-lawyer rates yet, the single rate is moved into one
            // row for the first lawyer, which switches the hourly section into per-lawyer mode.
            if (lawyers.Count > 1 && input.rates == null)
                input.rates = new List<CaseRate> { new() { userId = lawyers[0].id, name = lawyers[0].name, rate = input.rate } };
            body.Redraw();
        });
    }

    /// <summary>
    /// Cleans the text with G.amountText and parses it with the invariant culture, so "." is the
    /// decimal point; "0", negatives and unparsable text all count as missing.
    /// </summary>
    private static bool pos(string s) => decimal.TryParse(G.amountText(s), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0;
    /// <summary>
    /// Returns the first missing-field message as an untranslated key, or null when the input may
    /// be saved; fee kinds other than the four listed pass with only a name and a client.
    /// </summary>
    private string? missing() {
        if (input.name.Trim().Length == 0) return "יש לכתוב את שם התיק";
        if (input.clientId.Length == 0) return "יש לבחור לקוח";
        switch (input.feeKind) {
        case "hourly":
            // With a per-lawyer rates list, it must be non-empty and every row positive, and
            // input.rate is not checked; without the list, input.rate alone must be positive.
            if (input.rates is { } rs ? (rs.Count == 0 || rs.Any(r => !pos(r.rate))) : !pos(input.rate)) return "יש לכתוב תעריף לשעה";
            break;
        case "retainer":
            if (!pos(input.retainerAmount)) return "יש לכתוב את הסכום בחודש";
            if (!pos(input.retainerHours)) return "יש לכתוב כמה שעות בבנק בחודש";
            break;
        case "milestones":
            if (!pos(input.totalFee)) return "יש לכתוב את שכר הטרחה הכולל";
            // Each milestone needs a non-blank title and at least one of amount or percent above
            // zero; their sum against the total fee is not checked here.
            if (input.milestones.Any(m => m.title.Trim().Length == 0 || (!pos(m.amount) && !pos(m.pct)))) return "לכל אבן דרך צריך שם וסכום";
            break;
        case "percent":
            if (!pos(input.percent)) return "יש לכתוב את אחוז שכר הטרחה";
            break;
        }
        return null;
    }
    /// <summary>
    /// Debounces the conflict check: each call stops the pending timer and starts a new 450 ms one,
    /// so a request goes out only after typing pauses.
    /// </summary>
    private void checkSoon() {
        conflictTimer?.Stop();
        conflictTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        conflictTimer.Tick += (_, _) => {
            conflictTimer?.Stop();
            Job.launch(async () => {
                // With no client, opposing name or opposing id there is nothing to check, so the
                // list is cleared without a request; a failed request keeps the last list.
                if (input.clientId.Length == 0 && input.opposing.Trim().Length == 0 && input.opposingId.Trim().Length == 0)
                    conflicts = new();
                else try { conflicts = await app.api.caseConflicts(input.clientId, input.opposing, input.opposingId, baseCase?.id ?? ""); }
                    catch { }
                conflictsBox.Redraw();
            });
        };
        conflictTimer.Start();
    }

    /// <summary>
    /// Rebuilds the whole page from input, the loaded lists and the flags on every body.Redraw, so
    /// a value typed into a field survives a redraw only through its callback writing it to input.
    /// </summary>
    private Control build() {
        // The conflicts box lives across redraws; it leaves the last build's column before joining this one.
        (conflictsBox.Parent as Panel)?.Children.Remove(conflictsBox);
        var fields = new List<(string Value, string Label)> { ("", I18n.t("בחירה")) };
        fields.AddRange(LawWords.FIELDS.Select(f => (f, I18n.t(f))));
        // A saved field value that is not in LawWords.FIELDS is appended as its own option so the
        // select can still show it.
        if (input.field.Length > 0 && !LawWords.FIELDS.Contains(input.field)) fields.Add((input.field, input.field));
        var clientOptions = new List<(string Value, string Label)> { ("", I18n.t("בחירת לקוח")) };
        clientOptions.AddRange(G.visibleClients(clients, "", input.clientId).Select(c => (c.id, c.name)));
        var titleCard = MCard.Make(22, MCardHead.Make(I18n.t("התיק")),
            Ui.Fill(Ui.VS(12, children: new Control[] {
                Ui.Fill(Lw.field("שם התיק *", input.name, v => input.name = v, "למשל: רכישת דירה, הרצל 18")),
                Lw.two(Lw.select("תחום", input.field, fields, v => input.field = v), Lw.field("מספר תיק", input.caseNumber, v => input.caseNumber = v, "אופציונלי")),
                Ui.Fill(Lw.field("ערכאה", input.court, v => input.court = v, "אופציונלי")),
                Ui.Fill(Lw.field("הצד שכנגד (לבדיקת ניגוד עניינים)", input.opposing, v => { input.opposing = v; checkSoon(); })),
                Ui.Fill(Lw.field("ת״ז או ח.פ של הצד שכנגד", input.opposingId, v => { input.opposingId = v; checkSoon(); }, "", number: true)),
                Ui.Fill(conflictsBox),
            })));
        var clientCard = MCard.Make(22, MCardHead.Make(I18n.t("הלקוח")),
            Ui.Fill(Lw.select("לקוח *", input.clientId, clientOptions, v => { input.clientId = v; checkSoon(); })));
        var feeHost = Ui.VS(12, children: new Control[] {
            Lw.choice(LawWords.KINDS.Select(k => (k.id, I18n.t(k.text))), input.feeKind, k => {
                input.feeKind = k;
                // Switching to milestones with none yet adds one empty row, so the section never
                // opens empty.
                if (k == "milestones" && input.milestones.Count == 0) input.milestones.Add(new MilestoneInput());
                body.Redraw();
            })
        });
        // Unit labels: a unit of 1 gives the translated word for one minute, and any other unit u
        // gives "{0} minutes" filled with u, so 6 reads as 6 minutes.
        var units = LawWords.UNITS.Select(u => (u.ToString(), u == 1 ? I18n.t("דקה") : Lw.fill("{0} דקות", u.ToString()))).ToList();
        // Unparsable unit text falls back to 6 minutes.
        Control Unit() => Lw.select("יחידת חיוב", input.unitMinutes.ToString(), units, v => input.unitMinutes = int.TryParse(v, out var m) ? m : 6);
        switch (input.feeKind) {
        case "hourly":
            // Per-lawyer rows appear only while more than one lawyer is loaded and a rates list
            // exists; otherwise the single input.rate field is shown.
            if (lawyers.Count > 1 && input.rates is { } rs) {
                feeHost.Children.Add(Ui.T("תעריף לשעה *", size: 13.8));
                for (var i = 0; i < rs.Count; i++) {
                    var r = rs[i];
                    var name = lawyers.FirstOrDefault(l => l.id == r.userId)?.name ?? r.name;
                    var remove = rs.Count > 1 ? Ui.Button(Ui.Icon(Icons.Close, 12, W.c.inkMuted), () => {
                        // Removal is offered only while two or more rows exist, and input.rate is
                        // reset to the first row's rate so it keeps mirroring that row.
                        rs.Remove(r); input.rate = rs[0].rate; body.Redraw();
                    }) : null;
                    feeHost.Children.Add(Ui.Fill(Ui.Row(10, Ui.TV(name, 14.3), Ui.Spring(8),
                        Ext.With(Lw.field("", r.rate, v => { r.rate = v; input.rate = rs[0].rate; }, "", number: true, amount: true), f => f.Width = 140),
                        remove)));
                }
                // Lawyers already holding a row are left out, so one lawyer cannot get two rates;
                // when none are left, the add control is not shown.
                var free = lawyers.Where(l => rs.All(r => r.userId != l.id)).ToList();
                if (free.Count > 0) {
                    if (addingRate) feeHost.Children.Add(Lw.choice(free.Select(l => (l.id, l.name)).ToList(), "", id => {
                        // A new row starts with input.rate, which mirrors the first row's rate.
                        rs.Add(new CaseRate { userId = id, name = free.First(l => l.id == id).name, rate = input.rate });
                        addingRate = false; body.Redraw();
                    }));
                    else feeHost.Children.Add(Ui.Button(Ui.TV(I18n.t("+ עורך דין"), 14.3, 600, W.c.seriesInk, 1), () => { addingRate = true; body.Redraw(); }));
                }
                feeHost.Children.Add(Ui.Fill(Unit()));
            } else feeHost.Children.Add(Lw.two(Lw.field("תעריף לשעה *", input.rate, v => input.rate = v, "", number: true, amount: true), Unit()));
            break;
        case "retainer":
            feeHost.Children.Add(Lw.two(Lw.field("סכום בחודש *", input.retainerAmount, v => input.retainerAmount = v, "", number: true, amount: true),
                Lw.field("בנק שעות בחודש *", input.retainerHours, v => input.retainerHours = v, "", number: true, amount: true)));
            feeHost.Children.Add(Lw.two(Lw.field("תעריף חריגה לשעה", input.rate, v => input.rate = v, "", number: true, amount: true),
                Lw.select("יום חיוב", input.retainerDay.ToString(), Enumerable.Range(1, 28).Select(n => (n.ToString(), Lw.fill("{0} בחודש", n.ToString()))).ToList(), v => { input.retainerDay = int.TryParse(v, out var d) ? d : 1; })));
            feeHost.Children.Add(Ui.Fill(Unit()));
            break;
        case "milestones":
            feeHost.Children.Add(Ui.Fill(Lw.field("שכר טרחה כולל *", input.totalFee, v => input.totalFee = v, "", number: true, amount: true)));
            for (var i = 0; i < input.milestones.Count; i++) feeHost.Children.Add(milestoneRow(i, input.milestones[i]));
            feeHost.Children.Add(Ui.Button(Ui.TV(I18n.t("+ הוספת אבן דרך"), 13.8, 600, W.c.seriesInk, 1), () => { input.milestones.Add(new MilestoneInput()); body.Redraw(); }));
            break;
        // Any fee kind other than hourly, retainer or milestones gets the percent layout.
        default:
            feeHost.Children.Add(Lw.two(Lw.field("אחוז שכר טרחה *", input.percent, v => input.percent = v, "", number: true, amount: true),
                Lw.field("שכר מינימום", input.percentMin, v => input.percentMin = v, "", number: true, amount: true)));
            feeHost.Children.Add(Ui.T("מתוך סכום הפיצוי שיתקבל. השכר מחושב כשמפיקים את המסמך."));
            break;
        }
        // The before-VAT note is skipped for the "osek_patur" entity type and for percent fees,
        // whose amount is only worked out later.
        if (!patur && input.feeKind != "percent") feeHost.Children.Add(Ui.T("הסכומים לפני מע״מ"));
        var feeCard = MCard.Make(22, MCardHead.Make(I18n.t("שכר טרחה")), Ui.Fill(feeHost));
        // The fee document select is given only when patur is false; the trust switch always
        // receives true as its third argument, while the reminder switch receives
        // app.can("clients.edit").
        var billing = Ui.VS(10, children: new Control[] {
            patur ? null! : Ui.Fill(Lw.select("דרישת שכר טרחה", input.feeDoc, new[] { ("proforma", I18n.t("חשבון עסקה (בסיס מזומן)")), ("tax_invoice", I18n.t("חשבונית מס")) }, v => input.feeDoc = v)),
            Lw.kv("אגרות ע״ש הלקוח", I18n.t("קבלה בלבד, ללא מס")),
            Lw.switchRow(I18n.t("ניהול כספי פיקדון / נאמנות בתיק"), input.trustOn, true, v => input.trustOn = v),
            Lw.switchRow(I18n.t("תזכורת אוטומטית באיחור"), input.remind, app.can("clients.edit"), v => input.remind = v),
        });
        var docsCard = MCard.Make(22, MCardHead.Make(I18n.t("מסמכים ופיקדון")), Ui.Fill(billing));
        var save = new MBtn("שמירה", MBtnKind.blue, busy: busy, send: () => Job.launch(this.save));
        var page = Ui.VS(16, children: new Control[] { titleCard, clientCard, feeCard, docsCard,
            error == null ? null! : Ui.TV(error, 13.8, color: W.c.critical), save });
        page.MaxWidth = 620;
        return Ui.Fill(page);
    }

    private Control milestoneRow(int i, MilestoneInput m) {
        // A milestone is locked only if it has an id (an existing one) and that id is among the
        // steps collected into locked in the constructor.
        var isLocked = m.id.Length > 0 && locked.Contains(m.id);
        var title = Lw.field("", m.title, v => m.title = v, "שם אבן הדרך");
        var amt = Lw.field("", m.amount, v => m.amount = v, "₪", number: true, amount: true);
        var pct = Lw.field("", m.pct, v => {
            m.pct = v;
            // Typing a percent fills the amount from the total fee: a total of 12500 and 15 give
            // 1875.00, rounded to two places away from zero and shown as "1875"; the percent text
            // is parsed without G.amountText.
            if (decimal.TryParse(G.amountText(input.totalFee), NumberStyles.Number, CultureInfo.InvariantCulture, out var total)
                && decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out var p) && p > 0)
                amt.box.Text = DecimalExt.stripTrailingZeros(Math.Round(total * p / 100, 2, MidpointRounding.AwayFromZero)).toPlainString();
        }, "%", number: true);
        foreach (var f in new[] { title, pct, amt }) f.IsEnabled = !isLocked;
        pct.Width = 70; amt.Width = 110;
        // A fixed 26-wide placeholder stands in for the remove button on locked rows and on the
        // only row, keeping the columns aligned.
        Control remove = isLocked ? new Panel { Width = 26 } : input.milestones.Count == 1 ? new Panel { Width = 26 } : Ui.Button(new Border {
            Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = W.c.plane,
            Child = Ui.Frame(Ui.Icon(Icons.Close, 12, W.c.critical), double.NaN, double.NaN),
        }, () => { input.milestones.RemoveAll(z => z.uid == m.uid); body.Redraw(); });
        var row = Ui.Row(8, Ext.With(Ui.TV((i + 1).ToString(), 14.3, 600, W.c.inkMuted), t => t.Width = 16), title, pct, amt, remove);
        // Column 1 holds the title, which takes the remaining width between the number and the
        // fixed-width amount fields.
        row.ColumnDefinitions[1].Width = GridLength.Star;
        row.Opacity = isLocked ? 0.6 : 1;
        return Ui.Fill(row);
    }

    private async Task save() {
        var miss = missing();
        // Validation failure shows the translated message under the form and sends nothing.
        if (miss != null) { error = I18n.t(miss); body.Redraw(); return; }
        // busy is set before the request and redrawn, so the save button reflects the running
        // request.
        busy = true; error = null; body.Redraw();
        // The copy sent to the server has a trimmed name and amounts passed through G.amountText,
        // the milestones' and per-lawyer rates' too. The input shown on screen keeps the user's own text.
        var clean = input with {
            name = input.name.Trim(),
            rate = G.amountText(input.rate),
            retainerAmount = G.amountText(input.retainerAmount),
            retainerHours = G.amountText(input.retainerHours),
            totalFee = G.amountText(input.totalFee),
            percent = G.amountText(input.percent),
            percentMin = G.amountText(input.percentMin),
            milestones = input.milestones.Select(m => m with { amount = G.amountText(m.amount), pct = G.amountText(m.pct) }).ToList(),
            rates = input.rates?.Select(r => r with { rate = G.amountText(r.rate) }).ToList(),
        };
        try {
            // A new case is created; an edited one is updated under the id it was loaded with.
            var reply = baseCase == null ? await app.api.createCase(clean) : await app.api.updateCase(baseCase.id, clean);
            MCaseStore.shared.one = reply.lcase;
            // The edit slot is cleared and app.cases is set to null once the server has replied.
            MCaseStore.shared.edit = null;
            app.cases = null;
            // The first new case turns lawyersOn on in the local business record when it was off.
            if (baseCase == null && app.business is { } b && !b.lawyersOn) app.business = b with { lawyersOn = true };
            app.toast("התיק נשמר");
            // router.replace is used only when the reply carries the saved case.
            if (reply.lcase is { } saved) router.replace(MScreen.lcase(saved.id));
        } catch (Exception e) { error = (e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב."; }
        // Runs after success and failure alike, so the save button leaves its busy state in both
        // cases.
        busy = false; body.Redraw();
    }
}
