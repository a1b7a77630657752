// Stand-in for the ERP's DI API (SAPbobsCOM): turns SQL Server's dialect into SQLite's and maps values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SAPbobsCOM
{
    /// <summary>
    /// Dates are stored as text 'yyyyMMdd' (with ' HH:mm:ss' when they have a time), so the
    /// SQL Server literals 'yyyyMMdd' compare with them as SQL Server compares dates. Columns
    /// declared datetime get the type DATETEXT (text affinity) and are read back as DateTime.
    /// Columns declared numeric(p,s) or decimal(p,s) (money: (19,4)) get the type DECREAL(p,s)
    /// (real affinity) and are read back as decimal, rounded to their scale s, so that amounts and
    /// what SQLite computes from them (SUM, differences: results without a declared type, of the
    /// scale 6 of the ERP's amount columns) come back exact, as SQL Server gives them.
    /// </summary>
    internal static class SqlDialect
    {
        internal enum Kind { Other, Text, Int, Decimal, Date }

        /// <summary>The scale of what a query computes from amounts (all of them numeric(19,6)).</summary>
        internal const int ComputedScale = 6;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static readonly Regex Tokens = new Regex(
            @"(?<s>[Nn]?'(?:[^']|'')*')|(?<b>\[[^\]]*\])|(?<q>""(?:[^""]|"""")*"")|(?<c>--[^\n]*|/\*.*?\*/)" +
            @"|(?<w>[A-Za-z_@#][\w@#$]*)|(?<n>\d+(?:\.\d+)?)|(?<sp>\s+)|(?<o>.)", RegexOptions.Singleline);

        private static readonly Regex Scale = new Regex(@"\(\s*\d+\s*,\s*(\d+)\s*\)");

        private struct Tok
        {
            internal char Kind;
            internal string Text;
        }

        /// <summary>
        /// Adapts SQL Server's dialect: "dbo." is dropped and "col" becomes [col] (SQLite would take
        /// an unknown "col" for a string); N'..' drops its N; isnull becomes ifnull (LEN is a
        /// registered function); LIKE with a [..] class becomes GLOB; the types of CAST(x AS t)
        /// and of CREATE/ALTER TABLE become SQLite's (TEXT, DATETEXT, DECREAL(p,s)).
        /// </summary>
        internal static string Adapt(string sql)
        {
            var t = new List<Tok>();
            foreach (Match m in Tokens.Matches(sql))
            {
                char kind = "sbqcwn".FirstOrDefault(k => m.Groups[k.ToString()].Success);
                t.Add(new Tok { Kind = kind == '\0' ? (m.Groups["sp"].Success ? ' ' : 'o') : kind, Text = m.Value });
            }
            var sb = new StringBuilder();
            bool ddl = false, start = true;
            string prev = "";
            char prevKind = ' ';
            for (int i = 0; i < t.Count; i++)
            {
                Tok tok = t[i];
                int j = Next(t, i);
                string next = j < 0 ? "" : t[j].Text;
                string text = tok.Text;
                if (start && (tok.Kind == 'w' || tok.Kind == 'b' || tok.Kind == 'q'))
                {
                    ddl = Is(text, "CREATE") || Is(text, "ALTER");
                    start = false;
                }
                if (tok.Kind == 'w' || tok.Kind == 'b' || tok.Kind == 'q')
                {
                    string name = tok.Kind == 'w' ? text : text.Substring(1, text.Length - 2);
                    string type = tok.Kind == 'w' ? MapType(text) : null;
                    if (Is(name, "dbo") && next == ".")
                    {
                        i = j;
                        continue;
                    }
                    if (tok.Kind == 'q')
                    {
                        text = "[" + name.Replace("\"\"", "\"") + "]";
                    }
                    else if (next == "(" && Is(text, "isnull"))
                    {
                        text = "ifnull";
                    }
                    else if (Is(text, "LIKE") && j >= 0 && t[j].Kind == 's' && next.Contains("["))
                    {
                        sb.Append("GLOB ").Append(GlobPattern(next));
                        i = j;
                        prev = next;
                        continue;
                    }
                    else if (type != null && (ddl ? "wbq".IndexOf(prevKind) >= 0 : Is(prev, "AS")))
                    {
                        int end = next == "(" ? t.FindIndex(j, x => x.Text == ")") : i;
                        if (ddl || (end >= 0 && After(t, end) == ")"))
                        {
                            // A decimal type keeps its precision and scale.
                            sb.Append(type == "DECREAL" ? type + string.Concat(t.Skip(i + 1).Take(end - i).Select(x => x.Text)) : type);
                            i = end;
                            prev = type;
                            continue;
                        }
                    }
                }
                else if (tok.Kind == 's' && !text.StartsWith("'"))
                {
                    text = text.Substring(1);
                }
                else if (text == ";")
                {
                    start = true;
                }
                if (tok.Kind != ' ' && tok.Kind != 'c')
                {
                    prev = text;
                    prevKind = tok.Kind;
                }
                sb.Append(text);
            }
            return sb.ToString();
        }

        private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static int Next(List<Tok> t, int i)
        {
            for (i++; i < t.Count && (t[i].Kind == ' ' || t[i].Kind == 'c'); i++)
            {
            }
            return i < t.Count ? i : -1;
        }

        private static string After(List<Tok> t, int i) => Next(t, i) < 0 ? "" : t[Next(t, i)].Text;

        private static string MapType(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "nvarchar":
                    return "TEXT";
                case "numeric": case "decimal":
                    return "DECREAL";
                case "money":
                    return "DECREAL(19,4)";
                case "datetime":
                    return "DATETEXT";
            }
            return null;
        }

        /// <summary>SQL Server's LIKE pattern as a GLOB pattern: % is *, _ is ?, [..] stays.</summary>
        private static string GlobPattern(string literal)
        {
            var sb = new StringBuilder();
            bool inClass = false;
            foreach (char c in literal.Substring(1, literal.Length - 2))
            {
                inClass = c == '[' || (inClass && c != ']');
                sb.Append(inClass || c == ']' ? c.ToString() : c == '%' ? "*" : c == '_' ? "?" : c == '*' || c == '?' ? "[" + c + "]" : c.ToString());
            }
            return "'" + sb + "'";
        }

        /// <summary>
        /// For each item of the statement's select list, the column it takes the MIN or MAX of (else
        /// null); and the tables the statement names after FROM and JOIN.
        /// </summary>
        internal static string[] MinMaxColumns(string sql, out List<string> tables)
        {
            var words = Tokens.Matches(sql).Cast<Match>().Where(m => !m.Groups["sp"].Success && !m.Groups["c"].Success)
                .Select(m => m.Groups["b"].Success ? m.Value.Substring(1, m.Value.Length - 2) : m.Value).ToList();
            tables = words.Where((w, k) => k > 0 && (Is(words[k - 1], "FROM") || Is(words[k - 1], "JOIN"))).ToList();
            var items = new List<List<string>> { new List<string>() };
            int depth = 0;
            foreach (string w in words.SkipWhile(x => !Is(x, "SELECT")).Skip(1).TakeWhile(x => depth != 0 || !Is(x, "FROM")))
            {
                depth += w == "(" ? 1 : w == ")" ? -1 : 0;
                if (depth == 0 && w == ",")
                {
                    items.Add(new List<string>());
                }
                else
                {
                    items.Last().Add(w);
                }
            }
            return items.Select(x => x.Count >= 4 && (Is(x[0], "MIN") || Is(x[0], "MAX")) && x[1] == "("
                && (x.IndexOf(")") == x.Count - 1 || Is(x[x.IndexOf(")") + 1], "AS")) ? x[x.IndexOf(")") - 1] : null).ToArray();
        }

        internal static string FormatDate(DateTime d) => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyyMMdd" : "yyyyMMdd HH:mm:ss", Inv);

        internal static object ToParameter(object value)
        {
            switch (value)
            {
                case null: return DBNull.Value;
                case DateTime d: return FormatDate(d);
                case decimal m: return (double)m;
                case Enum e: return Convert.ToInt32(e);
                case char c: return c.ToString();
                default: return value;
            }
        }

        internal static Kind KindOf(string declaredType)
        {
            string t = (declaredType ?? "").ToUpperInvariant();
            return t.Contains("DATE") ? Kind.Date : t.Contains("DECREAL") ? Kind.Decimal : t.Contains("INT") ? Kind.Int
                : t.Contains("CHAR") || t.Contains("TEXT") ? Kind.Text : Kind.Other;
        }

        /// <summary>The scale of a declared DECREAL(p,s).</summary>
        internal static int ScaleOf(string declaredType)
        {
            Match m = Scale.Match(declaredType ?? "");
            return m.Success ? int.Parse(m.Groups[1].Value, Inv) : 0;
        }

        /// <summary>The stored value as the DI API gives it; NULL stays null here.</summary>
        internal static object FromDb(object value, Kind kind, int scale = ComputedScale)
        {
            if (value == null || value is DBNull || (kind == Kind.Date && value is string s && s.Trim().Length == 0))
            {
                return null;
            }
            switch (kind)
            {
                case Kind.Date:
                    string text = Convert.ToString(value, Inv).Trim();
                    return DateTime.TryParseExact(text, new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss" }, Inv, DateTimeStyles.None, out DateTime d) ? (object)d : text;
                case Kind.Text:
                    return Convert.ToString(value, Inv);
                case Kind.Decimal:
                    // A double converts to the decimal of its 15 significant digits.
                    return Math.Round(Convert.ToDecimal(value, Inv), scale, MidpointRounding.AwayFromZero);
            }
            if (value is long l && l >= int.MinValue && l <= int.MaxValue)
            {
                return (int)l;
            }
            return value;
        }

        /// <summary>
        /// Columns without a declared type (expressions) take the type of their values: with a real
        /// number among them they are amounts computed by the query; MIN and MAX of date columns
        /// (dates[i]) are dates.
        /// </summary>
        internal static void InferKinds(Kind[] kinds, List<object[]> rows, bool[] dates)
        {
            for (int i = 0; i < kinds.Length; i++)
            {
                if (kinds[i] != Kind.Other)
                {
                    continue;
                }
                var types = rows.Select(r => r[i]).Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
                kinds[i] = dates[i] ? Kind.Date : types.Contains(typeof(double)) ? Kind.Decimal : types.Count != 1 ? Kind.Other
                    : types[0] == typeof(string) ? Kind.Text : types[0] == typeof(int) ? Kind.Int : Kind.Other;
                if (kinds[i] == Kind.Date || kinds[i] == Kind.Decimal)
                {
                    rows.ForEach(r => r[i] = FromDb(r[i], kinds[i]));
                }
            }
        }

        /// <summary>The DI API's value for NULL, by kind.</summary>
        internal static object DefaultOf(Kind kind) => new object[] { null, "", 0, 0m, new DateTime(1899, 12, 30) }[(int)kind];

        internal static Type ClrType(Kind kind) => new[] { typeof(object), typeof(string), typeof(int), typeof(decimal), typeof(DateTime) }[(int)kind];

        internal static void RegisterFunctions()
        {
            SqliteFunction.RegisterFunction(typeof(Len));
        }

        [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Len : SqliteFunction
        {
            public override object Invoke(object[] a) => a[0] == null || a[0] is DBNull ? DBNull.Value : (object)Convert.ToString(a[0], Inv).TrimEnd(' ').Length;
        }
    }
}
