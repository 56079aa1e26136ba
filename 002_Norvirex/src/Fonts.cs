using Avalonia.Media;

namespace Norvirex;

/// <summary>
/// The app's type. No font files ship, so Rubik stands for the platform's default family. Page
/// sizes are the design's units, drawn at 0.85 of their number (DeskText.T divides the desk's px
/// sizes by the same factor).
/// </summary>
public static class Fonts
{
    public static FontFamily Rubik => FontFamily.Default;

    /// The font size a design size is drawn at; e.g. 15.4 gives about 13.1.
    public static double rubik(double size) => size * 0.85;

    /// A CSS-style weight number (400 regular, 600 semibold, 700 bold).
    public static FontWeight Weight(int weight) => (FontWeight)weight;
}
