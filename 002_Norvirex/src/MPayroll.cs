/*
 * Builds the payroll page: an upload card, then the list of recorded months with each month's Form
 * 102 state. When attached, it fetches the month list into the shared store, and build renders the
 * body from that store. If the fetch fails, it calls Redraw itself. Finishing an upload or tapping
 * a month first sets the store's edit or month, then pushes the month screen, which reads them
 * from the store.
 */
namespace Norvirex;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

/// <summary>
/// Payroll. The employer uploads the monthly summary from the payroll
/// software. The amounts are read from it and recorded as the month's
/// expenses, and what is due with Form 102 is shown for each month.
/// </summary>
public sealed class MPayroll : Decorator
{
    /// <summary>
    /// These three are shared instances, so the store's list and edit state outlive this page and
    /// are seen by the month screen.
    /// </summary>
    private readonly AppModel app = AppModel.instance;
    private readonly MRouter router = MRouter.shared;
    private readonly PayrollStore store = PayrollStore.shared;
    private readonly Live body;
    /// <summary>
    /// Set only when the first fetch fails. build shows it only while no list is loaded.
    /// </summary>
    private string? error;

    public MPayroll(Guid tab)
    {
        this.body = new Live(this.build, this.store);
        this.Child = MPage.Make("שכר", tab, this.body);
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Job.launch(async () =>
        {
            try { this.store.list = await this.app.api.payrollList(); }
            catch (Exception ex)
            {
                // A failed refresh leaves an already loaded list on screen. The error appears only
                // when there is nothing else to show.
                if (this.store.list == null)
                {
                    this.error = (ex as ApiException)?.message ?? ex.Message;
                    this.body.Redraw();
                }
            }
        });
    }

    private Control build()
    {
        // Without the "payroll.edit" permission this is null and no upload card is built.
        Control? upload = this.app.can("payroll.edit") ? MCard.Make(22,
            MCardHead.Make("הסיכום מתוכנת השכר",
                "מעלים את דוח הסיכום החודשי (PDF, צילום או אקסל) מתוכנת השכר או ממי שמכין לכם תלושים. Norvirex קורא את הסכומים, ואתם בודקים לפני השמירה."),
            new MBtn("העלאת דוח הסיכום", MBtnKind.grey, false, null, false, false, false, () => Job.launch(async () =>
            {
                // Null means the pick was cancelled, the file was unreadable or over 20 MB, or the
                // upload failed. In the last two cases Pr.upload has already shown a toast.
                var u = await Pr.upload(app, "summary");
                if (u == null) return;
                store.startEdit(u);
                // The toast says the report was read, or shows the non-empty readError, or else
                // asks for the amounts to be entered by hand.
                app.toast(u.read ? "הדוח נקרא. בודקים את הסכומים ושומרים."
                    : u.readError.Length == 0 ? "ממלאים את הסכומים מהדוח" : u.readError);
                router.push(MScreen.payrollMonth(u.month));
            }), false)) : null;

        Control list;
        // There are three states: the loaded list, the error text, or a spinner while the first
        // request is out.
        if (this.store.list is { } months)
        {
            var kids = new List<Control> { MCardHead.Make("חודשים שנרשמו") };
            if (months.Count == 0)
                kids.Add(Ui.T("עוד לא נרשם שכר. מעלים את דוח הסיכום של החודש, והשכר נרשם כהוצאות.",
                    size: 13.8, color: W.c.inkMuted, align: TextAlignment.Start));

            for (var i = 0; i < months.Count; i++)
            {
                var m = months[i];
                // The 102 for the month, as a chip: state shows as a chip,
                // not as colored body text.
                Control? due102 = null;
                // A chip appears only when something is due. A non-empty paid102At marks it paid.
                // Otherwise the due date shows as day.month without leading zeros, or as empty
                // text if the date is not three dash-separated parts.
                if (m.due102 > 0)
                {
                    var paid = m.paid102At.Length > 0;
                    due102 = new Border
                    {
                        Child = Ui.TV(paid
                            ? I18n.t("102 שולם")
                            : "102 " + I18n.t("עד") + " " + Pr.dayMonth(m.due102Date),
                            12.4, 400, paid ? W.c.good : W.c.ink2,
                            1, TextAlignment.Start),
                        Padding = new Thickness(9, 3),
                        CornerRadius = new CornerRadius(999),
                        Background = W.c.plane,
                    };
                }

                Control row = Ui.Row(12,
                    Ui.VS(2, HorizontalAlignment.Left,
                        Ui.TV(G.payrollMonthName(m.month), 14.9, 600, null,
                            1, TextAlignment.Start),
                        Ui.TV($"{m.employees} {I18n.t("עובדים")} · {I18n.t("עלות")} {Pr.money(m.cost)}",
                            13, 400, W.c.inkMuted, 1, TextAlignment.Start)),
                    Ui.Spring(8),
                    due102 ?? new Panel());
                row.MinHeight = 52;

                kids.Add(Ui.Fill(Ui.Button(row, () =>
                {
                    // Clearing edit makes the month screen show the recorded month rather than a
                    // pending upload. Both assignments go through one update call.
                    this.store.update(() => { this.store.edit = null; this.store.month = m; });
                    this.router.push(MScreen.payrollMonth(m.month));
                })));
                // Separators go only between rows, so none follows the last month.
                if (i < months.Count - 1) kids.Add(Ui.Fill(Ui.HLine(W.c.rowline)));
            }
            list = MCard.Make(22, kids.ToArray());
        }
        else if (this.error is { } err)
            list = MCard.Make(Ui.TV(err, 15.4, 400, null, 0, TextAlignment.Start));
        else
            list = Pr.progress();

        return Pr.column(upload, list);
    }
}
