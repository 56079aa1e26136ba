/*
 * Provides the tenants feature's screens and helpers: opening a rental at the right page, working
 * out the next rent day, the add-on offer and settings cards, and three sheets that renew a lease,
 * change the rent or turn a rental into a building. Navigation writes the current rental id into
 * MRentalStore.shared and sets the client page's opening tab before routing. The cards switch the
 * feature with app.setRentalsOn and then call Program.Rebuild, so menus and cards are rebuilt from
 * the new state. Each sheet keeps its form values in locals that field handlers update, checks
 * them on save inside Job.launch and makes one API call. On failure the error shows inline and the
 * sheet stays open; on success the caller's done callback gets the result, since no sheet closes
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

public static class MTenants
{
    // Opens a rental on its client's page at the tab asked for; an unknown id
    // falls back to the rental route.
    public static void openRentalCard(MRouter router, IReadOnlyList<Rental>? list, string id, string focus = "", bool replace = false)
    {
        // The id is stored before the lookup, so it is set both when the client route is used and
        // when the fallback rental route is.
        MRentalStore.shared.cur = id;
        // The caller's list is searched first, else the store's known rentals; a null list or no
        // matching id both leave rental null.
        var rental = (list ?? MRentalStore.shared.known)?.FirstOrDefault(x => x.id == id);
        if (rental is null)
        {
            if (replace) router.replace(MScreen.rental(id));
            else router.push(MScreen.rental(id));
            return;
        }
        // The tab is a static the client page reads when built, so it must be set before
        // navigating: "contract" maps to "lease", "checks" stays "checks", and anything else,
        // including the empty default, maps to "rent".
        MClientPage.openTab = focus == "contract" ? "lease"
            : focus == "checks" ? "checks" : "rent";
        // A found rental opens its client's screen, not a rental screen.
        if (replace) router.replace(MScreen.client(rental.clientId));
        else router.push(MScreen.client(rental.clientId));
    }

    // Next rent day: the last month still waiting, else the pay day this month, else next month.
    public static string? nextDue(Rental r)
    {
        // Inactive rentals have no next rent day.
        if (!r.active) return null;
        // A waiting month wins, and its due string is returned as stored, without reformatting.
        var due = r.months.LastOrDefault(m => m.status == "wait");
        if (due is not null) return due.due;
        var today = DateTime.Today;
        // Clamping to 1..28 keeps the DateTime valid in every month: a pay day of 31 becomes 28,
        // and 0 becomes 1.
        int d = Math.Max(1, Math.Min(28, r.payDay));
        var c = new DateTime(today.Year, today.Month, d);
        // The test is strictly later than today. If today is the 10th, a pay day of 10 gives next
        // month's 10th and a pay day of 15 gives this month's 15th.
        return (c > today ? c : c.AddMonths(1)).ToString("yyyy-MM-dd");
    }

    // The offered card: one sentence on what turns on when they add it.
    public static Control offerCard(AppModel app, RentalOffer o)
    {
        // The busy flag ignores taps while the job runs. It is cleared after both success and
        // failure, so the button works again.
        bool busy = false;
        MBtn? go = null;
        go = new MBtn("הוספה", MBtnKind.blue, true, null, false, false, false, () =>
        {
            if (busy) return;
            busy = true;
            Job.launch(async () =>
            {
                try
                {
                    // After the feature is switched on, the store is set up for a new rental: edit
                    // is cleared and the offer becomes the prefill. Then the app is rebuilt and
                    // the form opens with an empty id.
                    await app.setRentalsOn(true);
                    app.toast("שוכרים נוסף לתפריט");
                    MRentalStore.shared.edit = null;
                    MRentalStore.shared.prefill = o;
                    Program.Rebuild();
                    MRouter.shared.push(MScreen.rentalForm(""));
                } catch (Exception e)
                {
                    // An ApiException's own message is shown when there is one; any other failure
                    // gets the generic retry text.
                    app.toast((e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.");
                }
                busy = false;
            });
        });
        var close = Ui.Button(Ui.Frame(Ui.Icon(Icons.Close, 15, W.c.inkMuted),
            28, 28), app.closeRentalOffer);
        ToolTip.SetTip(close, I18n.t("סגירה"));
        var row = Ui.Row(16, Ui.T("מעקב שוכרים", 15.5, 700,
                align: TextAlignment.Start), Ext.With(
            Ui.TV(o.text(I18n.lang == "he"), 13.8, 400, W.c.ink2, 0, TextAlignment.Start),
            t => t.TextWrapping = TextWrapping.Wrap), go,
            new MBtn("לא עכשיו", MBtnKind.ghost, true, null, false, false, false,
                app.closeRentalOffer), close);
        row.ColumnDefinitions[1].Width = GridLength.Star;
        return Ui.Fill(new Border { Child = row, Padding = new Avalonia.Thickness(20, 14),
            CornerRadius = new CornerRadius(12), Background = W.c.surface1 });
    }

    // The tenants add-on card. Off: one line on what it adds and an “Add” action.
    // On: an active chip and a “Remove” action, and the card opens the tenants list.
    public static Control addonCard(AppModel app, MRouter router,
        System.Action<Control> sheet)
    {
        // The card is a snapshot of rentalsOn when it is built. The add and remove actions change
        // the state and call Program.Rebuild rather than updating this card.
        bool on = app.rentalsOn;
        // The header shows the icon tile and title, plus the "new" badge only while the feature is
        // off; when on, that child is null.
        var head = Ui.HS(8,
            TitleTile.Make(Icons.Key,
                (0xFFE2557Fu, 0xFFFF8FB0u), 24, 7),
            Ui.T("שוכרים", 16, 650, align: TextAlignment.Start),
            on ? null : (Control?)new Border
            {
                Padding = new Avalonia.Thickness(7, 2), CornerRadius = new CornerRadius(999),
                Background = Addon.C(0xFFE8590C),
                Child = Ui.T("חדש", 12, 600, Brushes.White, align: TextAlignment.Start),
            });
        head.HorizontalAlignment = HorizontalAlignment.Left;
        var text = Ext.With(Ui.T(
            "לבעלי דירות ונכסים: מי שילם החודש ומי באיחור, טיוטה בכל חודש," +
            " חוזים ותזכורות לשוכרים",
            13.8, 400, W.c.inkMuted, 0, TextAlignment.Start), t =>
        { t.VerticalAlignment = VerticalAlignment.Top; t.Margin = new Avalonia.Thickness(0, 7, 0, 7); });
        // The footer puts the status chip in column 0 and the action in column 2, with the star
        // column between them pushing the action to the far edge.
        var foot = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Avalonia.Thickness(0, 4, 0, 0) };
        foot.Children.Add(Addon.chip(on ? "פעיל" : "לא פעיל", on));
        // Only users allowed "settings.business" get an action; others see just the chip.
        if (app.can("settings.business"))
        {
            // When on, removing asks first through a confirmation sheet. When off, adding takes
            // effect at once with no sheet.
            var act = on
                ? new MBtn("הסרה", MBtnKind.ghost, true, null, false, false, false, () =>
                    sheet(new MSheet(I18n.t("הסרת שוכרים"), () => sheet(null!),
                        Ext.With(Ui.T("שוכרים יוסר מהתפריט, מהבית ומההתראות. השכירויות נשמרות, והטיוטות החודשיות נעצרות עד שמוסיפים שוב.",
                            15.4, 400, W.c.ink2, 0, TextAlignment.Start),
                            t => t.Margin = new Avalonia.Thickness(0, 10, 0, 0)), 440, null,
                        Ui.VS(9, HorizontalAlignment.Stretch,
                            new MBtn("הסרה", MBtnKind.danger, false, null, false, false, true, () =>
                            {
                                // A confirmed removal turns the feature off, closes the sheet,
                                // rebuilds and shows a toast. If the call throws, the sheet stays
                                // open and only the toast reports the error.
                                Job.launch(async () =>
                                {
                                    try
                                    {
                                        await app.setRentalsOn(false);
                                        sheet(null!);
                                        Program.Rebuild();
                                        app.toast("שוכרים הוסר מהתפריט");
                                    } catch (Exception e)
                                    {
                                        app.toast((e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.");
                                    }
                                });
                            }),
                            new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true,
                                () => sheet(null!))))))
                : new MBtn("הוספה", MBtnKind.blue, true, null, false, false, false, () =>
                {
                    // Adding turns the feature on, calls sheet(null!) to clear any open sheet,
                    // rebuilds, and then goes straight to the tenants list.
                    Job.launch(async () =>
                    {
                        try
                        {
                            await app.setRentalsOn(true);
                            sheet(null!);
                            Program.Rebuild();
                            app.toast("שוכרים נוסף לתפריט");
                            router.push(MScreen.rentals);
                        } catch (Exception e)
                        {
                            app.toast((e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.");
                        }
                    });
                });
            Grid.SetColumn(act, 2);
            foot.Children.Add(act);
        }
        // The three rows are the header, the description (which takes the spare height) and the
        // footer, so the footer sits at the bottom of the 150-unit minimum card.
        Control card = new Border
        {
            Child = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Children = { head, Ext.With(text, t => Grid.SetRow(t, 1)), Ext.With(foot, g => Grid.SetRow(g, 2)) },
            },
            Padding = new Avalonia.Thickness(17, 16), MinHeight = 150,
            CornerRadius = new CornerRadius(12), Background = W.c.surface1,
        };
        // The foreground is set on the card so text inside that sets no colour of its own inherits
        // ink1.
        Avalonia.Controls.Documents.TextElement.SetForeground(card, W.c.ink1);
        // The card opens the tenants list only while the feature is on; when off it is not
        // clickable.
        if (on)
        {
            card.Cursor = Ui.Hand;
            Ui.OnClick(card, () => router.push(MScreen.rentals));
        }
        return card;
    }

    // Renew the open rental: new dates, and the rent from a given day.
    public static Control renewSheet(AppModel app, Rental r, System.Action close,
        System.Action<Rental> done)
    {
        // The hint sits under the fields and is hidden whenever Rt.rentHint returns an empty
        // string.
        var hint = Ui.TV("", 12.4, 400, W.c.inkMuted);

        // The job is to roll to an identical contract, so the new start is the
        // day after the one that ran out, not today.
        var from = LocalDate.parseOrNull(r.endsOn)?.plusDays(1) ?? LocalDate.now();
        // The end date defaults to a year on from the start. It is recomputed whenever the start
        // changes, which overwrites any end the user picked.
        LocalDate? to = Rt.yearOn(from);

        // The rent field starts at this month's rent; it is sent only when it
        // changes, together with the day it applies from.
        LocalDate rentFrom = from;
        // Until the user picks the rent day directly, it follows the start date; touched records
        // that they have.
        bool touched = false;
        // The rent is looked up for the current month by its year-month key and formatted for
        // editing.
        string rent = Rt.plain(r.rentAt(YearMonth.now().toString()));
        void sync()
        {
            hint.Text = Rt.rentHint(r, rent, rentFrom);
            hint.IsVisible = hint.Text.Length > 0;
        }
        sync();
        // The rent field is created once, outside the Live block, so typed text survives each
        // redraw of the dates.
        var fr = new MField(I18n.t("שכר דירה חדש") + " *", rent, "", false, true, true) { };
        fr.changed += v => { rent = v; sync(); };

        // dates is declared first so the date handlers built inside the Live block can call Redraw
        // on it.
        Live? dates = null;
        dates = new Live(() =>
        {
            var range = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            var start = new MDateField(I18n.t("מ-") + " *", from, null,
                d => { from = d; to = Rt.yearOn(d); if (!touched) rentFrom = d; sync(); dates?.Redraw(); });
            var end = new MDateField(I18n.t("עד"), to, null, d => { to = d; dates?.Redraw(); });
            start.Margin = new Avalonia.Thickness(0, 0, 6, 0);
            end.Margin = new Avalonia.Thickness(6, 0, 0, 0);
            Grid.SetColumn(end, 1);
            range.Children.Add(start);
            range.Children.Add(end);
            var frDay = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            var rs = new MDateField(I18n.t("מתאריך") + " *", rentFrom, null,
                d => { rentFrom = d; touched = true; sync(); dates?.Redraw(); });
            fr.Margin = new Avalonia.Thickness(0, 0, 6, 0);
            rs.Margin = new Avalonia.Thickness(6, 0, 0, 0);
            rs.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(rs, 1);
            // An Avalonia control can have only one parent, so the field is taken out of the
            // previous grid before being added to the rebuilt one.
            if (fr.Parent is Panel op) op.Children.Remove(fr);
            frDay.Children.Add(fr);
            frDay.Children.Add(rs);
            return Ui.Fill(Ui.VS(12, HorizontalAlignment.Stretch, Ui.Fill(range), Ui.Fill(frDay)));
        });
        var err = Ui.TV("", 13.8, 400, W.c.critical);
        err.IsVisible = false;
        return new MSheet(I18n.t("חידוש החוזה"), close, Ext.With(Ui.VS(12, HorizontalAlignment.Stretch,
            dates, hint, err), d => d.Margin = new Avalonia.Thickness(0, 22, 0, 0)), 440, null,
            Ui.VS(9, HorizontalAlignment.Stretch,
                new MBtn("שמירה", MBtnKind.blue, false, null, false, false, true, () =>
                {
                    Job.launch(async () =>
                    {
                        // Commas are removed and the text is parsed with the invariant culture, so
                        // "4,500" becomes 4500. Text that does not parse, zero or a negative
                        // amount shows the error and makes no API call.
                        if (!decimal.TryParse(rent.Replace(",", "").Trim(),
                            System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal amt)
                            || amt <= 0)
                        {
                            err.Text = I18n.t("יש לכתוב את שכר הדירה בחודש");
                            err.IsVisible = true;
                            return;
                        }
                        string day = rentFrom.toString();
                        // day[..7] takes the year-month part of the rent day. If the rent for that
                        // month is 4500 and the field still says 4500, changed is false and the
                        // amount and day go out as empty strings, so only the dates are renewed.
                        bool changed = amt != r.rentAt(day[..7]);
                        try
                        {
                            // A missing end date is sent as an empty string.
                            var renewed = await app.api.renewRental(r.id, from.toString(), to?.toString() ?? "",
                                changed ? amt.stripTrailingZeros().toPlainString() : "",
                                changed ? day : "");
                            app.toast("החוזה חודש");
                            done(renewed);
                        } catch (Exception e)
                        {
                            // The error stays inside the sheet, so the user can edit the values
                            // and save again.
                            err.Text = (e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.";
                            err.IsVisible = true;
                        }
                    });
                }),
                new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, close)));
    }

    // Change one tenant's rent from a given day.
    public static Control rentStepSheet(AppModel app, Rental r, System.Action close,
        System.Action<Rental> done)
    {
        var hint = Ui.TV("", 12.4, 400, W.c.inkMuted);

        // The change starts on the first of next month, at next month's rent.
        var from = YearMonth.now().plusMonths(1).atDay(1);
        // Next month's rent is looked up by its year-month key, matching the default start date.
        string rent = Rt.plain(r.rentAt(YearMonth.now().plusMonths(1).toString()));
        void sync()
        {
            hint.Text = Rt.rentHint(r, rent, from);
            hint.IsVisible = hint.Text.Length > 0;
        }
        sync();
        // As in the renew sheet, the field lives outside the Live block so its value survives
        // redraws.
        var fr = new MField(I18n.t("שכר דירה חדש") + " *", rent, "", false, true, true);
        fr.changed += v => { rent = v; sync(); };

        Live? row = null;
        // Redrawing rebuilds the date picker with the new date and moves the same rent field into
        // the new grid.
        row = new Live(() =>
        {
            var day = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
            var when = new MDateField(I18n.t("מתאריך") + " *", from, null,
                d => { from = d; sync(); row?.Redraw(); });
            fr.Margin = new Avalonia.Thickness(0, 0, 6, 0);
            when.Margin = new Avalonia.Thickness(6, 0, 0, 0);
            when.VerticalAlignment = VerticalAlignment.Bottom;
            Grid.SetColumn(when, 1);
            if (fr.Parent is Panel op) op.Children.Remove(fr);
            day.Children.Add(fr);
            day.Children.Add(when);
            return Ui.Fill(day);
        });
        var err = Ui.TV("", 13.8, 400, W.c.critical);
        err.IsVisible = false;
        return new MSheet(I18n.t("שינוי שכר דירה"), close, Ext.With(Ui.VS(12, HorizontalAlignment.Stretch,
            row, hint, err), d => d.Margin = new Avalonia.Thickness(0, 22, 0, 0)), 440, null,
            Ui.VS(9, HorizontalAlignment.Stretch,
                new MBtn("שמירה", MBtnKind.blue, false, null, false, false, true, () =>
                {
                    Job.launch(async () =>
                    {
                        // The same parsing and check as the renew sheet: commas are stripped, the
                        // invariant culture is used, and the amount must be positive.
                        if (!decimal.TryParse(rent.Replace(",", "").Trim(),
                            System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out decimal amt)
                            || amt <= 0)
                        {
                            err.Text = I18n.t("יש לכתוב את שכר הדירה בחודש");
                            err.IsVisible = true;
                            return;
                        }
                        try
                        {
                            // Unlike the renew sheet, the amount and date are always sent, even
                            // when the amount matches the existing rent.
                            var d = await app.api.rentStep(r.id,
                                amt.stripTrailingZeros().toPlainString(), from.toString());
                            app.toast("שכר הדירה עודכן");
                            done(d);
                        } catch (Exception e)
                        {
                            err.Text = (e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.";
                            err.IsVisible = true;
                        }
                    });
                }),
                new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, close)));
    }

    // Turn a rental into a building with several units: the building name,
    // how many units, and which unit this tenant holds.
    public static Control makeBuildingSheet(AppModel app, Rental r,
        System.Action close, System.Action<string> done)
    {
        // The defaults are the rental's address as the building name, a count of "2", and the
        // rental's description as the tenant's unit, or a default unit label when the description
        // is empty.
        string name = r.address;
        string units = "2";
        string unit = r.description.Length > 0 ? r.description : I18n.t("דירה 1");
        var fn = new MField(I18n.t("שם הבניין"), name);
        fn.changed += v => name = v;
        var fu = new MField(I18n.t("כמה יחידות") + " *", units, "", false, true);
        fu.changed += v => units = v;
        var fo = new MField(I18n.t("היחידה של השוכר") + " *", unit);
        fo.changed += v => unit = v;
        // The unit count and the tenant's unit share a two-column row, with a gap on the unit
        // field.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        fo.Margin = new Avalonia.Thickness(12, 0, 0, 0);
        Grid.SetColumn(fo, 1);
        row.Children.Add(fu);
        row.Children.Add(fo);
        var err = Ui.TV("", 13.8, 400, W.c.critical);
        err.IsVisible = false;
        return new MSheet(I18n.t("בניין עם כמה שוכרים"), close, Ext.With(Ui.VS(12, HorizontalAlignment.Stretch,
            fn, Ui.Fill(row), err), d => d.Margin = new Avalonia.Thickness(0, 10, 0, 0)), 440, null,
            Ui.VS(9, HorizontalAlignment.Stretch,
                new MBtn("שמירה", MBtnKind.blue, false, null, false, false, true, () =>
                {
                    Job.launch(async () =>
                    {
                        try
                        {
                            var id = await app.api.makeRentalBuilding(r.id, name.Trim(),
                                int.TryParse(units.Trim(), out int n) ? n : 0, unit.Trim());
                            app.toast("הבניין נוסף");
                            // done receives the id string returned by makeRentalBuilding.
                            done(id);
                        } catch (Exception e)
                        {
                            err.Text = (e as ApiException)?.message ?? "לא נשמר. אפשר לנסות שוב.";
                            err.IsVisible = true;
                        }
                    });
                }),
                new MBtn("ביטול", MBtnKind.ghost, false, null, false, false, true, close)));
    }
}
