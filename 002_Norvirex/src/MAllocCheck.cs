/*
 * A screen that checks a supplier's dealer number and an invoice allocation number against a
 * remote verification call and shows the result in a card below the inputs. Two digit-only fields
 * write into supplier and number, and every edit clears the shown answer. The button runs check,
 * which first validates locally and shows a warning if any test fails. Otherwise it starts an
 * async request whose reply is dropped if the fields changed meanwhile. The busy flag and the
 * button's spinner are set before the request and cleared in finally, so only one request runs at
 * a time.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norvirex;

// בדיקת מספר הקצאה מול רשות המיסים, בשם העסק.
public sealed class MAllocCheck : Decorator
{
    AppModel app;
    MRouter router;
    string supplier, number;
    bool busy;
    (IBrush c, string title, string sub)? answer;
    MBtn btn;
    Border answerHost;
    /// <summary>
    /// False both when the catalog is null and when it reports no connection.
    /// </summary>
    bool connected => app.catalog?.itaConnected == true;

    public MAllocCheck(Guid tab)
    {
        app = AppModel.instance;
        router = MRouter.shared;
        supplier = "";
        number = "";
        answerHost = new Border();

        var supF = digitsField("מספר עוסק של הספק", 9, v => supplier = v);
        // Allows up to 30 digits so either the 9-digit short form or the full number can be typed.
        var numF = digitsField("מספר הקצאה (9 ספרות או המספר המלא)", 30, v => number = v);
        btn = new MBtn("בדיקה ברשות המיסים", MBtnKind.ghost, false, null, false, false, false,
            () => check());
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,14,*,14,Auto")
        };
        // Each control lands in column 0, 2 or 4, leaving columns 1 and 3 as 14-pixel gaps.
        Control[] row = { supF, numF, btn };
        for (int i = 0; i < row.Length; i++)
        {
            row[i].VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(row[i], i * 2);
            grid.Children.Add(row[i]);
        }
        Child = MPage.Make("בדיקת מספר הקצאה", tab, MCard.Make(
            Ui.T("חשבונית מעל הסף בלי מספר הקצאה תקף: מע״מ התשומות עליה אינו ניתן לניכוי",
                13.8, 400, W.c.ink2, 0, TextAlignment.Start).With(t => t.Margin = new Thickness(0, 0, 0, 22)),
            Ui.Fill(grid),
            Ui.Fill(answerHost)));
    }

    MFloatField digitsField(string label, int max, Action<string> set)
    {
        MFloatField f = new MFloatField(label, "", null, false, true);
        f.changed += v =>
        {
            // Keeps digits only and cuts to max, so with max 9 the input "12-34a5" becomes
            // "12345". When that differs from the typed text, the box is rewritten and the caret
            // is moved to the end.
            string digits = new string(v.Where(char.IsDigit).ToArray());
            if (digits.Length > max) digits = digits.Substring(0, max);
            if (digits != v) { f.box.Text = digits; f.box.CaretIndex = digits.Length; }
            set(digits);
            // Clears any previous answer so a result never stays next to values it was not
            // computed for.
            show(null);
        };
        return f;
    }

    void show((IBrush c, string title, string sub)? a)
    {
        answer = a;
        if (a is not { } r) { answerHost.Child = null; return; }
        // The detail line is left out when sub is empty, and the connect button is left out while
        // connected.
        var kids = new Control[]
        {
            Ui.TV(I18n.t(r.title), 15.4, 600, r.c, 0, TextAlignment.Start),
            r.sub.Length == 0 ? null! : Ui.TV(r.sub, 14.3, 400, W.c.ink2, 0, TextAlignment.Start),
            connected ? null! : new MBtn("חיבור לרשות המיסים", MBtnKind.blue, true, null, false, false, false,
                () => router.push(MScreen.itaconnect)).With(b => b.Margin = new Thickness(0, 8, 0, 0))
        };
        answerHost.Child = new Border
        {
            Child = Ui.VS(4, HorizontalAlignment.Left, kids),
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(12),
            Background = W.c.plane,
            Margin = new Thickness(0, 18, 0, 0)
        };
    }

    void check()
    {
        // Snapshots the inputs so the async reply can tell whether the fields were edited while it
        // was waiting.
        string sup = supplier, num = number;
        // Tests run in order (connection, supplier check digit via IlId.canon, number length 9 to
        // 30), and only the first failure is shown.
        if (!connected)
            show((W.c.warning, "אין חיבור לרשות המיסים", I18n.t(
                "הבדיקה נעשית מול רשות המיסים, בשם העסק. צריך קודם לחבר את העסק.")));
        else if (IlId.canon(sup) == null)
            show((W.c.warning, "מספר העוסק של הספק אינו תקין", I18n.t("ספרת הביקורת אינה מתאימה למספר.")));
        else if (num.Length < 9 || num.Length > 30)
            show((W.c.warning, "מספר ההקצאה הוא 9 הספרות שעל החשבונית, או המספר המלא", ""));
        else show(null);
        // A non-null answer here means a local test failed; busy blocks a second concurrent
        // request.
        if (answer != null || busy) return;
        busy = true;
        btn.Busy = true;
        Job.launch(async () =>
        {
            // A reply is shown only while the fields still hold the values it was computed for.
            void reply((IBrush c, string title, string sub)? a) { if (sup == supplier && num == number) show(a); }
            try
            {
                ItaVerify v = await app.api.itaVerify(sup, num);
                if (v.valid)
                {
                    // The invoice line is appended on a new line only when it is non-empty.
                    string detail = v.invoiceLine;
                    reply((W.c.good, "מספר ההקצאה תקף", I18n.t(
                        "הרשות מכירה את החשבונית, והיא הופקה לעסק שלך.") + (detail.Length == 0 ? "" : "\n" + detail)));
                }
                else reply((W.c.critical, "הרשות אינה מכירה את מספר ההקצאה", I18n.t(
                    "עבור הספק הזה והעסק שלך. מע״מ התשומות על החשבונית אינו ניתן לניכוי.")));
            }
            catch (ApiException e) when (e.code == "ita_not_configured")
            {
                reply((W.c.ink1, "החיבור לרשות המיסים עוד לא זמין", I18n.t(
                    "ההתקנה עדיין לא רשומה כתוכנה מול רשות המיסים, ולכן אי אפשר לבדוק מספרי הקצאה.")));
            }
            catch (ApiException e) when (e.code == "ita_consent_missing")
            {
                // Refreshes the catalog before replying, so show sees connected as false and adds
                // the connect button.
                await app.refreshCatalog();
                reply((W.c.warning, "אין חיבור לרשות המיסים", I18n.t(
                    "הבדיקה נעשית מול רשות המיסים, בשם העסק. צריך קודם לחבר את העסק.")));
            }
            catch (ApiException e) { reply((W.c.critical, "הבדיקה לא הושלמה", e.message)); }
            catch { reply((W.c.critical, "הבדיקה לא הושלמה", "")); }
            finally
            {
                // Runs even when the reply was discarded as stale, so the button is always
                // re-enabled.
                busy = false;
                btn.Busy = false;
            }
        });
    }
}
