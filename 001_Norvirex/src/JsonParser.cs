/*
 * Turns JSON text into a Json tree by encoding it to UTF-8 bytes and walking them with one Cursor
 * whose index every reader advances. value picks a reader from the first byte: object, array,
 * string, literal or number. Objects and arrays call value again for each member. parse insists
 * that nothing but whitespace follows the value. parseObj wraps it and turns null text, a
 * non-object result or any failure into null.
 */
using System.Text;

namespace Norvirex;

public static class JsonParser
{
    public static Json parse(string text)
    {
        var c = new Cursor(Encoding.UTF8.GetBytes(text));
        c.ws();
        var v = c.value();
        c.ws();
        // Example: "{} x" parses the object, skips the space, then stops at byte 3 and throws.
        // Positions in messages are byte offsets, not character offsets.
        if (!c.end) throw new JsonParseException($"trailing data at {c.i}");
        return v;
    }

    public static JObj? parseObj(string? text)
    {
        if (text == null) return null;
        // A valid top-level array or number also yields null here, because the as-cast only keeps
        // a JObj.
        try { return parse(text) as JObj; }
        catch { return null; }
    }

    sealed class Cursor(byte[] s)
    {
        /// <summary>
        /// Each reader is entered with i on its first byte and leaves i just past the last byte it
        /// used.
        /// </summary>
        public int i;
        public bool end => i >= s.Length;

        public void ws()
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\n' || s[i] == '\r' || s[i] == '\t')) i++;
        }

        public Json value()
        {
            if (end) throw new JsonParseException("unexpected end");
            switch (s[i])
            {
                case (byte)'{': return objValue();
                case (byte)'[': return arrValue();
                case (byte)'"': return new JStr(@string());
                case (byte)'t': return literal("true", new JBool(true));
                case (byte)'f': return literal("false", new JBool(false));
                case (byte)'n': return literal("null", new JNull());
                default:
                    if (s[i] == '-' || (s[i] >= '0' && s[i] <= '9')) return number();
                    throw new JsonParseException($"unexpected '{(char)s[i]}' at {i}");
            }
        }

        private Json literal(string word, Json v)
        {
            var b = Encoding.ASCII.GetBytes(word);
            // Exact byte match only, so a cut-off "tru" at the end of input throws instead of
            // reading past it.
            if (i + b.Length > s.Length || !s.AsSpan(i, b.Length).SequenceEqual(b))
                throw new JsonParseException($"bad literal at {i}");
            i += b.Length;
            return v;
        }

        private JObj objValue()
        {
            i++;
            var kv = new List<(string, Json)>();
            ws();
            // The empty case is handled before the loop. Inside the loop a key must follow every
            // comma, so "{\"a\":1,}" fails with "expected key".
            if (!end && s[i] == '}') { i++; return new JObj(kv); }
            while (true)
            {
                ws();
                if (end || s[i] != '"') throw new JsonParseException($"expected key at {i}");
                var key = @string();
                ws();
                if (end || s[i] != ':') throw new JsonParseException($"expected ':' at {i}");
                i++;
                ws();
                // Pairs go into a list in order, so a repeated key is kept twice rather than
                // overwritten.
                kv.Add((key, value()));
                ws();
                if (end) throw new JsonParseException("unexpected end in object");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == '}') { i++; break; }
                throw new JsonParseException($"expected ',' or '}}' at {i}");
            }
            return new JObj(kv);
        }

        private JArr arrValue()
        {
            i++;
            var xs = new List<Json>();
            ws();
            if (!end && s[i] == ']') { i++; return new JArr(xs); }
            while (true)
            {
                ws();
                // With no empty-case escape inside the loop, "[1,]" reaches value at ']' and
                // throws.
                xs.Add(value());
                ws();
                if (end) throw new JsonParseException("unexpected end in array");
                if (s[i] == ',') { i++; continue; }
                if (s[i] == ']') { i++; break; }
                throw new JsonParseException($"expected ',' or ']' at {i}");
            }
            return new JArr(xs);
        }

        private string @string()
        {
            i++;   // opening quote
            var bytes = new List<byte>();
            var units = new List<char>();
            void flushUnits()
            {
                if (units.Count == 0) return;
                bytes.AddRange(Encoding.UTF8.GetBytes(new string(units.ToArray())));
                units.Clear();
            }
            while (true)
            {
                if (end) throw new JsonParseException("unterminated string");
                byte c = s[i++];
                if (c == '"') { flushUnits(); return Encoding.UTF8.GetString(bytes.ToArray()); }
                if (c != '\\') { flushUnits(); bytes.Add(c); continue; }   // raw byte, pass through (UTF-8)
                if (end) throw new JsonParseException("bad escape");
                byte e = s[i++];
                if (e == 'u')
                {
                    // Needs four bytes left, and those four must parse as hex, or the escape is
                    // refused.
                    if (i + 4 > s.Length) throw new JsonParseException("bad \\u escape");
                    if (!ushort.TryParse(Encoding.ASCII.GetString(s, i, 4), System.Globalization.NumberStyles.HexNumber,
                                         System.Globalization.CultureInfo.InvariantCulture, out ushort cp))
                        throw new JsonParseException("bad \\u escape");
                    units.Add((char)cp);   // UTF-16 unit; surrogate pairs arrive as two consecutive units
                    i += 4;
                    continue;
                }
                flushUnits();
                switch (e)
                {
                    case (byte)'"': bytes.Add((byte)'"'); break;
                    case (byte)'\\': bytes.Add((byte)'\\'); break;
                    case (byte)'/': bytes.Add((byte)'/'); break;
                    case (byte)'b': bytes.Add(8); break;
                    case (byte)'f': bytes.Add(12); break;
                    case (byte)'n': bytes.Add((byte)'\n'); break;
                    case (byte)'r': bytes.Add((byte)'\r'); break;
                    case (byte)'t': bytes.Add((byte)'\t'); break;
                    default: throw new JsonParseException($"bad escape '\\{(char)e}'");
                }
            }
        }

        private JNum number()
        {
            int start = i;
            if (s[i] == '-') i++;
            while (i < s.Length && (s[i] >= '0' && s[i] <= '9' || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
            var raw = Encoding.UTF8.GetString(s, start, i - start);
            if (DecimalExt.strict(raw) == null)
                throw new JsonParseException($"bad number '{raw}'");
            return new JNum(raw);
        }
    }
}
