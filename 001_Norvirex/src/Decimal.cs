/*
 * Decimal helpers: a strict parser that checks the shape of the text by hand before passing it to
 * decimal.TryParse, plus arithmetic and comparison extension methods, and rounding to a fixed
 * number of fractional digits. setScale does the rounding and is also used by divide. It rounds
 * the magnitude, using RoundUp for the up, floor and ceiling modes, then restores the sign.
 * toPlainString and scale both depend on stripTrailingZeros to normalize the internal scale first.
 */
using System.Globalization;

namespace Norvirex;

public static class DecimalExt
{
    /// <summary>
    /// Parsar text till decimal.
    /// Accepterar "-123", "123.45", "1e10", "1.5E-3", "+42".
    /// Avvisar "", "abc", "1e", ".", "1,5", "1.2.3" etc.
    /// </summary>
    public static decimal? strict(string? text)
    {
        // A null text gives an empty span, so null and "" both return null here.
        var s = text.AsSpan();
        if (s.IsEmpty)
            return null;

        // Only one leading sign is skipped, so "+-1" finds no digits and returns null.
        if (s[0] == '+' || s[0] == '-')
            s = s[1..];

        var digits = 0;
        var i      = 0;

        while (i < s.Length && s[i] is >= '0' and <= '9')
        {
            digits++;
            i++;
        }

        if (i < s.Length && s[i] == '.')
        {
            i++;
            while (i < s.Length && s[i] is >= '0' and <= '9')
            {
                digits++;
                i++;
            }
        }

        // Digits on both sides of the point count together, so "5.", ".5" and "5" pass and "."
        // alone is rejected.
        if (digits == 0)
            return null;

        if (i < s.Length && (s[i] == 'e' || s[i] == 'E'))
        {
            i++;
            if (i < s.Length && (s[i] == '+' || s[i] == '-'))
                i++;
            var expDigits = 0;
            while (i < s.Length && s[i] is >= '0' and <= '9')
            {
                expDigits++;
                i++;
            }

            // An exponent marker needs at least one digit, which rejects "1e" and "1e+".
            if (expDigits == 0)
                return null;
        }

        // Any leftover character, such as a comma or a second point, makes the whole text invalid.
        if (i != s.Length)
            return null;

        // Only a '+' is removed here, so a '-' reaches TryParse and gives a negative value. Text
        // that has the right shape but lies outside decimal's range, such as "1e30", makes
        // TryParse fail and also returns null.
        var source = text!;
        if (source.StartsWith('+'))
            source = source[1..];
        return decimal.TryParse(source, NumberStyles.Float, CultureInfo.InvariantCulture, out var result)
               ? result
               : null;
    }

    public static int signum(this decimal d) =>
        d < 0 ? -1 : d > 0 ? 1 : 0;

    public static decimal abs(this decimal d) => d < 0 ? -d : d;

    public static decimal negate(this decimal d) => -d;

    public static int compareTo(this decimal d, decimal other) =>
        d < other ? -1 : d > other ? 1 : 0;

    /// <summary>
    /// Trailing zeros are stripped first, so 1.500m prints as "1.5" while 100m stays "100".
    /// </summary>
    public static string toPlainString(this decimal d) => 
        stripTrailingZeros(d).ToString(CultureInfo.InvariantCulture);
    public static decimal         stripTrailingZeros(this decimal d) => 
        d / 1.0000000000000000000000000000m; // Division med 1 i skala 28 skalar bort insignifikanta nollor.

