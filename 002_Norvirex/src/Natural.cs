/*
 * Sets a TextBlock's direction from its text. When the first strong letter's direction differs
 * from I18n.rtl, the block is flipped and its Start/End alignment is swapped. The original
 * alignment is kept in a weak table and restored once the text matches the UI direction again.
 * apply updates the block once and then again on every Text change.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;


namespace Norvirex
{
    public static class Natural
    {
        /// <summary>
        /// Weak keys do not keep blocks alive, and an entry's presence marks a block that is
        /// currently flipped.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBlock, Was> turned = new ConditionalWeakTable<TextBlock, Was>();
        private sealed class Was { public TextAlignment align; }

        public static void apply(TextBlock t)
        {
            update(t);
            t.PropertyChanged += new EventHandler<AvaloniaPropertyChangedEventArgs>((_, e) =>
            { if (e.Property == TextBlock.TextProperty) update(t); });
        }

        private static void update(TextBlock t)
        {
            bool? rtl = firstStrongRtl(t.Text);
            if (rtl is bool b && b != I18n.rtl)
            {
                // The alignment is saved only on the first flip, so later flips swap from the
                // original instead of toggling back.
                if (!turned.TryGetValue(t, out Was w)) { w = new Was { align = t.TextAlignment }; turned.Add(t, w); }
                t.FlowDirection = b ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
                t.TextAlignment = w.align switch
                {
                    TextAlignment.Start => TextAlignment.End,
                    TextAlignment.End => TextAlignment.Start,
                    _ => w.align,
                };
            }   else if (turned.TryGetValue(t, out Was was))
            {
                t.ClearValue(Visual.FlowDirectionProperty);
                t.TextAlignment = was.align;
                turned.Remove(t);
            }
            // Appends a right-to-left mark when right-to-left text ends with a Latin letter
            // followed by neutral characters, so trailing punctuation stays on the right-to-left
            // side. Setting Text re-enters update, but the mark now ends the string, so nothing is
            // appended twice.
            if (rtl == true && t.Text is string s && endsLatinThenNeutral(s))
                t.Text = s + "\u200F";
        }


        private static bool endsLatinThenNeutral(string s)
        {
            int i = s.Length - 1;
            while (i >= 0 && !char.IsLetterOrDigit(s[i]) && s[i] != '\u200F' && s[i] != '\u200E' && !char.IsSurrogate(s[i])) i--;
            // At least one trailing neutral character is needed, since i must be below the last
            // index. For example, "abc." qualifies but "abc" does not.
            return i >= 0 && i < s.Length - 1 && char.IsLetter(s[i]) && firstStrongRtl(s[i].ToString()) == false;
        }

        /// <summary>
        /// Returns true for a first letter in the Hebrew/Arabic script ranges or their presentation
        /// forms, and false for any other first letter. Directional marks decide directly.
        /// Surrogates and non-letters are skipped, and null means no deciding character was found.
        /// </summary>
        public static bool? firstStrongRtl(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            foreach (char c in s)
            {
                if (c == '\u200F') return true;
                if (c == '\u200E') return false;
                if (char.IsSurrogate(c) || !char.IsLetter(c)) continue;
                if (c >= '\u0590' && c <= '\u08FF' || c >= '\uFB1D' && c <= '\uFDFF' || c >= '\uFE70' && c <= '\uFEFF') return true;
                return false;
            }
            return null;
        }
    }
}
