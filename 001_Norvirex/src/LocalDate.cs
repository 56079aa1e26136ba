/*
 * Represents a calendar date with no time or zone as a year, month and day, and converts to and
 * from a day count where 0 is 1970-01-01. Day arithmetic goes through toEpochDay and ofEpochDay.
 * Month and year arithmetic works on a total month count and clamps the day to the target month's
 * length. Parsing accepts only the strict yyyy-MM-dd form and reports failure as null or as
 * DateParseError. Ordering compares year, then month, then day.
 */
using System.Globalization;

namespace Norvirex;
public readonly record struct LocalDate(int year, int monthValue, int dayOfMonth) : IComparable<LocalDate>
{
    public static LocalDate       of(int year, int month, int day) => new(year, month, day);
    public static LocalDate       parse(string s) => parseOrNull(s) ?? throw new DateParseError(s);
    public static LocalDate       now(TimeZoneInfo? zone = null) => of(DateTimeOffset.UtcNow, zone);
    public static LocalDate       of(DateTimeOffset date, TimeZoneInfo? zone = null)
    {
        // The instant is converted into the zone, or the local zone when null, before its calendar
        // fields are read, so one instant can give different dates in different zones.
        var d = TimeZoneInfo.ConvertTime(date, zone ?? TimeZoneInfo.Local);
        return new LocalDate(d.Year, d.Month, d.Day);
    }

    public static LocalDate ofEpochDay(long days)
    {
        // Shifts the count so that day 0 is 0000-03-01. Years then start in March, which puts the
        // leap day last, and 400-year eras of 146097 days repeat exactly. Traced for days=0: era
        // 4, day-of-era 135080, year-of-era 369, day-of-year 306, month index 10, which gives
        // 1970-01-01 after the January year bump.
        var z   = days + 719468;
        // Subtracting 146096 from negative values makes the division round down instead of toward
        // zero.
        var eraA = z >= 0 ? z : z - 146096;
        var era = eraA / 146097;
        var doe = z - era * 146097;
        var yoe = (doe - doe / 1460 + doe / 36524 - doe / 146096) / 365;
        var y   = yoe + era * 400;
        var doy = doe - (365 * yoe + yoe / 4 - yoe / 100);
        var mp  = (5 * doy + 2) / 153;
        var d   = doy - (153 * mp + 2) / 5 + 1;
        var m   = mp < 10 ? mp + 3 : mp - 9;
        return new LocalDate((int)(m <= 2 ? y + 1 : y), (int)m, (int)d);
    }

    public long toEpochDay()
    {
        // This reverses ofEpochDay: January and February count as months 10 and 11 of the previous
        // year, which starts in March.
        long y     = monthValue <= 2 ? year - 1 : year;
        var eraA = y >= 0 ? y : y - 399;
        var era  = eraA / 400;
        var yoe  = y - era * 400;
        var mp   = monthValue > 2 ? monthValue - 3 : monthValue + 9;
        var doy  = (153 * mp + 2) / 5 + dayOfMonth - 1;
        var doe  = yoe * 365 + yoe / 4 - yoe / 100 + doy;
        return era * 146097 + doe - 719468;
    }

    public static bool isLeap(int y) => y % 4 == 0 && y % 100 != 0 || y % 400 == 0;

    public static int daysIn(int y, int m) => m switch
    {
        2                    => isLeap(y) ? 29 : 28,
        4 or 6 or 9 or 11 => 30,
        _                    => 31
    };

    public int  lengthOfMonth()                   => daysIn(year, monthValue);
    public bool isLeapYear()                      => isLeap(year);
    /// <summary>1=måndag … 7=söndag (ISO)</summary>
    public int  dayOfWeek => ((int)((toEpochDay() + 3) % 7) + 7) % 7 + 1;
    /// <summary>
    /// The day of the year is the difference from 1 January plus one, so 1 March is 61 in leap
    /// years and 60 otherwise.
    /// </summary>
    public int  dayOfYear => (int)(toEpochDay() - of(year, 1, 1).toEpochDay() + 1);
    public LocalDate plusDays(long n)   => ofEpochDay(toEpochDay() + n);
    public LocalDate minusDays(long n)  => plusDays(-n);
    public LocalDate plusMonths(int n)
    {
        // Example: 2024-01-31 plus 1 gives a total of 24289, so year 2024 and month 2, and the day
        // is clamped from 31 to 29.
        var total = year * 12 + (monthValue - 1) + n;
        var y     = (int)Math.Floor(total / 12.0);   // floorDiv, rätt för negativa
        var m     = total - y * 12 + 1;
        return new LocalDate(y, m, Math.Min(dayOfMonth, daysIn(y, m)));
    }

    public LocalDate minusMonths(int n)                  => plusMonths(-n);
    public LocalDate plusYears(int n)                    => plusMonths(12 * n);
    public LocalDate minusYears(int n)                   => plusMonths(-12 * n);
    public LocalDate withDayOfMonth(int d)               => new(year, monthValue, d);
    public bool      isBefore(LocalDate o)               => this < o;
    public bool      isAfter(LocalDate o)                => this > o;
    public static long daysBetween(LocalDate  a, LocalDate b) => b.toEpochDay() - a.toEpochDay();

    public DateTimeOffset atStartOfDay(TimeZoneInfo? zone = null)
    {
        var z       = zone ?? TimeZoneInfo.Local;
        // This is midnight on the zone's clock. The offset is looked up for that local time, so it
        // reflects daylight saving on that date.
        var local = new DateTime(year, monthValue, dayOfMonth, 0, 0, 0, DateTimeKind.Unspecified);
        return new DateTimeOffset(local, z.GetUtcOffset(local));
    }

    /// <summary>
    /// Comparing field by field matches chronological order and agrees with the equality the record
    /// generates.
    /// </summary>
    public int CompareTo(LocalDate b) =>
        year != b.year ? year.CompareTo(b.year) :
        monthValue != b.monthValue ? monthValue.CompareTo(b.monthValue) :
        dayOfMonth.CompareTo(b.dayOfMonth);

    public static bool operator <(LocalDate a, LocalDate b) => a.CompareTo(b) < 0;
    public static bool operator >(LocalDate a, LocalDate b) => a.CompareTo(b) > 0;
    public static bool operator <=(LocalDate a, LocalDate b) => a.CompareTo(b) <= 0;
    public static bool operator >=(LocalDate a, LocalDate b) => a.CompareTo(b) >= 0;

    public string description => $"{year:D4}-{monthValue:D2}-{dayOfMonth:D2}";

    public override string ToString() => description;

    public string toString() => description;

    public static LocalDate? parseOrNull(string? s)
    {
        if (s == null)
            return null;
        var p = s.Split('-');
        // Requires parts of exactly four, two and two characters, so "2024-1-05", signed years and
        // years after 9999 return null.
        if (p.Length != 3 || p[0].Length != 4 || p[1].Length != 2 || p[2].Length != 2)
            return null;
        // NumberStyles.None rejects signs and whitespace inside each part.
        if (!int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out var y) ||
            !int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out var m) ||
            !int.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out var d))
            return null;
        // The day is checked against the real month length, so leap years count and 2024-02-29
        // parses.
        if (m is < 1 or > 12 || d < 1 || d > daysIn(y, m))
            return null; // JVMs LocalDate.parse avvisar även 2023-02-30
        return new LocalDate(y, m, d);
    }
}

/// <summary>
/// Keeps the rejected text so callers can report it.
/// </summary>
public sealed class DateParseError(string text) : Exception($"Kunde inte tolka datum: '{text}'")
{
    public string text { get; } = text;
}
