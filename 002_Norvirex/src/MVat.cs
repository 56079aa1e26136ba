/*
 * Shows a VAT report for one reporting period, whose length in months comes from the catalog and
 * is 1 while the catalog is absent. The period starts at G.previousPeriod until the user moves
 * with the roller, and each step shifts it by the period length. Attaching subscribes to
 * app.changed and loads; detaching unsubscribes. load passes the start month and length to
 * VatModel and skips a repeated request, and Live rebuilds the page through build from the model's
 * report, its error or a loading state. download requests the same range as a file and saves it.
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
  /// דוח מע״מ. ניווט בין תקופות לפי vatMonths.
  public sealed class MVat : Decorator
  {
    readonly Guid tab;
    int months => app.catalog?.vatMonths ?? 1;
    YearMonth? start;
    /// <summary>
    /// Once the user navigates, start is fixed; until then the start is recomputed from the current
    /// months on every read.
    /// </summary>
    YearMonth s => start ?? G.previousPeriod(months);
    /// <summary>
    /// The start and length of the last request, used by load to skip duplicates.
    /// </summary>
    YearMonth? loadedFor;
    int loadedMonths;
    readonly Live live;
    protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
    {
      base.OnAttachedToVisualTree(e);
      app.changed += catalogChanged;
      load();
    }

    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
      base.OnDetachedFromVisualTree(e);
      app.changed -= catalogChanged;
    }

    /// אורך תקופת הדיווח עלול להגיע מהקטלוג אחרי הטעינה הראשונה; כשהוא משתנה טוענים מחדש.
    int drawnMonths = -1;
    /// <summary>
    /// Reacts to any app change but reloads only when the period length differs from the last one
    /// loaded, and then redraws so the roller label shows the new length.
    /// </summary>
    void catalogChanged()
    {
      if (months == drawnMonths) return;
      load();
      live.Redraw();
    }
    readonly AppModel app = AppModel.instance;
    public MVat(Guid tab) { this.tab = tab; live = new Live(build, m); Child = live; }
    readonly VatModel m = new(AppModel.instance);
    void load()
    {
      // This is set before the skip check, so catalogChanged stops reacting even when no reload
      // follows.
      drawnMonths = months;
      // Skips reloading when the same start month and length are already loaded, e.g. on re-attaching to the
      // visual tree.
      if (loadedFor == s && loadedMonths == months) return;
      loadedFor = s;
      loadedMonths = months;
      m.load(s.toString(), months);
    }
    /// <summary>
    /// Setting start pins the period, so a later change in length keeps this start month instead of
    /// recomputing the previous period.
    /// </summary>
    void move(YearMonth to) { start = to; load(); live.Redraw(); }

    Control build()
    {
      // The roller and download callbacks capture this local copy, so they use the period on
      // screen. For example, with two-month periods starting in March, back goes to January and
      // forward goes to May.
      var s = this.s;
      var c = new StackPanel();
      var roller = MDeskRoller.Make(G.periodLabel(s, months), () => move(s.minusMonths(months)), () => move(s.plusMonths(months)), true);
      roller.Margin = new(0, 0, 0, 24);
      c.Children.Add(roller);
      var r = m.report;
      if (r != null)
      {
        // מע״מ לתשלום או להחזר
        var due = r.due >= 0 ? "מע״מ לתשלום" : "מע״מ להחזר";
        var card = MCard.Make(
          MCardHead.Make("עסקאות"),
          vrow("עסקאות חייבות", r.salesTaxable),
          vrow("מע״מ עסקאות", r.salesVat),
          vrow("עסקאות פטורות או בשיעור אפס", r.salesExempt),
          Ext.Pad(MRowLine.Make(), 0, 8),
          MCardHead.Make("תשומות"),
          vrow("תשומות לפני מע״מ", r.inputsNet),
          vrow("מע״מ תשומות ציוד", r.assetsVat),
          vrow("מע״מ תשומות אחרות", r.otherVat),
          Ext.Pad(MRowLine.Make(), 0, 8),
          vrow(due, decimal.Abs(r.due), true),
          r.pending > 0 || r.unallocated > 0
            ? Ext.Pad(Ui.TV(I18n.t("יש מסמכים שעוד מחכים למספר הקצאה או לרשות המיסים"), 13.8, 400, W.c.warning), 0, 12, 0, 0)
            : null!);
        c.Children.Add(RpDefs.macLines(card));

        var links = Ui.HS(12,
          new MBtn("הורדת הדוח", MBtnKind.grey, false, Icons.Download, false, false, false, () => download(s)),
          new MBtn("לאתר רשות המיסים", MBtnKind.link, false, null, false, false, false, () =>
            app.app.platform.open(new Uri("https://www.gov.il/he/service/reporting-or-payment-of-vat-reports"))));
        links.HorizontalAlignment = HorizontalAlignment.Left;
        links.Margin = new(0, 18, 0, 0);
        c.Children.Add(links);
      }
      else if (m.error is { } e) c.Children.Add(MError.Make(e, () => m.load(s.toString(), months)));
      else c.Children.Add(MLoading.Make());

      return RpDefs.keepScroll(live?.Child, MPage.Make("דוח מע״מ", tab, c));
    }

    /// <summary>שורת סכום: הכיתוב ולצידו הסכום, מודגש בשורת הסיכום.</summary>
    static Control vrow(string k, decimal v, bool bold = false)
    {
      var g = new Grid
      {
        ColumnDefinitions = new("*,Auto"),
        Margin = new(0, 7),
      };
      g.Children.Add(Ui.TV(I18n.t(k), bold ? 16.5 : 14.9, bold ? 650 : 400, bold ? W.c.ink1 : W.c.ink2, 1));
      var amt = MAmount.Make(G.money(v), bold ? 18 : 15.4, bold ? 650 : 400);
      // Tabular figures keep the digits of the amounts aligned from row to row.
      amt.FontFeatures = FontFeatureCollection.Parse("tnum");
      Grid.SetColumn(amt, 1);
      g.Children.Add(amt);
      return Ui.Fill(g);
    }

    void download(YearMonth s) => Job.launch(async () =>
    {
      try
      {
        // The range ends months - 1 months after the start, so a two-month period that starts in
        // March ends in April. Errors other than ApiException are dropped without a message.
        var r = await app.api.reportFile("vat", JsonText.obj(("from", s.toString()), ("to", s.plusMonths(months - 1).toString())));
        await WinFiles.save(r.bytes, r.name ?? "vat.pdf");
      }
      catch (ApiException e) { app.toast(e.message); } catch { }
    });
  }
}
