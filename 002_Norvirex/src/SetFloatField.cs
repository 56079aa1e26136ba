/*
 * A text input with a caption that sits across its top border. The panel stacks the text box, a
 * rounded ring that thickens while the box has focus, and the caption. Typed text goes through
 * optional amount formatting and an optional filter, is written back into the box, and is raised
 * through changed only when it differs from the last value. The editing flag keeps these internal
 * writes from re-entering the TextChanged handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;

namespace Norvirex;

public sealed class SetFloatField : Panel
{
    public readonly TextBox box;
    private readonly Border ring;
    private readonly Func<string, string> filter;
    private readonly bool amount;
    /// <summary>
    /// Most recent value either set through Text or reported through changed; an equal value is not
    /// raised again.
    /// </summary>
    private string last;
    /// <summary>
    /// True only while this class writes box.Text itself, so TextChanged returns early.
    /// </summary>
    private bool editing;
    public event Action<string> changed;
    public string Text
    {
        get => box.Text ?? "";
        // Writes the box without raising changed and records the value, so typing the same text
        // afterwards also stays silent.
        set
        {
            if ((box.Text ?? "") == value) return;
            editing = true;
            box.Text = value;
            editing = false;
            last = value;
        }
    }
    public SetFloatField(string label, string text = "", IBrush bg = null, bool amount = false, bool ltr = false, string name = null, Action onBlur = null, int maxLength = 0, Func<string, string> filter = null,
        string key = null, Action changed = null, double height = 42)
    {
        // key is the name, changed a handler of the changed event, under the names callers use
        name ??= key;
        // Adapts the parameterless handler by discarding the string.
        if (changed != null) this.changed += _ => changed();
        this.filter = filter;
        this.amount = amount;
        last = text;
        Height = height;
        box = new TextBox
        {
            Text = text,
            Name = name,
            FontFamily = Fonts.Rubik,
            FontSize = Fonts.rubik(15.4),
            Foreground = W.c.ink1,
            CaretBrush = W.c.ink1,
            Padding = new Thickness(10, 0),
            MinHeight = 0,
            Height = height,
            VerticalContentAlignment = VerticalAlignment.Center,
            SelectionBrush = W.c.deskSel,
            SelectionForegroundBrush = Brushes.White,
            MaxLength = maxLength,
        };
        MField.Plain(box);
        if (amount) box.TextAlignment = TextAlignment.Center;
        else if (ltr)
        {
            box.FlowDirection = FlowDirection.LeftToRight;
            box.TextAlignment = TextAlignment.Left;
        }
        ring = new Border
        {
            CornerRadius = new CornerRadius(7),
            BorderBrush = W.c.border,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
        };
        box.GotFocus += (_, _) => { ring.BorderBrush = W.c.series1; ring.BorderThickness = new Thickness(2); };
        box.LostFocus += (_, _) => { ring.BorderBrush = W.c.border; ring.BorderThickness = new Thickness(1); onBlur?.Invoke(); };
        // Amount formatting runs before the filter. For example, if a filter drops spaces, typing
        // "1 2" is rewritten to "12" and the caret moves to index 2.
        box.TextChanged += (_, _) =>
        {
            if (editing) return;
            var t = box.Text ?? "";
            var formatted = this.amount ? G.amountText(t) : t;
            if (this.filter != null) formatted = this.filter(formatted);
            if (formatted != t) { editing = true; box.Text = formatted; box.CaretIndex = formatted.Length; editing = false; }
            if (formatted == last) return;
            last = formatted;
            this.changed?.Invoke(formatted);
        };
        // Enter runs the same callback as losing focus.
        if (onBlur != null) box.KeyDown += (_, e) => { if (e.Key == Key.Enter) onBlur(); };
        Children.Add(box);
        // Added after the box so the ring draws over it, while hit testing is off so clicks still
        // reach the box.
        Children.Add(ring);
        // The negative top margin lifts the caption onto the ring's top edge, and its background
        // hides the ring behind the text.
        Children.Add(new Border
        {
            Child = Ui.T(label, 12),
            Padding = new Thickness(3, 0),
            Background = bg ?? W.c.surface1,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(6, -8, 0, 0),
            IsHitTestVisible = false,
        });
        Ui.Fill(this);
    }
}
