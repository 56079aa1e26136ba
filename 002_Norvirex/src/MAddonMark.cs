using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norvirex;

/// <summary>The sales-channel mark in the Add a Shop list and on the channel's own page: a purple
/// Woo word, Wix's word on the plane, an orange bolt for Zapier and, for anything else, a green bag —
/// every one a 40pt cornered tile, always laid out left to right.</summary>
public static class MAddonMark
{
    public static Control Make(string kind)
    {
        // the word mark: one font line, centred
        static Border Word(string t, IBrush bg, IBrush? fg = null) => Addon.letterTile(t, bg, font: 13, fg: fg);

        Border tile;
        // Any kind other than the three listed, including an empty string, gets the bag tile.
        switch (kind)
        {
            case "woo": tile = Word("Woo", Addon.C(0xFF7F54B3), fg: null); break;
            // Wix sits on the plane fill, so its word takes ink1 instead of letterTile's white
            // default.
            case "wix": tile = Word("Wix", W.c.plane, fg: W.c.ink1); break;
            // This tile is built by hand at the same 40×40 size and radius 11 as the others.
            case "zap":
                tile = new Border
                {
                    Width = 40, Height = 40, CornerRadius = new CornerRadius(11),
                    Background = Addon.dyn(0xFFFFE9DE, 0xFF3A2A22),
                    Child = new IconView(Icons.Bolt, 22, Addon.C(0xFFFF4F00)) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                };
                break;
            default:
                // Radius 11 is passed explicitly to match letterTile at its default size: 40 × 11
                // / 40 = 11.
                tile = Addon.iconTile(Icons.BxBag, Addon.C(0xFF5E8E3E), Addon.dyn(0xFFE8F0E2, 0xFF27301F), 11);
                break;
        }
        // every tile runs left-to-right whatever the dialog language: the word is part of the brand mark
        tile.FlowDirection = FlowDirection.LeftToRight;
        return tile;
    }
}
