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
    /// declared date/datetime get the type DATETEXT (text affinity) and are read back as DateTime.
    /// </summary>
    internal static class SqlDialect
    {
        internal enum Kind { Other, Text, Int, Float, Date }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static readonly Regex Tokens = new Regex(
            @"(?<s>[Nn]?'(?:[^']|'')*')|(?<b>\[[^\]]*\])|(?<q>""(?:[^""]|"""")*"")|(?<c>--[^\n]*|/\*.*?\*/)" +
            @"|(?<w>[A-Za-z_@#][\w@#$]*)|(?<n>\d+(?:\.\d+)?)|(?<sp>\s+)|(?<o>.)", RegexOptions.Singleline);

        private static readonly Regex IsoDate = new Regex(@"^\d{4}-\d{2}-\d{2}(?:[ T]\d{2}:\d{2}(?::\d{2}(?:\.\d+)?)?)?$");

        private static readonly Regex StoredDate = new Regex(@"^(19|20)\d\d(0[1-9]|1[0-2])(0[1-9]|[12]\d|3[01])( \d\d:\d\d:\d\d)?$");

        private static readonly Dictionary<string, string> Renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "isnull", "ifnull" }, { "left", "SQLLEFT" }, { "right", "SQLRIGHT" }
        };

        private struct Tok
        {
            internal char Kind;
            internal string Text;
        }

        /// <summary>
        /// Adapts SQL Server's dialect: "dbo." is dropped and "col" becomes [col] (SQLite would take
        /// an unknown "col" for a string); N'..' drops its N; 'yyyy-MM-dd' literals become
        /// 'yyyyMMdd'; isnull/LEFT/RIGHT become ifnull/SQLLEFT/SQLRIGHT (LEN, GETDATE, CONCAT,
        /// YEAR, MONTH, DAY are registered functions); LIKE with a [..] class becomes
        /// GLOB; SELECT [DISTINCT] TOP n becomes LIMIT n; WITH (NOLOCK) is dropped; the types of
        /// CAST(x AS t) and of CREATE/ALTER TABLE become SQLite's (TEXT, INTEGER, FLOAT, DATETEXT).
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
            var limits = new Dictionary<int, string>();
            int depth = 0;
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
                    else if (next == "(" && Renames.ContainsKey(text))
                    {
                        text = Renames[text];
                    }
                    else if (Is(text, "WITH") && next == "(" && Is(After(t, j), "NOLOCK"))
                    {
                        i = t.FindIndex(j, x => x.Text == ")");
                        continue;
                    }
                    else if (Is(text, "TOP") && (Is(prev, "SELECT") || Is(prev, "DISTINCT")) && j >= 0 && t[j].Kind == 'n')
                    {
                        limits[depth] = next;
                        i = j;
                        continue;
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
                            sb.Append(type);
                            i = end;
                            prev = type;
                            continue;
                        }
                    }
                }
                else if (tok.Kind == 's')
                {
                    text = DateLiteral(text.StartsWith("'") ? text : text.Substring(1));
                }
                else if (text == "(")
                {
                    depth++;
                }
                else if (text == ")" || text == ";")
                {
                    Flush(sb, limits, depth);
                    if (text == ")")
                    {
                        depth--;
                    }
                    else
                    {
                        start = true;
                    }
                }
                if (tok.Kind != ' ' && tok.Kind != 'c')
                {
                    prev = text;
                    prevKind = tok.Kind;
                }
                sb.Append(text);
            }
            Flush(sb, limits, depth);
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

        private static void Flush(StringBuilder sb, Dictionary<int, string> limits, int depth)
        {
            if (limits.TryGetValue(depth, out string limit))
            {
                sb.Append(" LIMIT ").Append(limit).Append(' ');
                limits.Remove(depth);
            }
        }

        private static string MapType(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "nvarchar": case "varchar": case "nchar": case "char": case "ntext": case "text":
                    return "TEXT";
                case "int": case "integer": case "smallint": case "tinyint": case "bigint": case "bit":
                    return "INTEGER";
                case "numeric": case "decimal": case "money": case "float": case "real":
                    return "FLOAT";
                case "date": case "datetime": case "smalldatetime": case "datetime2":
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

        private static string DateLiteral(string literal)
        {
            string inner = literal.Substring(1, literal.Length - 2);
            return IsoDate.IsMatch(inner) && DateTime.TryParse(inner, Inv, DateTimeStyles.None, out DateTime d) ? "'" + FormatDate(d) + "'" : literal;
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
            return t.Contains("DATE") ? Kind.Date : t.Contains("INT") ? Kind.Int
                : t.Contains("CHAR") || t.Contains("TEXT") || t.Contains("CLOB") ? Kind.Text
                : t.Contains("FLOA") || t.Contains("REAL") || t.Contains("DOUB") || t.Contains("NUM") || t.Contains("DEC") ? Kind.Float : Kind.Other;
        }

        /// <summary>The stored value as the DI API gives it; NULL stays null here.</summary>
        internal static object FromDb(object value, Kind kind)
        {
            if (value == null || value is DBNull || (kind == Kind.Date && value is string s && s.Trim().Length == 0))
            {
                return null;
            }
            switch (kind)
            {
                case Kind.Date:
                    string text = Convert.ToString(value, Inv).Trim();
                    return DateTime.TryParseExact(text, new[] { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMddHHmmss" }, Inv, DateTimeStyles.None, out DateTime d)
                        || DateTime.TryParse(text, Inv, DateTimeStyles.None, out d) ? (object)d : text;
                case Kind.Text:
                    return Convert.ToString(value, Inv);
                case Kind.Float:
                    return Convert.ToDouble(value, Inv);
            }
            if (value is long l && l >= int.MinValue && l <= int.MaxValue)
            {
                return (int)l;
            }
            return value is float f ? (double)f : value;
        }

        /// <summary>
        /// Columns without a declared type (expressions) take the type of their values; text that
        /// is all stored dates (as from MAX of a date column) is read as dates.
        /// </summary>
        internal static void InferKinds(Kind[] kinds, List<object[]> rows)
        {
            for (int i = 0; i < kinds.Length; i++)
            {
                if (kinds[i] != Kind.Other)
                {
                    continue;
                }
                if (rows.Any(r => r[i] != null) && rows.All(r => r[i] == null || (r[i] is string s && StoredDate.IsMatch(s))))
                {
                    kinds[i] = Kind.Date;
                    rows.ForEach(r => r[i] = FromDb(r[i], Kind.Date));
                    continue;
                }
                var types = rows.Select(r => r[i]).Where(v => v != null).Select(v => v.GetType()).Distinct().ToList();
                kinds[i] = types.Count != 1 ? Kind.Other : types[0] == typeof(string) ? Kind.Text : types[0] == typeof(int) ? Kind.Int : types[0] == typeof(double) ? Kind.Float : Kind.Other;
            }
        }

        /// <summary>The DI API's value for NULL, by kind.</summary>
        internal static object DefaultOf(Kind kind) => new object[] { null, "", 0, 0.0, new DateTime(1899, 12, 30) }[(int)kind];

        internal static Type ClrType(Kind kind) => new[] { typeof(object), typeof(string), typeof(int), typeof(double), typeof(DateTime) }[(int)kind];

        internal static void RegisterFunctions()
        {
            foreach (var type in typeof(SqlDialect).GetNestedTypes(System.Reflection.BindingFlags.NonPublic).Where(x => x.IsSubclassOf(typeof(SqliteFunction))))
            {
                SqliteFunction.RegisterFunction(type);
            }
        }

        private static bool AnyNull(object[] a) => a.Any(x => x == null || x is DBNull);

        private static string Str(object value) => Convert.ToString(value, Inv);

        private static DateTime Date(object value) => (DateTime)FromDb(value, Kind.Date);

        [SqliteFunction(Name = "LEN", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Len : SqliteFunction
        {
            public override object Invoke(object[] a) => AnyNull(a) ? DBNull.Value : (object)Str(a[0]).TrimEnd(' ').Length;
        }

        [SqliteFunction(Name = "GETDATE", Arguments = 0, FuncType = FunctionType.Scalar)]
        private class GetDate : SqliteFunction
        {
            public override object Invoke(object[] a) => DateTime.Now.ToString("yyyyMMdd HH:mm:ss", Inv);
        }

        [SqliteFunction(Name = "CONCAT", Arguments = -1, FuncType = FunctionType.Scalar)]
        private class Concat : SqliteFunction
        {
            public override object Invoke(object[] a) => string.Concat(a.Select(x => x is DBNull ? "" : Str(x)));
        }

        [SqliteFunction(Name = "SQLLEFT", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class Left : SqliteFunction
        {
            public override object Invoke(object[] a) => AnyNull(a) ? DBNull.Value : (object)new string(Str(a[0]).Take(Convert.ToInt32(a[1])).ToArray());
        }

        [SqliteFunction(Name = "SQLRIGHT", Arguments = 2, FuncType = FunctionType.Scalar)]
        private class Right : SqliteFunction
        {
            public override object Invoke(object[] a) => AnyNull(a) ? DBNull.Value : (object)Str(a[0]).Substring(Math.Max(0, Str(a[0]).Length - Convert.ToInt32(a[1])));
        }

        [SqliteFunction(Name = "YEAR", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Year : SqliteFunction
        {
            public override object Invoke(object[] a) => AnyNull(a) ? DBNull.Value : (object)Date(a[0]).Year;
        }

        [SqliteFunction(Name = "MONTH", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Month : SqliteFunction
        {
            public override object Invoke(object[] a) => AnyNull(a) ? DBNull.Value : (object)Date(a[0]).Month;
        }

        [SqliteFunction(Name = "DAY", Arguments = 1, FuncType = FunctionType.Scalar)]
        private class Day : SqliteFunction
        {
            public override object Invoke(object[] a) => AnyNull(a) ? DBNull.Value : (object)Date(a[0]).Day;
        }
    }
}
