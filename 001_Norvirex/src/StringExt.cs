/*
 * Gives String and Char Kotlin-named extension methods, mostly thin wrappers over the BCL string
 * API. Index-taking helpers such as take, drop and takeLast clamp their counts into range, while
 * substring and charAt pass indices straight through and throw on bad ones. The
 * substringBefore/After family returns the whole string, or a given missing value, when the
 * delimiter is absent. Integer parsing accepts only an optional leading sign in the invariant
 * culture.
 */
using System.Text;

namespace Norvirex;

// Kotlin-style String extensions over the BCL's string API (comparisons are
// ordinal, case mapping is invariant).
public static class StringExt
{
    /// <summary>
    /// An empty string is blank, since the loop finds nothing to reject. char.IsWhiteSpace also
    /// counts Unicode spaces beyond ' ', tab and newline.
    /// </summary>
    public static Boolean isBlank(this String s)
    {
        foreach (char c in s)
            if (!char.IsWhiteSpace(c))
                return false;
        return true;
    }

    public static Boolean isNotBlank(this String s) => !isBlank(s);

    public static Boolean isNotEmpty(this String s) => s.Length > 0;

    public static Boolean isEmpty(this String s) => s.Length == 0;

    /// <summary>
    /// The Func overloads call other only when the fallback is actually needed.
    /// </summary>
    public static String ifBlank(this String s, Func<String> other) => isBlank(s) ? other() : s;

    public static String ifEmpty(this String s, Func<String> other) => s.Length == 0 ? other() : s;

    public static String ifEmpty(this String s, String other) => s.Length == 0 ? other : s;

    public static String ifBlank(this String s, String other) => isBlank(s) ? other : s;

    public static String trim(this String s) => s.Trim();

    public static String trimStart(this String s) => s.TrimStart();

    public static String trimEnd(this String s) => s.TrimEnd();

    public static String trimEnd(this String s, params char[] chars) => s.TrimEnd(chars);

    public static String trimStart(this String s, params char[] chars) => s.TrimStart(chars);

    public static String trim(this String s, params char[] chars) => s.Trim(chars);

    /// <summary>
    /// The counts are clamped, so "abc".take(5) is "abc", take(-1) is "", and drop(9) is "".
    /// </summary>
    public static String take(this String s, Int32 n) => s.Substring(0, Math.Clamp(n, 0, s.Length));

    public static String drop(this String s, Int32 n) => s.Substring(Math.Clamp(n, 0, s.Length));

    /// <summary>
    /// For "hello" with n=2, m is 2 and Substring(3) gives "lo". With n=9, m clamps to 5 and the
    /// whole string comes back.
    /// </summary>
    public static String takeLast(this String s, Int32 n)
    {
        Int32 m = Math.Clamp(n, 0, s.Length);
        return s.Substring(s.Length - m);
    }

    /// <summary>
    /// end is exclusive, so "hello".substring(1, 3) becomes Substring(1, 2), which is "el". Nothing
    /// is clamped, so start past end or past the length throws ArgumentOutOfRangeException.
    /// </summary>
    public static String substring(this String s, Int32 start, Int32? end = null) =>
        s.Substring(start, (end ?? s.Length) - start);

    public static Char charAt(this String s, Int32 i) => s[i];

    /// <summary>
    /// For "a.b.c" with ".", substringBefore gives "a" and substringBeforeLast gives "a.b". An
    /// empty delimiter is found at index 0, so substringBefore then returns "".
    /// </summary>
    public static String substringBefore(this String s, String delimiter, String? missing = null)
    {
        Int32 i = s.IndexOf(delimiter, StringComparison.Ordinal);
        return i < 0 ? missing ?? s : s.Substring(0, i);
    }

    public static String substringAfter(this String s, String delimiter, String? missing = null)
    {
        Int32 i = s.IndexOf(delimiter, StringComparison.Ordinal);
        return i < 0 ? missing ?? s : s.Substring(i + delimiter.Length);
    }

    public static String substringBeforeLast(this String s, String delimiter, String? missing = null)
    {
        Int32 i = s.LastIndexOf(delimiter, StringComparison.Ordinal);
        return i < 0 ? missing ?? s : s.Substring(0, i);
    }

    /// <summary>
    /// For "a.b.c" with ".", this gives "c", while substringAfter gives "b.c".
    /// </summary>
    public static String substringAfterLast(this String s, String delimiter, String? missing = null)
    {
        Int32 i = s.LastIndexOf(delimiter, StringComparison.Ordinal);
        return i < 0 ? missing ?? s : s.Substring(i + delimiter.Length);
    }

    public static Boolean hasPrefix(this String s, String p) => s.StartsWith(p, StringComparison.Ordinal);

    public static Boolean hasSuffix(this String s, String p) => s.EndsWith(p, StringComparison.Ordinal);