    public static decimal setScale(this decimal d, int n, DecimalRounding mode = DecimalRounding.halfUp)
    {
        // The scale is clamped to decimal's 0–28 range, so a negative or oversized n does not
        // throw.
        n = Math.Clamp(n, 0, 28);
        // Rounding works on the magnitude and the sign is put back at the end, so down means
        // toward zero and up means away from zero for both signs. floor and ceiling pick one of
        // these by sign. Example: -1.231 with floor and n=2 rounds 1.231 up to 1.24, which gives
        // -1.24.
        var     neg = d < 0;
        var     a   = neg ? -d : d;
        decimal r;
        switch (mode)
        {
            case DecimalRounding.halfUp:   r = decimal.Round(a, n, MidpointRounding.AwayFromZero); break;
            case DecimalRounding.halfEven: r = decimal.Round(a, n, MidpointRounding.ToEven); break;
            case DecimalRounding.down:     r = decimal.Round(a, n, MidpointRounding.ToZero); break;
            case DecimalRounding.up:       r = RoundUp(a, n); break;
            // På absolutbeloppet = mot/bort från noll.
            case DecimalRounding.floor:
                r = neg ? RoundUp(a, n) : decimal.Round(a, n, MidpointRounding.ToZero);
                break;
            case DecimalRounding.ceiling:
                r = neg ? decimal.Round(a, n, MidpointRounding.ToZero) : RoundUp(a, n);
                break;
            default: r = a; break;
        }

        return neg ? -r : r;
    }

    /// <summary>
    /// Rounds a non-negative value away from zero. It truncates, then adds one unit in the last
    /// kept place if anything was cut off. Example: 1.231 with n=2 becomes 1.23 + 0.01 = 1.24, and
    /// 1.23 stays 1.23.
    /// </summary>
    static decimal RoundUp(decimal a, int n)
    {
        var t = decimal.Round(a, n, MidpointRounding.ToZero); // mot noll = ner
        return t == a ? t : t + Pow10(-n);
    }

    /// <summary>
    /// Builds 10^e by repeated multiplying or dividing by ten, which is exact in decimal for the 0
    /// to -28 exponents that RoundUp passes.
    /// </summary>
    static decimal Pow10(int e)
    {
        var r = decimal.One;
        if (e >= 0)
            for (var i = 0; i < e; i++)
                r *= 10m;
        else
            for (var i = 0; i < -e; i++)
                r /= 10m;
        return r;
    }

    /// <summary>
    /// The quotient is computed at decimal's full precision and then rounded to scale digits. A
    /// zero divisor throws from the division.
    /// </summary>
    public static decimal divide(this decimal d, decimal other, int scale, DecimalRounding mode = DecimalRounding.halfUp) =>
        (d / other).setScale(scale, mode);

    public static decimal multiply(this decimal d, decimal other) => d * other;
    public static decimal add(this decimal d, decimal other)      => d + other;
    public static decimal subtract(this decimal d, decimal other) => d - other;

    public static decimal max(this decimal d, decimal other) => d >= other ? d : other;
    public static decimal min(this decimal d, decimal other) => d <= other ? d : other;

    /// <summary>
    /// Trunkerar mot noll och begränsar till long:s max/min.
    /// </summary>
    public static long toLong(this decimal d)
    {
        // Truncation happens before the range checks, so 9.9 gives 9 and -9.9 gives -9. Values
        // beyond long's range saturate instead of throwing.
        var t = decimal.Truncate(d);
        if (t > long.MaxValue)
            return long.MaxValue;
        if (t < long.MinValue)
            return long.MinValue;
        return (long)t;
    }

    /// <summary>
    /// Trunkerar mot noll och begränsar till int:s max/min.
    /// </summary>        
    public static int toInt(this decimal d)
    {
        // Clamping to long first means values outside long's range also end at the int bounds.
        var l = toLong(d);
        return l > int.MaxValue ? int.MaxValue : l < int.MinValue ? int.MinValue : (int)l;
    }

    /// <summary>
    /// Gör om decimaltalet till double.
    /// </summary>    
    public static double toDouble(this decimal d) => (double)d;

    /// <summary>antal siffror efter decimaltecken efter strip_trailing_zeros</summary>
    public static int scale(this decimal d) =>
        (decimal.GetBits(d.stripTrailingZeros())[3] >> 16) & 0xFF;
}
