namespace Norvirex;

/// <summary>
/// The palette the screens draw with. Set it before building a window; brushes read from it are
/// kept by what was built, so a theme switch rebuilds the screens.
/// </summary>
public static class W
{
    public static Palette c = new(false);
}
