using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Linq;
namespace Norvirex;

// A minus receipt and the document it cancels, shown from either end: from the receipt the line
// runs "מבטלת את" and names the document it cancels, from that document it runs "בוטלה ב" and
// names the receipt. Under it comes the reason kept for that side.
public static class MMinusPairRow
{
    public static Control Make(Doc d, MinusRef other, System.Action<string> open)
    {
        // The receipt side shows its credit reason, the cancelled side its void reason; a missing
        // reason counts as empty.
        var reason = ((d.isMinusReceipt ? d.creditReason : d.voidReason) ?? "").Trim();
        var which = (other.typeName.Length > 0 ? I18n.t(other.typeName) : I18n.t("קבלה")) + (other.number.Length > 0 ? " | " + other.number : "");

        // The other document is named inside the line, in the series colour.
        var title = new TextBlock
        {
            FontFamily = Fonts.Rubik, FontSize = Fonts.rubik(15.4), FontWeight = FontWeight.Bold,
            Foreground = W.c.ink1, TextWrapping = TextWrapping.Wrap,
        };
        // The translated line is split around "{0}" so the other document's name can take its own
        // colour.
        var line = I18n.t(d.isMinusReceipt ? "מבטלת את {0}" : "בוטלה ב{0}");
        var at = line.IndexOf("{0}", System.StringComparison.Ordinal);
        title.Inlines = new InlineCollection
        {
            new Run(at >= 0 ? line.Substring(0, at) : line + " "),
            new Run(which) { Foreground = W.c.seriesInk },
            new Run(at >= 0 ? line.Substring(at + 3) : "") { },
        };
        // The reason is left out of the subline when empty, so no trailing separator is shown.
        var sub = string.Join(" · ", new[] { I18n.t("מיום {0}").Replace("{0}", G.heDate(other.date)), reason.Length > 0 ? reason : null }.Where(s => s != null));

        var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        inner.Children.Add(Ui.VS(4, HorizontalAlignment.Left, new Control?[] { title, Ui.TV(sub, 13.5, 400, W.c.inkMuted) }));
        var chevron = new IconView(Icons.ChevronForward, 18, W.c.inkMuted) { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(chevron, 1);
        inner.Children.Add(chevron);
        var card = new Border
        {
            Child = inner, Padding = new Thickness(15, 13), CornerRadius = new CornerRadius(14),
            Background = W.c.surface1, Cursor = Ui.Hand,
        };
        Ui.OnClick(card, () => open(other.id));
        return card;
    }
}
