using System;

namespace Norvirex;

/// <summary>
/// The small decoded-image maps the synchronous rows read — the platform's cache
/// installing its eviction through `forget`.
/// </summary>
public static class ClientLogoCache
{
    /// <summary>The platform's cache clear.</summary>
    public static Action forget = () => { };
}

/// <summary>
/// Starts as a no-op until the platform installs its eviction, like ClientLogoCache.
/// </summary>
public static class ChequePictureCache
{
    public static Action forget = () => { };
}
