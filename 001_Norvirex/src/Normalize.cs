namespace Norvirex;

public sealed class IsoLocalDateFormat
{
    public string format(LocalDate d) => d.description;
    public LocalDate parse(string s) => LocalDate.parse(s);
}

public static class IlId
{
    public const string ERROR = "מספר לא תקין";

    public static string? canon(string? raw)
    {
        // Only ASCII digits count; 5 to 9 of them are accepted and left-padded with zeros to 9,
        // e.g. "12345" becomes "000012345".
        var d = G.asciiDigitsOf(raw);
        if (d.Length < 5 || d.Length > 9) return null;
        var padded = d.PadLeft(9, '0');
        var sum = 0;
        for (var i = 0; i < padded.Length; i++)
        {
            // Digits alternate weights 1 and 2 from the left, and two-digit products fold by
            // subtracting 9, e.g. 8*2=16 becomes 7.
            var n = (padded[i] - '0') * (1 + (i % 2));
            if (n > 9) n -= 9;
            sum += n;
        }
        // The sum must be a multiple of 10, and all zeros is rejected even though its sum is 0.
        return (sum % 10 == 0 && padded != "000000000") ? padded : null;
    }

    public static bool valid(string? raw) => canon(raw) != null;
    // Should the form nag about this id yet? Once it has enough
    // digits to be an id, or the user already touched the box but
    // hasn't finished a valid one.
    public static bool nag(string? raw, bool left)
        => !valid(raw) && (G.asciiDigitsOf(raw).Length >= 9
          || (left && StringExt.isNotBlank(raw)));
}

public sealed record FreqEntry(double score, long at);
