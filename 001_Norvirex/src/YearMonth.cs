/*
 * A year and month without a day, with month arithmetic, comparison and a strict yyyy-MM parser.
 * Arithmetic is delegated to LocalDate by anchoring on the first day of the month, and month
 * length comes from LocalDate.daysIn.
 */
using System.Globalization;

namespace Norvirex;
public readonly record struct YearMonth(int year, int monthValue) : IComparable<YearMonth>
{
    public static YearMonth of(int year, int month) => new(year, month);
    public static YearMonth from(LocalDate d)       => new(d.year, d.monthValue);

    public static YearMonth  now(TimeZoneInfo? zone = null) => from(LocalDate.now(zone));
    public static YearMonth  parse(string s) => parseOrNull(s) ?? throw new DateParseError(s);

    public YearMonth plusMonths(int n)
    {
        // Anchoring on day 1 means LocalDate's day clamping never applies, so only year and month
        // carry over. For example, 2023-12 plus 1 gives 2024-01.
        var d = atDay(1).plusMonths(n);
        return new YearMonth(d.year, d.monthValue);
    }

    public YearMonth minusMonths(int n) => plusMonths(-n);
    public YearMonth plusYears(int n)   => plusMonths(12 * n);
    public YearMonth minusYears(int n)  => plusMonths(-12 * n);

    public LocalDate atDay(int d)        => new(year, monthValue, d);
    /// <summary>
    /// lengthOfMonth accounts for leap years, so 2024-02 ends on the 29th.
    /// </summary>
    public LocalDate atEndOfMonth() => new(year, monthValue, lengthOfMonth());
    public int       lengthOfMonth()     => LocalDate.daysIn(year, monthValue);
    public bool      isBefore(YearMonth o)  => this < o;
    public bool      isAfter(YearMonth o)   => this > o;
    /// <summary>
    /// Year first, then month, which orders values chronologically.
    /// </summary>
    public int CompareTo(YearMonth b) => year != b.year ? year.CompareTo(b.year) : monthValue.CompareTo(b.monthValue);

    public static bool operator <(YearMonth a, YearMonth b) => a.CompareTo(b) < 0;
    public static bool operator >(YearMonth a, YearMonth b) => a.CompareTo(b) > 0;
    public static bool operator <=(YearMonth a, YearMonth b) => a.CompareTo(b) <= 0;
    public static bool operator >=(YearMonth a, YearMonth b) => a.CompareTo(b) >= 0;
    public string description => $"{year:D4}-{monthValue:D2}";

    public override string ToString() => description;

    public string toString() => description;

    public static YearMonth? parseOrNull(string? s)
    {
        if (s == null)
            return null;
        var p = s.Split('-');
        // Exactly a four-digit year and a two-digit month are required, so "2024-1" and
        // "2024-01-05" return null.
        if (p.Length != 2 || p[0].Length != 4 || p[1].Length != 2)
            return null;
        if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out var y) ||
            !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m))
            return null;
        // Unlike LocalDate.parseOrNull, there is no day to check, only the month range.
        if (m is < 1 or > 12)
            return null;
        return new YearMonth(y, m);
    }
}
