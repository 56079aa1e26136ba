namespace Norvirex;

/// <summary>
/// Reads UTC, so the result does not depend on the machine's time zone.
/// </summary>
public static class Clock
{
    /// <summary>
    /// Returns the current UTC time as milliseconds since 1970-01-01 UTC.
    /// </summary>
    public static long nowMillis() =>
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
