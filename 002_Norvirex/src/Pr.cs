namespace Norvirex;

using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.VisualTree;

/// <summary>Payroll shared pieces.</summary>
internal static class Pr
{
    private static readonly string[] TYPES =
        ["*.pdf", "*.png", "*.jpg", "*.jpeg", "*.csv", "*.xlsx"];

    /// <summary>
    /// Whole amounts drop the decimals: 12000 is formatted by money0, while 12000.5 goes through
    /// money.
    /// </summary>
    public static string money(decimal v) =>
        decimal.Truncate(v) == v ? G.money0(v, "ILS") : G.money(v, "ILS");
    public static string dayMonth(string iso)
    {
        // Takes three dash-separated parts and shows day.month without leading zeros, so a day
        // part "05" with month "03" gives "5.3"; any other shape gives "".
        var p = iso.Split('-', StringSplitOptions.RemoveEmptyEntries);
        return p.Length == 3 && int.TryParse(p[2], out var d) && int.TryParse(p[1], out var m)
            ? $"{d}.{m}" : "";
    }

    /// <summary>Picks a file, reads it (a photo of the document also
    /// works), and sends it. Only after the whole upload is there a result
    /// to show.</summary>
    public static async Task<PayrollUpload?> upload(AppModel app, string kind)
    {
        var pick = (await WinImport.pick(TYPES)).FirstOrDefault();
        if (pick == null) return null;
        byte[] bytes;
        // A file that cannot be read is dropped silently, with no toast.
        try { bytes = await File.ReadAllBytesAsync(pick); } catch { return null; }
        // The limit is 20 × 1024 × 1024 = 20,971,520 bytes, checked before anything is sent.
        if (bytes.Length > 20 * 1024 * 1024)
        {
            app.toast("הקובץ גדול מ-20MB"); return null;
        }
        app.toast(kind == "summary" ? "קוראים את הדוח…" : "מעלים…");
        try
        {
            // The boolean is true only for "summary", the one kind whose amounts are read.
            return await app.api.payrollUpload(bytes, Path.GetFileName(pick), kind == "summary", kind);
        }
        catch (Exception ex)
        {
            // The server's message is preferred; any other exception gets the generic retry text.
            app.toast((ex as ApiException)?.message ?? "ההעלאה נכשלה. אפשר לנסות שוב.");
            return null;
        }
    }

    /// <summary>
    /// The payroll pages share one column format: a card can grow as tall as
    /// it needs, but the column is never wider than 620.
    /// </summary>
    /// <param name="kids">The column's content, top to bottom.</param>
    /// <returns>The column control.</returns>
    public static Control column(params Control[] kids)
    {
        var stack = Ui.VS(16, HorizontalAlignment.Left, kids);
        stack.MaxWidth = 620;
        return Ui.Fill(stack);
    }

    /// <summary>
    /// A payroll page's load state: a spinner while the request is out.
    /// </summary>
    /// <returns>The spinner control.</returns>
    public static Control progress() =>
        Ui.Fill(new Panel { Children = { new MSpinner { HorizontalAlignment = HorizontalAlignment.Center } } });

    /// <summary>
    /// Reports the page title, but only when it has changed, so the tab bar
    /// is not updated on every redraw.
    /// </summary>
    /// <param name="tab">The tab whose title this is.</param>
    /// <param name="t">The title.</param>
    public static void title(Guid tab, string t)
    {
        // An unknown tab gives null, which never equals t, so the first call always sets the
        // title.
        if (MRouter.shared.titles.GetValueOrDefault(tab) != t) MRouter.shared.setTitle(tab, t);
    }

    /// <summary>
    /// One choice's whole row: an empty square when the choice is off and a
    /// filled square with a check when it is on, next to the choice's words,
    /// which stay put whether the box is ticked or not.
    /// </summary>
    /// <param name="on">True when the choice is ticked.</param>
    /// <param name="text">The wording for this choice.</param>
    /// <param name="onClick">Run when the row is tapped, or null when the row
    /// only shows.</param>
    /// <param name="end">A control held at the row's far edge, or null. A
    /// disclosure arrow, to say the row opens a picker instead of ticking.
    /// </param>
    /// <returns>The row's control.</returns>
    public static Control tick(bool on, string text, Action? onClick = null, Control? end = null)
    {
        // A ticked box reads as a filled square with its check; an empty one is
        // a hollow square of the same size, so the row's layout never moves.
        var box = new Border
        {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(6),
            Background = on ? W.c.series1 : W.c.surface1,
            BorderBrush = on ? null : W.c.inkMuted,
            BorderThickness = new Thickness(on ? 0 : 1.5),
            Child = on ? Ui.Frame(Ui.Icon(Icons.Check, 14, Brushes.White)) : null
        };

        // The Transparent background makes the empty parts of the row hit-testable, so a tap
        // anywhere on it counts.
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            MinHeight = 40,
            Background = Brushes.Transparent
        };
        box.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(box);

        var label = Ui.T(text, 14.9, 400, align: TextAlignment.Start);
        label.Margin = new Thickness(12, 0, 8, 0);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);

        if (end != null)
        {
            end.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(end, 2);
            row.Children.Add(end);
        }
        // Without onClick the row only shows and takes no taps.
        if (onClick != null) Ui.OnClick(row, onClick);
        return Ui.Fill(row);
    }
}
