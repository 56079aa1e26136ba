using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

// The document title: a 42-tall transparent box with a 7px ring, a chevron
// button (29px, r6, hover wash) opening the example titles, and a
// "כותרת המסמך" caption that moves onto the top border on focus or when filled.
public sealed class MTitleCombo : Panel
{
    readonly TextBox box;
    readonly Border frame;
    readonly TextBlock inside;
    readonly Border onFrame;

    public MTitleCombo(string text, Action<string> changed)
    {
        Height = 42;

        box = new TextBox
        {
            Text = text, Name = "ed.title",
            FontFamily = Fonts.Rubik, FontSize = Fonts.rubik(15.4),
            Foreground = W.c.ink1, CaretBrush = W.c.ink1,
            PlaceholderForeground = W.c.inkMuted,
            Padding = new Thickness(0), MinHeight = 0,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            SelectionBrush = W.c.deskSel, SelectionForegroundBrush = Brushes.White,
        };
        MField.Plain(box);

        // The chevron, 19px, on a 29x29 transparent r6 button.
        var glyph = new IconView(Icons.Chevron, 19, W.c.icon)
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var btn = new Border
        {
            Child = glyph, Width = 29, Height = 29, CornerRadius = new Avalonia.CornerRadius(6),
            Background = Brushes.Transparent, Cursor = Ui.Hand,
            VerticalAlignment = VerticalAlignment.Center,
        }.Tip("הצעות לכותרת");
        btn.PointerEntered += (_, _) => btn.Background = W.c.wash;
        btn.PointerExited += (_, _) => btn.Background = Brushes.Transparent;
        Ui.OnClick(btn, () =>
        {
            // Groups as disabled headers over their examples.
            var m = new MenuFlyout();
            // Each group adds a disabled header item followed by its examples, so groups read as
            // unclickable labels over the choices that can be picked.
            foreach (var (group, items) in G.TITLE_SUGGESTIONS)
            {
                m.Items.Add(new MenuItem
                {
                    Header = I18n.t(group),
                    IsEnabled = false,
                });
                foreach (var (label, value) in items)
                {
                    var it = new MenuItem { Header = I18n.t(label) };
                    // The value is translated once, when the menu is built, so the text put in the
                    // box is the localized example.
                    var v = I18n.t(value);
                    // Picking an example fills the field, refocuses it and moves the caret to the end.
                    it.Click += (_, _) =>
                    {
                        box.Text = v;
                        // Focus comes before the caret move so the caret ends up at the end of the
                        // inserted example.
                        box.Focus();
                        box.CaretIndex = v.Length;
                    };
                    m.Items.Add(it);
                }
            }
            m.ShowAt(btn);
        });

        // The frame holds the box and the chevron button.
        var rowG = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        rowG.Children.Add(box);
        Grid.SetColumn(btn, 1);
        rowG.Children.Add(btn);
        frame = new Border
        {
            Child = rowG, Padding = new Thickness(10, 0, 6, 0), Height = 42,
            CornerRadius = new Avalonia.CornerRadius(7),
            BorderBrush = W.c.border, BorderThickness = new Thickness(1),
        };

        // The caption inside the empty, unfocused field.
        inside = Ui.T("כותרת המסמך", 13.8, 400, W.c.ink2);
        inside.Margin = new Thickness(10, 0, 0, 0);
        inside.HorizontalAlignment = HorizontalAlignment.Left;
        inside.IsHitTestVisible = false;
        // On a focused or filled field, the caption sits straddled on the top border.
        onFrame = FloatLabel.Make("כותרת המסמך", W.c.surface1);
        box.GotFocus += (_, _) => refresh();
        box.LostFocus += (_, _) => refresh();
        string last = text;
        // refresh runs on every text change, even one with no real change, so caption visibility
        // follows an empty or filled box; changed gets only real differences from the last text.
        box.TextChanged += (_, _) => { refresh(); var t = box.Text ?? ""; if (t == last) return; last = t; changed(t); };

        // A click anywhere on the control focuses the box.
        Ui.OnClick(this, () =>
        {
            // Clicks on the chevron button are handled by its own click, but any other click
            // focuses the box, which updates the caption through GotFocus.
            if (!box.IsFocused) box.Focus();
        });

        Children.Add(frame);
        Children.Add(inside);
        Children.Add(onFrame);
        // The first refresh sets the caption state from the initial text before any focus event.
        refresh();
    }

    /// <summary>
    /// Inside caption and on-frame caption are always mutually exclusive: exactly one is visible.
    /// </summary>
    void refresh()
    {
        var f = box.IsFocused; var has = (box.Text ?? "").Length > 0;
        // The placeholder shows only once the floating caption is up, so it never shows at the
        // same time as the inside caption.
        box.PlaceholderText = (f || has) ? I18n.t("הזנה או בחירה מהדוגמאות") : null;
        inside.IsVisible = !(f || has);
        onFrame.IsVisible = f || has;
        // The focus ring: 2px series1 while focused, 1px border otherwise.
        frame.BorderBrush = f ? W.c.series1 : W.c.border;
        frame.BorderThickness = new Thickness(f ? 2 : 1);
    }
}