    public static String removePrefix(this String s, String p) => hasPrefix(s, p) ? s.Substring(p.Length) : s;

    public static String removeSuffix(this String s, String p) =>
        hasSuffix(s, p) ? s.Substring(0, s.Length - p.Length) : s;

    public static String removeSurrounding(this String s, String delimiter) =>
        removeSurrounding(s, delimiter, delimiter);

    public static String removeSurrounding(this String s, String prefix, String suffix)
    {
        // The length check stops prefix and suffix from overlapping. "ab" with prefix "ab" and
        // suffix "b" matches both, but 2 < 3, so it is returned unchanged. "[x]" with "[" and "]"
        // gives Substring(1, 1), which is "x".
        if (s.Length < prefix.Length + suffix.Length || !hasPrefix(s, prefix) || !hasSuffix(s, suffix))
            return s;
        return s.Substring(prefix.Length, s.Length - suffix.Length - prefix.Length);
    }

    /// <summary>
    /// PadLeft never truncates, so a length at or below s.Length returns s unchanged. A negative
    /// length throws ArgumentOutOfRangeException.
    /// </summary>
    public static String padStart(this String s, Int32 length, Char pad = ' ') => s.PadLeft(length, pad);

    public static String padEnd(this String s, Int32 length, Char pad = ' ') => s.PadRight(length, pad);

    /// <summary>
    /// Empty pieces are kept: "a,,b" gives [a, "", b], and "" gives [""].
    /// </summary>
    public static List<String> split(this String s, String delimiter) =>
        s.Split(delimiter, StringSplitOptions.None).ToList();

    /// <summary>
    /// Empty pieces are dropped, so "" gives an empty set and "a,,b" gives {a, b}.
    /// </summary>
    public static HashSet<String> commaSet(this String s) =>
        s.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();

    /// <summary>
    /// CRLF is replaced before lone CR so that it becomes one break, not two. A trailing newline
    /// leaves a final empty line: "a\n" gives [a, ""].
    /// </summary>
    public static List<String> lines(this String s) =>
        s.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').ToList();

    public static String lowercase(this String s) => s.ToLowerInvariant();

    public static String uppercase(this String s) => s.ToUpperInvariant();

    public static String lowercased(this String s) => s.ToLowerInvariant();

    public static String uppercased(this String s) => s.ToUpperInvariant();

    public static Boolean startsWith(this String s, String p, Boolean ignoreCase = false) =>
        s.StartsWith(p, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static Boolean endsWith(this String s, String p, Boolean ignoreCase = false) =>
        s.EndsWith(p, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static Boolean contains(this String s, String other, Boolean ignoreCase = false) =>
        s.Contains(other, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// A null other gives false instead of being compared.
    /// </summary>
    public static Boolean equals(this String s, String? other, Boolean ignoreCase) =>
        other is not null && String.Equals(s, other, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static String replace(this String s, String old, String @new, Boolean ignoreCase = false) =>
        s.Replace(old, @new, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    public static String filterChars(this String s, Func<Char, Boolean> keep)
    {
        StringBuilder sb = new(s.Length);
        foreach (Char c in s)
            if (keep(c))
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Only a leading sign is allowed, so "+12" gives 12, but " 12", "1,000" and values beyond
    /// Int32's range give null.
    /// </summary>
    public static Int32? toIntOrNull(this String s) => Int32.TryParse(s,
        System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out Int32 v) ? v : null;

    public static Int64? toLongOrNull(this String s) => Int64.TryParse(s,
        System.Globalization.NumberStyles.AllowLeadingSign,
        System.Globalization.CultureInfo.InvariantCulture, out Int64 v) ? v : null;

    public static Decimal? toBigDecimalOrNull(this String s) => DecimalExt.strict(s);

    public static String orEmpty(this String? s) => s ?? "";

    public static Boolean isNullOrBlank(this String? s) => s == null || isBlank(s);

    public static Boolean isNullOrEmpty(this String? s) => String.IsNullOrEmpty(s);
}

public static class CharExt
{
    /// <summary>
    /// Only ASCII '0' to '9' count here, unlike Char.IsDigit, which also accepts other Unicode
    /// decimal digits.
    /// </summary>
    public static Boolean isDigit(this Char c) => c is >= '0' and <= '9';

    public static Boolean isLetterOrDigit(this Char c) => Char.IsLetterOrDigit(c);

    /// <summary>
    /// This is the UTF-16 code unit, so a character outside the Basic Multilingual Plane yields
    /// only one surrogate half.
    /// </summary>
    public static Int32 code(this Char c) => c;

    /// <summary>
    /// Non-digits map to 0, so 'x' and '0' both give 0.
    /// </summary>
    public static Int32 digitToInt(this Char c) => isDigit(c) ? c - '0' : 0;
}
