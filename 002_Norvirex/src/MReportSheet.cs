/*
 * Shows a sheet that collects a date range and, depending on the report kind, a format, a
 * breakdown and up to five email addresses, then asks the server for the report file and saves it.
 * The constructor sets the range to the one G.lastMonthRange returns, builds the produce and
 * cancel buttons, and wraps the content in an MSheet whose close action cancels any running job
 * first. Editing a date rebuilds the date grid and retitles the produce button, while the other
 * inputs only write back to their fields. produce builds the payload, runs the request as a Job,
 * saves the returned bytes and closes the sheet once the save succeeds.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
namespace Norvirex
{
  /// דוחות הכנסות, הוצאות, רווח והפסד ורציפות — תאריכים, ואם צריך פורמט ושליחה לדוא״ל.
  public sealed class MReportSheet : Decorator
  {
    readonly string kind;
    readonly Action onClose;
    readonly AppModel app = AppModel.instance;
    LocalDate from, to;
    string format = "pdf";
    string emails = "";
    string by = "category";
    bool busy;
    public MReportSheet(string kind, Action onClose)
    {
      this.kind = kind; this.onClose = onClose;
      var (f, t) = G.lastMonthRange();
      from = f; to = t;
      produceBtn = new MBtn(produceTitle, MBtnKind.blue, false, null, busy, false, true, produce);
      var footer = Ui.VS(9, HorizontalAlignment.Center, produceBtn,
        new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, onClose));
      Child = new MSheet(title, () => { job?.cancel(); onClose(); }, content(), footer: footer);
    }

    /// <summary>
    /// Looks the kind up among the accounting and authority report definitions, and falls back to a
    /// generic title for a kind found in neither list.
    /// </summary>
    string title => RpDefs.ACCOUNTING.Concat(RpDefs.AUTHORITIES).FirstOrDefault(r => r.key == kind)?.title ?? "דוח";
    string produceTitle => "הפקת הדוח · " + G.heDate(from) + " – " + G.heDate(to);

    readonly MBtn produceBtn;
    readonly Grid dates = new() { ColumnDefinitions = new("*,12,*"), Margin = new(0, 18, 0, 0) };
    /// <summary>
    /// Rebuilds both fields on every change so each one is created with the current from and to
    /// values. Column 1 of the "*,12,*" grid is a 12-pixel gap, so the second field goes in column
    /// 2. Nothing here checks that from comes before to.
    /// </summary>
    void drawDates()
    {
      dates.Children.Clear();
      var a = new MDateField("מתאריך", from, null, d => { from = d; produceBtn.Title = produceTitle; drawDates(); });
      var b = new MDateField("עד תאריך", to, null, d => { to = d; produceBtn.Title = produceTitle; drawDates(); });
      Grid.SetColumn(b, 2);
      dates.Children.Add(a);
      dates.Children.Add(b);
    }

    Control content()
    {
      var sp = new StackPanel { Spacing = 14 };
      drawDates();
      sp.Children.Add(dates);

      // פורמט
      if (kind is "income" or "expenses" or "pnl")
      {
        var f = new MSelect("פורמט", format, G.RP_FORMATS);
        f.changed += x => format = x;
        sp.Children.Add(f);
      }
      // ריכוז לפי סיווג / לפי ספק
      if (kind is "expenses" or "pnl")
      {
        // The local name shadows the field, so the handler has to write through this.by.
        var by = new MSelect("פילוח", this.by, [("category", "לפי סיווג"), ("supplier", "לפי ספק")]);
        by.changed += x => this.by = x;
        sp.Children.Add(by);
      }
      // שליחה לדוא״ל
      if (kind is "income" or "expenses")
      {
        var em = new MField("שליחה גם לדוא״ל (עד 5, מופרדות בפסיק)", emails, "", false, true);
        em.changed += x => emails = x;
        sp.Children.Add(em);
      }
      if (kind == "export")
        sp.Children.Add(Ui.T("קבצי המבנה האחיד של רשות המיסים (BKMVDATA ו-INI) לתקופה, בקובץ ZIP.", 13.8, 400, W.c.ink2));
      return sp;
    }

    /// <summary>
    /// Returns null after a toast when more than five addresses are entered, and produce treats
    /// null as "do nothing". An empty address list is sent as a null "emails" value. Income sends
    /// the first element of every G.RP_INCOME_TYPES entry as its types. Export, and any other kind
    /// not listed, sends only the range.
    /// </summary>
    JObj payload()
    {
      var mails = G.mailSplit(emails);
      if (mails.Count > 5) { app.toast("אפשר להזין עד 5 כתובות דוא״ל"); return null; }
      var f = from.toString();
      var t = to.toString();
      object em = mails.Count == 0 ? null! : mails;
      return kind switch
      {
        "income" => JsonText.obj(("from", f), ("to", t), ("format", format), ("types", G.RP_INCOME_TYPES.Select(x => x.Item1).ToList()), ("emails", em)),
        "expenses" => JsonText.obj(("from", f), ("to", t), ("by", by), ("format", format), ("package", false), ("emails", em)),
        "pnl" => JsonText.obj(("from", f), ("to", t), ("share", "recognized"), ("by", by), ("format", format)),
        "continuity" => JsonText.obj(("from", f), ("to", t), ("type", "")),
        _ => JsonText.obj(("from", f), ("to", t)),
      };
    }

    Job? job;

    void produce()
    {
      var body = payload();
      // The busy flag stops a second request while one is running, but payload still runs first,
      // so the too-many-addresses toast can appear during a request.
      if (body == null || busy) return;
      busy = true; produceBtn.Busy = true;
      // The server names the uniform-structure export "openformat", so only that kind is renamed.
      var k = kind == "export" ? "openformat" : kind;
      job = Job.start(async () =>
      {
        try
        {
          var r = await app.api.reportFile(k, body);
          var name = r.name ?? kind + ".pdf";
          // When the save reports false, the sheet stays open so the user can try again.
          if (await WinFiles.save(r.bytes, name))
          {
            // Picks one of three messages: no failed addresses and at least one sent gives "saved
            // and sent", no failed addresses and none sent gives "saved", and any failure lists
            // the failed addresses in the message.
            app.toast(r.failed.Count == 0 ? r.emailed > 0 ? "הדוח נשמר ונשלח" : "הדוח נשמר"
              : I18n.t("הדוח נשמר בהורדות, אבל השליחה ל-{0} נכשלה").Replace("{0}", string.Join(", ", r.failed)));
            onClose();
          }
        }
        catch (ApiException e) { app.toast(e.message); }
        catch { } finally { busy = false; produceBtn.Busy = false; }
      });
    }
  }
}
