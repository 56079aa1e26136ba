using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;

namespace Norvirex;

/// <summary>The page rules' numbered steps, each with its own content slot right under the text
/// (the Microsoft provider's two account links, where they belong to the steps). Stateless like
/// MNote.</summary>
public static class MBoxSteps
{
    /// <summary>`under(i)` is the content slot beneath step i's text (null for nothing).</summary>
    public static Control Make(IReadOnlyList<string> steps, Func<int, Control?>? under = null)
    {
        // With no steps, this returns just the empty padded column.
        var col = new StackPanel { Spacing = 12, Margin = new Thickness(16, 4, 16, 16) };
        for (var i = 0; i < steps.Count; i++)
        {
            // the step number, settled inside its 24 disc
            var num = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(12),
                Background = W.c.plane,
                VerticalAlignment = VerticalAlignment.Top,
                Child = Ext.With(Ui.TV($"{i + 1}", 13.2, 600, null, 1), x =>
                {
                    x.HorizontalAlignment = HorizontalAlignment.Center;
                    x.VerticalAlignment = VerticalAlignment.Center;
                }),
            };
            var text = Ext.With(Ui.T(steps[i], 14.9, 400), x =>
            {
                // The 10-DIP left margin separates the text from the disc. The 2-DIP top nudge
                // brings the text's first line closer to the disc's centre.
                x.Margin = new Thickness(10, 2, 0, 0);
                x.VerticalAlignment = VerticalAlignment.Top;
            });
            var r = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            r.Children.Add(num);
            Grid.SetColumn(text, 1);
            r.Children.Add(text);
            var step = new StackPanel { Spacing = 10 };
            step.Children.Add(r);
            // `under` is called once per step with the 0-based index, while the shown number is i
            // + 1.
            var u = under?.Invoke(i);
            if (u is not null)
            {
                // 34 = the 24 disc + the text's 10 left margin, so the slot lines up under the
                // step text.
                u.Margin = new Thickness(34, 0, 0, 0);
                // A control with the "fill" class keeps its own alignment to span the row. Any
                // other control is left-aligned at its natural width.
                if (!u.Classes.Contains("fill")) u.HorizontalAlignment = HorizontalAlignment.Left;
                step.Children.Add(u);
            }
            col.Children.Add(step);
        }
        return Ui.Fill(col);
    }
}
