using Avalonia.Controls;
using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// An amount with its agorot drawn small (AgorotAmount), in a colour of its own when given; bold
/// is weight 700.
/// </summary>
public static class MAmount
{
    public static TextBlock Make(string text, double size = 14.9, int weight = 400, IBrush? color = null, bool bold = false)
    {
        var t = AgorotAmount.Make(text, size, bold ? 700 : weight);
        if (color != null) t.Foreground = color;
        return t;
    }
}
