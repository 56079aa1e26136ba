/*
 * Builds the floating-label text field and the clickable box used by the non-editable fields.
 * FloatLabel makes a pill pulled up over the top border and painted with the field's background so
 * it cuts the border line. MFloatField stacks an editable TextBox, a self-drawn ring and that
 * label in one Panel, so the later children draw over the earlier ones. FloatBox wraps display
 * content and a chevron in a bordered box.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// Floating-label fields: transparent 42px box, the label straddled on the TOP
// border. Amount fields center the text; ltr fields run left-to-right with
// left alignment.

static class FloatLabel
{
    // The straddled label pill.
    public static Border Make(string label, IBrush bg)
    {
        // The -8 top margin lifts the pill across the border, and turning off hit testing lets
        // clicks pass through to the field underneath.
        var l = new Border
        {
            Child = Ui.T(label, 12, 400, W.c.ink2),
            Padding = new Avalonia.Thickness(3, 0),
            Background = bg ?? W.c.surface1, // behind the border
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(6, -8, 0, 0), // left inset 6
            IsHitTestVisible = false,
        };
        return l;
    }
}

public sealed class MFloatField : Panel
{
    public readonly TextBox box;
    readonly Border ring;
    /// <summary>
    /// Raised only when the text differs from the last text raised, or from the initial text.
    /// </summary>
    public event Action<string> changed;

    public MFloatField(string label, string text, IBrush bg = null,
                       bool amount = false, bool ltr = false, string name = null,
                       Action onBlur = null)
    {
        Height = 42;
        box = new TextBox
        {
            Text = text, Name = name,
            FontFamily = Fonts.Rubik, FontSize = Fonts.rubik(15.4),
            Foreground = W.c.ink1, CaretBrush = W.c.ink1,
            Padding = new Thickness(10, 0), MinHeight = 0, Height = 42,
            VerticalContentAlignment = VerticalAlignment.Center,
            SelectionBrush = W.c.deskSel, SelectionForegroundBrush = Brushes.White,
        };
        MField.Plain(box);

        // When amount and ltr are both set, amount wins and the text stays centered.
        if (amount) box.TextAlignment = TextAlignment.Center;
        else if (ltr) { box.FlowDirection = FlowDirection.LeftToRight; box.TextAlignment = TextAlignment.Left; }

        // The self-drawn ring: 1px border at rest, 2px series1 while focused.
        ring = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(7),
            BorderBrush = W.c.border, BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        box.GotFocus += (_, _) => { ring.BorderBrush = W.c.series1; ring.BorderThickness = new Thickness(2); };
        // Leaving the box restores the 1px ring before running onBlur, and Enter runs the same
        // callback.
        box.LostFocus += (_, _) => { ring.BorderBrush = W.c.border; ring.BorderThickness = new Thickness(1); onBlur?.Invoke(); };
        // Enter commits like leaving the box.
        if (onBlur != null)
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) onBlur(); };
        // Amounts are reformatted as typed; listeners hear only real changes.
        bool editing = false; string last = text;
        // Setting box.Text inside this handler raises TextChanged again, so the editing flag makes
        // that nested call return at once. After reformatting, the caret moves to the end.
        // Listeners receive the formatted text, not the typed text.
        box.TextChanged += (_, _) =>
        {
            if (editing) return;
            string t = box.Text ?? "";
            if (amount)
            {
                string f = G.amountText(t);
                if (f != t) { editing = true; box.Text = f; box.CaretIndex = f.Length; editing = false; t = f; }
            }
            // A reformat that lands back on the last reported text raises nothing.
            if (t == last) return;
            last = t; changed?.Invoke(t);
        };

        Children.Add(box);
        // The ring goes after the box so it draws on top, and because it is not hit-testable,
        // clicks still reach the box.
        Children.Add(ring);
        Children.Add(FloatLabel.Make(label, bg));
    }
}

static class FloatBox
{
    // The clickable field box: the content, a chevron after it, a 7px ring.
    public static Border Make(Control text)
    {
        // The content takes the remaining width, and the chevron sizes to itself at the end.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        g.Children.Add(text);
        var chev = new IconView(Icons.Chevron, 17, W.c.icon2)
        {
            Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(chev, 1);
        g.Children.Add(chev);
        // A transparent background, unlike a null one, makes the whole box respond to clicks, not
        // only the text and chevron.
        return new Border
        {
            Child = g, Padding = new Thickness(10, 0), Height = 42,
            CornerRadius = new Avalonia.CornerRadius(7),
            BorderBrush = W.c.border, BorderThickness = new Thickness(1),
            Background = Brushes.Transparent, Cursor = Ui.Hand,
        };
    }
}
