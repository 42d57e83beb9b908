/*
 * Small helpers every part shares: the log file, a JSON reader and writer for the relay and the
 * session messages, big-endian byte packing for the binary messages, a millisecond clock, and one
 * entry of the recent-connection list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VeldaFen
{
    /// <summary>
    /// Appends one line, prefixed with the local time to the millisecond, to log.txt in
    /// Settings.Dir. The file is opened and closed on each call. Any failure, such as a missing
    /// folder or a locked file, is swallowed, so logging never throws into the caller.
    /// </summary>
    internal static class Log
    {
        /// <summary>
        /// Serializes writers inside this process so that lines from different threads do not
        /// interleave.
        /// </summary>
        private static readonly object gate = new object();

        public static void Write(string line)
        {
            try
            {
                lock (gate) File.AppendAllText(Path.Combine(Settings.Dir, "log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }
    }

    // 객체는 Dictionary<string, object>, 배열은 List<object>, 숫자는 long 또는 double 로 읽는다.
    internal static class Json
    {
        /// <summary>
        /// Parses one value from the start of text and accepts only an object at the top level. For
        /// example, "[1]" or "5" throws FormatException. Text after the closing brace is not
        /// checked.
        /// </summary>
        public static Dictionary<string, object> From(string text)
        {
            int i = 0;
            var d = Value(text, ref i) as Dictionary<string, object>;
            if (d == null) throw new FormatException("json");
            return d;
        }

        /// <summary>
        /// A null dictionary, a missing key or a JSON null all give "". Bools come out lowercase as
        /// in JSON, and numbers are formatted invariantly, so a long 5 gives "5" and a double 2.5
        /// gives "2.5".
        /// </summary>
        public static string Str(Dictionary<string, object> d, string key)
        {
            object v;
            if (d == null || !d.TryGetValue(key, out v) || v == null) return "";
            if (v is bool) return (bool)v ? "true" : "false";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Goes through Str, so the string "7" counts as much as the number 7. A fraction is cut
        /// toward zero by the cast: 3.9 gives 3 and -3.9 gives -3. Anything unparsable, including
        /// true or a missing key, gives fallback.
        /// </summary>
        public static int Int(Dictionary<string, object> d, string key, int fallback)
        {
            double n;
            return double.TryParse(Str(d, key), NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? (int)n : fallback;
        }

        public static string To(object o)
        {
            var b = new StringBuilder();
            Write(b, o);
            return b.ToString();
        }

        /// <summary>
        /// The order of the tests matters. A string is also IEnumerable of char and a dictionary is
        /// also IEnumerable, so both must be caught before the list branch or they would be written
        /// as arrays. Everything else, such as numbers, goes through the invariant ToString, so 2.5
        /// is written as "2.5" and never as "2,5".
        /// </summary>
        private static void Write(StringBuilder b, object o)
        {
            if (o == null) b.Append("null");
            else if (o is string) Quote(b, (string)o);
            else if (o is bool) b.Append((bool)o ? "true" : "false");
            else if (o is IDictionary)
            {
                b.Append('{');
                bool first = true;
                foreach (DictionaryEntry e in (IDictionary)o)
                {
                    if (!first) b.Append(',');
                    first = false;
                    Quote(b, e.Key.ToString()); b.Append(':'); Write(b, e.Value);
                }
                b.Append('}');
            }
            else if (o is IEnumerable)
            {
                b.Append('[');
                bool first = true;
                foreach (object x in (IEnumerable)o) { if (!first) b.Append(','); first = false; Write(b, x); }
                b.Append(']');
            }
            else b.Append(Convert.ToString(o, CultureInfo.InvariantCulture));
        }

        private static void Quote(StringBuilder b, string s)
        {
            b.Append('"');
            foreach (char c in s)
            {
                if (c == '"' || c == '\\') b.Append('\\').Append(c);
                else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
                else b.Append(c);
            }
            b.Append('"');
        }

        /// <summary>
        /// Recursive descent: i is left just past the value consumed. For a number, it takes the
        /// longest run of sign, digit, dot and exponent characters, tries long first and then
        /// double. So "42" gives long 42 and "4.2e1" gives double 42.
        /// </summary>
        private static object Value(string s, ref int i)
        {
            Skip(s, ref i);
            if (i >= s.Length) throw new FormatException("json");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++; Skip(s, ref i);
                if (s[i] == '}') { i++; return d; }
                for (;;)
                {
                    Skip(s, ref i);
                    string k = Text(s, ref i);
                    Skip(s, ref i); Expect(s, ref i, ':');
                    // With a duplicate key, the later value replaces the earlier one.
                    d[k] = Value(s, ref i);
                    Skip(s, ref i);
                    // s[i++] consumes the separator: a brace ends the object, a comma goes on to
                    // the next key, and anything else throws.
                    if (s[i++] == '}') return d;
                    if (s[i - 1] != ',') throw new FormatException("json");
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++; Skip(s, ref i);
                if (s[i] == ']') { i++; return l; }
                for (;;)
                {
                    l.Add(Value(s, ref i));
                    Skip(s, ref i);
                    if (s[i++] == ']') return l;
                    if (s[i - 1] != ',') throw new FormatException("json");
                }
            }
            if (c == '"') return Text(s, ref i);
            if (Word(s, ref i, "true")) return true;
            if (Word(s, ref i, "false")) return false;
            if (Word(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            string num = s.Substring(start, i - start);
            long n;
            if (long.TryParse(num, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out n)) return n;
            return double.Parse(num, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static string Text(string s, ref int i)
        {
            Expect(s, ref i, '"');
            var b = new StringBuilder();
            for (;;)
            {
                char c = s[i++];
                if (c == '"') return b.ToString();
                if (c != '\\') { b.Append(c); continue; }
                c = s[i++];
                switch (c)
                {
                    case 'n': b.Append('\n'); break;
                    case 'r': b.Append('\r'); break;
                    case 't': b.Append('\t'); break;
                    case 'b': b.Append('\b'); break;
                    case 'f': b.Append('\f'); break;
                    case 'u': b.Append((char)Convert.ToInt32(s.Substring(i, 4), 16)); i += 4; break;
                    default: b.Append(c); break;
                }
            }
        }

        private static void Skip(string s, ref int i) { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c) throw new FormatException("json");
            i++;
        }

        /// <summary>
        /// Matches the literal at i without looking at what follows it.
        /// </summary>
        private static bool Word(string s, ref int i, string w)
        {
            if (string.CompareOrdinal(s, i, w, 0, w.Length) != 0) return false;
            i += w.Length;
            return true;
        }
    }

    // 메시지의 숫자는 큰 자리부터 쓴다.
    internal static class Bytes
    {
        /// <summary>
        /// Big-endian: bytes 0x12, 0x34 read as 0x1234 (4660).
        /// </summary>
        public static int U16(byte[] a, int off) { return a[off] << 8 | a[off + 1]; }
        /// <summary>
        /// Keeps only the low 16 bits, so 0x12345 is written as 0x23, 0x45.
        /// </summary>
        public static void U16(byte[] a, int off, int v) { a[off] = (byte)(v >> 8); a[off + 1] = (byte)v; }
        /// <summary>
        /// The shifts happen in int, and the cast then makes a top byte of 0xFF read as 0xFF000000
        /// rather than a negative number.
        /// </summary>
        public static uint U32(byte[] a, int off) { return (uint)(a[off] << 24 | a[off + 1] << 16 | a[off + 2] << 8 | a[off + 3]); }
        /// <summary>
        /// Writes the high half first, then the low half, keeping the big-endian order.
        /// </summary>
        public static void U32(byte[] a, int off, uint v) { U16(a, off, (int)(v >> 16)); U16(a, off + 2, (int)v); }
        public static byte[] Sub(byte[] a, int off) { return Sub(a, off, a.Length - off); }

        /// <summary>
        /// Returns a separate copy. A range outside the array makes BlockCopy throw.
        /// </summary>
        public static byte[] Sub(byte[] a, int off, int len)
        {
            var r = new byte[len];
            Buffer.BlockCopy(a, off, r, 0, len);
            return r;
        }

        public static byte[] Join(params byte[][] parts)
        {
            var r = new MemoryStream();
            foreach (byte[] p in parts) r.Write(p, 0, p.Length);
            return r.ToArray();
        }

        /// <summary>
        /// Prefixes the body with a single type byte.
        /// </summary>
        public static byte[] Msg(byte type, byte[] body) { return Join(new[] { type }, body); }
    }

    internal static class Clock
    {
        /// <summary>
        /// Environment.TickCount wraps about every 24.9 days and can be negative, so compare two
        /// readings by subtracting them, not with &lt; or &gt;.
        /// </summary>
        public static int Ms { get { return Environment.TickCount; } }

        /// <summary>
        /// These winmm calls change the system timer resolution in milliseconds, and each
        /// timeBeginPeriod should be matched by a timeEndPeriod with the same value.
        /// </summary>
        [DllImport("winmm.dll")] public static extern uint timeBeginPeriod(uint period);
        [DllImport("winmm.dll")] public static extern uint timeEndPeriod(uint period);
    }

    internal sealed class Recent
    {
        /// <summary>
        /// Fields start as "" rather than null.
        /// </summary>
        public string Id = "", Name = "", Pw = "";
        public long When;
    }
}
