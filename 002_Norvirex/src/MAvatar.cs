using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Norvirex;

// A round mark with the first letter of a name. The number picks one of the shared tints, so a
// client keeps its colour; 0 (no number) takes the plain avatar blue.
public static class MAvatar
{
    public static Control Make(string name, int number, double size)
    {
        var tints = new[] { MTint.blue.ink, MTint.green.ink, MTint.violet.ink, MTint.amber.ink };
        return new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
            Background = number > 0 ? tints[number % tints.Length] : W.c.avatar,
            Child = Ui.TV(G.firstLetter(name), size * 0.42, 650, Brushes.White, 1).Centered(),
        };
    }
}
