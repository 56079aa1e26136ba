using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// A floating-label date field: the date in a floating-label box (dd/mm/yyyy,
// muted when empty); a click opens a calendar below it.
public sealed class MDateField : Panel
{
    /// <summary>
    /// The shown text is fixed at construction; picking a date only calls set, and the caller must
    /// rebuild the field to show the new date.
    /// </summary>
    public MDateField(string label, LocalDate? date, LocalDate? min = null,
                      Action<LocalDate> set = null, IBrush bg = null, Action<LocalDate> onChange = null, Action<LocalDate> onChanged = null)
    {
        set ??= onChange ?? onChanged;   // the names some callers give set
        // dd/mm/yyyy with tabular digits.
        var text = Ui.TV(date == null ? "dd/mm/yyyy" : G.heDate(date),
            15.4, 400, date == null ? W.c.inkMuted : W.c.ink1);
        // Tabular digits give each digit the same width, so dates keep a steady width.
        text.FontFeatures = Avalonia.Media.FontFeatureCollection.Parse("tnum");
        var box = FloatBox.Make(text);
        Ui.OnClick(box, () =>
        {
            // With no date, the calendar opens on today's month but nothing is selected.
            var d = date ?? G.today();
            var cal = new Calendar
            {
                SelectionMode = CalendarSelectionMode.SingleDate,
                DisplayDate = new System.DateTime(d.year, d.monthValue, d.dayOfMonth),
                SelectedDate = date == null ? (System.DateTime?)null
                    : new System.DateTime(date.Value.year, date.Value.monthValue, date.Value.dayOfMonth),
                Margin = new Thickness(12),
            };
            // Dates before min can't be picked; no min leaves it open.
            if (min != null)
                cal.DisplayDateStart = new System.DateTime(min.Value.year, min.Value.monthValue, min.Value.dayOfMonth);
            var fl = new Flyout { Content = cal, Placement = PlacementMode.Bottom };
            cal.SelectedDatesChanged += (_, _) =>
            {
                // A cleared selection comes in as null and is ignored; only a real pick closes the
                // flyout and reports.
                if (cal.SelectedDate is not System.DateTime dt) return;
                fl.Hide();
                set(LocalDate.of(dt.Year, dt.Month, dt.Day));
            };
            fl.ShowAt(box); // a Flyout anchors to the box, opening below it
        });
        Children.Add(box);
        Children.Add(FloatLabel.Make(label, bg));
    }
}
