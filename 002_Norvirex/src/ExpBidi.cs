using Microsoft.Win32;
using System;
using System.Linq;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Norvirex;

namespace Norvirex;

/// <summary>
/// Helpers for laying out text that mixes right-to-left and left-to-right scripts.
/// </summary>
public static class ExpBidi {
    /// <summary>Text without any strong right-to-left letter is laid out left to right.</summary>
    public static T neutralLtr<T>(this T t) where T : TextBlock {
        if (!Natural.firstStrongRtl(t.Text!).HasValue) t.FlowDirection = FlowDirection.LeftToRight;
        return t;
    }

    /// <summary>Joins the last two words of each wrapping text with a no-break space, so the last word
    ///    is never left alone on its own line.</summary>
    public static T keepLastTwo<T>(this T c) where T : Control {
        if (c is TextBlock t) {
            // Text that does not wrap is left as it is, and so is text that already holds a
            // no-break space, so a second pass changes nothing.
            if (t.TextWrapping == TextWrapping.NoWrap || t.Text == null || t.Text.Contains('\u00A0')) return c;
            string line = t.Text, core = line.TrimEnd();
            int sp = core.LastIndexOf(' ');
            // only a SEPARATING space qualifies
            if (sp > 0 && core[sp - 1] != ' ') t.Text = core[..sp] + '\u00A0' + core[(sp + 1)..] + line[core.Length..];
            return c;
        }
        // The child list is copied first, since each child is changed while the walk is still
        // going.
        foreach (var ch in c.GetLogicalChildren().OfType<Control>().ToList()) keepLastTwo(ch);
        return c;
    }
}
