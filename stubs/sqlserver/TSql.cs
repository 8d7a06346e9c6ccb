// Stand-in for SQL Server (test/dev replacement, not the product): T-SQL tokenizer, batch splitter,
// T-SQL -> SQLite rewriter and result-column type inference for the SQLite-backed TDS stub.
using System.Globalization;
using System.Text;

namespace SqlServerStub;

public enum TT { Word, Ident, Str, Num, Var, Sym }

public sealed class Tok
{
    public readonly TT T; public readonly string S;
    public Tok(TT t, string s) { T = t; S = s; }
    public bool Is(string w) => T == TT.Word && string.Equals(S, w, StringComparison.OrdinalIgnoreCase);
    public bool Sym(string s) => T == TT.Sym && S == s;
    public bool IsName => T == TT.Word || T == TT.Ident;
    public string U => S.ToUpperInvariant();
    public override string ToString() => T switch
    {
        TT.Ident => "[" + S.Replace("]", "]]") + "]",
        TT.Str => "'" + S.Replace("'", "''") + "'",
        TT.Num when S.StartsWith("0x", StringComparison.OrdinalIgnoreCase) => "X'" + (S.Length % 2 == 1 ? "0" : "") + S[2..] + "'",
        _ => S,
    };
}

/// <summary>What the rewriter and the type inference need to know about the database and the batch.</summary>
public interface ISqlContext
{
    long RowCount { get; }
    bool InTran { get; }
    bool TableExists(string name);
    string? ColumnType(string table, string column);
    string? VarType(string name);
}

public abstract class Stmt { }
public sealed class Simple : Stmt { public List<Tok> Toks = new(); }
public sealed class IfStmt : Stmt { public List<Tok> Cond = new(); public Stmt? Then, Else; }
public sealed class Block : Stmt { public List<Stmt> Body = new(); public bool Skip; }

public static class TSql
{
    // ---------------------------------------------------------------- tokenizer
    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*')
            {
                int d = 0;
                do
                {
                    if (s[i] == '/' && i + 1 < n && s[i + 1] == '*') { d++; i += 2; }
                    else if (s[i] == '*' && i + 1 < n && s[i + 1] == '/') { d--; i += 2; }
                    else i++;
                } while (i < n && d > 0);
                continue;
            }
            if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
            if (c == '\'') { r.Add(new Tok(TT.Str, Quoted(s, ref i, '\''))); continue; }
            if (c is '[' or '"')
            {
                var name = Quoted(s, ref i, c == '[' ? ']' : '"');
                if (name == "") throw new SqlError(1038, "An object or column name is missing or empty. For SELECT INTO statements, verify each column has a name. " +
                    "For other statements, look for empty alias names. Aliases defined as \"\" or [] are not allowed. Change the alias to a valid name.");
                r.Add(new Tok(TT.Ident, name)); continue;
            }
            int j = i + 1;
            if (char.IsDigit(c) || (c == '.' && j < n && char.IsDigit(s[j])))
            {
                if (c == '0' && j < n && (s[j] == 'x' || s[j] == 'X')) { j++; while (j < n && Uri.IsHexDigit(s[j])) j++; }
                else
                {
                    while (j < n && (char.IsDigit(s[j]) || s[j] == '.')) j++;
                    if (j < n && (s[j] == 'e' || s[j] == 'E') && j + 1 < n && (char.IsDigit(s[j + 1]) || ((s[j + 1] == '-' || s[j + 1] == '+') && j + 2 < n && char.IsDigit(s[j + 2]))))
                    { j += 2; while (j < n && char.IsDigit(s[j])) j++; }
                }
                r.Add(new Tok(TT.Num, s[i..j])); i = j; continue;
            }
            if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                if (c == '@' && j < n && s[j] == '@') j++;
                while (j < n && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == '#' || s[j] == '$' || s[j] == '@')) j++;
                r.Add(new Tok(c == '@' ? TT.Var : TT.Word, s[i..j])); i = j; continue;
            }
            string two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||") { r.Add(new Tok(TT.Sym, two)); i += 2; continue; }
            r.Add(new Tok(TT.Sym, c.ToString())); i++;
        }
        return r;
    }

    static string Quoted(string s, ref int i, char close)
    {
        var sb = new StringBuilder(); i++;
        while (i < s.Length)
        {
            if (s[i] == close) { if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
            sb.Append(s[i++]);
        }
        return sb.ToString();
    }

    public static string Emit(IList<Tok> t, int a = 0, int b = -1)
    {
        if (b < 0) b = t.Count;
        var sb = new StringBuilder();
        for (int i = a; i < b; i++)
        {
            if (i > a && !t[i].Sym(".") && !t[i - 1].Sym(".")) sb.Append(' ');
            sb.Append(t[i]);
        }
        return sb.ToString();
    }

    static Tok W(string s) => new(TT.Word, s);
    static Tok Num(long v) => new(TT.Num, v.ToString(CultureInfo.InvariantCulture));
    static Tok Str(string s) => new(TT.Str, s);
    static Tok Ident(string s) => new(TT.Ident, s);

    /// <summary>Index of the ')' matching the '(' at i (or t.Count-1 if unbalanced).</summary>
    public static int Match(IList<Tok> t, int i)
    {
        int d = 0;
        for (int j = i; j < t.Count; j++)
        {
            if (t[j].Sym("(")) d++;
            else if (t[j].Sym(")") && --d == 0) return j;
        }
        return t.Count - 1;
    }

    static int MatchBack(IList<Tok> t, int i)
    {
        int d = 0;
        for (int j = i; j >= 0; j--)
        {
            if (t[j].Sym(")")) d++;
            else if (t[j].Sym("(") && --d == 0) return j;
        }
        return 0;
    }

    /// <summary>Splits t[a..b) at commas of depth 0.</summary>
    public static List<List<Tok>> SplitCommas(IList<Tok> t, int a, int b)
    {
        var res = new List<List<Tok>>(); var cur = new List<Tok>(); int d = 0;
        for (int i = a; i < b; i++)
        {
            if (t[i].Sym("(")) d++; else if (t[i].Sym(")")) d--;
            if (d == 0 && t[i].Sym(",")) { res.Add(cur); cur = new(); continue; }
            cur.Add(t[i]);
        }
        if (cur.Count > 0 || res.Count > 0) res.Add(cur);
        return res;
    }

    /// <summary>Drops dbo./database qualifiers, ODBC {d '..'} escapes and CURRENT_TIMESTAMP.</summary>
    public static void Normalize(List<Tok> t)
    {
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].IsName && (t[i].Is("dbo") || (t[i].T == TT.Ident && t[i].S.Equals("dbo", StringComparison.OrdinalIgnoreCase)))
                && i + 1 < t.Count && t[i + 1].Sym("."))
            {
                int from = i;
                if (i >= 2 && t[i - 1].Sym(".") && t[i - 2].IsName) from = i - 2;   // [db].[dbo].
                t.RemoveRange(from, i + 2 - from); i = from - 1; continue;
            }
            if (t[i].IsName && i + 2 < t.Count && t[i + 1].Sym(".") && t[i + 2].Sym(".")) { t.RemoveRange(i, 3); i--; continue; } // db..t
            if (t[i].Sym("{") && i + 3 < t.Count && t[i + 1].T == TT.Word && t[i + 2].T == TT.Str && t[i + 3].Sym("}"))
            { var lit = t[i + 2].S; t.RemoveRange(i, 4); t.Insert(i, Str(lit)); continue; }
            if (t[i].Is("CURRENT_TIMESTAMP")) { t[i] = W("GETDATE"); t.InsertRange(i + 1, new[] { new Tok(TT.Sym, "("), new Tok(TT.Sym, ")") }); }
            if (t[i].T == TT.Word && t[i].S.StartsWith("#")) t[i] = Ident(t[i].S);   // #temp table: a temporary table of the session
        }
    }

    // ---------------------------------------------------------------- statements
    static readonly HashSet<string> StmtStart = new(StringComparer.OrdinalIgnoreCase)
    { "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "WITH", "CREATE", "DROP", "ALTER", "EXEC", "EXECUTE",
      "BEGIN", "COMMIT", "ROLLBACK", "PRINT", "USE", "TRUNCATE", "MERGE", "RETURN", "WHILE", "SAVE", "RAISERROR", "THROW" };

    public static List<Stmt> Parse(List<Tok> t)
    {
        var res = new List<Stmt>(); int i = 0;
        while (i < t.Count) { if (t[i].Sym(";")) { i++; continue; } res.Add(ParseStmt(t, ref i)); }
        return res;
    }

    static Stmt ParseStmt(List<Tok> t, ref int i)
    {
        while (i < t.Count && t[i].Sym(";")) i++;
        if (i >= t.Count) return new Block();
        if (t[i].Is("IF"))
        {
            var f = new IfStmt(); i++; int d = 0;
            for (; i < t.Count; i++)
            {
                if (t[i].Sym("(")) d++; else if (t[i].Sym(")")) d--;
                else if (d == 0 && t[i].T == TT.Word && StmtStart.Contains(t[i].S)) break;
                f.Cond.Add(t[i]);
            }
            f.Then = ParseStmt(t, ref i);
            while (i < t.Count && t[i].Sym(";")) i++;
            if (i < t.Count && t[i].Is("ELSE")) { i++; f.Else = ParseStmt(t, ref i); }
            return f;
        }
        if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION") || t[i + 1].Is("DISTRIBUTED"))))
        {
            var b = new Block(); i++;
            if (i < t.Count && (t[i].Is("TRY") || t[i].Is("CATCH"))) { b.Skip = t[i].Is("CATCH"); i++; }
            while (i < t.Count && !t[i].Is("END")) { if (t[i].Sym(";")) { i++; continue; } b.Body.Add(ParseStmt(t, ref i)); }
            i++;
            if (i < t.Count && (t[i].Is("TRY") || t[i].Is("CATCH"))) i++;
            return b;
        }
        var s = new Simple(); string k = t[i].U; s.Toks.Add(t[i++]);
        int depth = 0, caseDepth = 0; bool seenMain = false, seenValues = false, seenSet = false;
        for (; i < t.Count; i++)
        {
            var x = t[i];
            if (x.Sym("(")) depth++;
            else if (x.Sym(")")) depth--;
            else if (depth == 0 && x.Sym(";")) break;
            else if (depth == 0 && x.T == TT.Word)
            {
                string u = x.U;
                if (u == "CASE") caseDepth++;
                else if (u == "END") { if (caseDepth == 0) break; caseDepth--; }
                else if (u == "ELSE") { if (caseDepth == 0) break; }
                else if (u == "VALUES") seenValues = true;
                else if (StmtStart.Contains(u))
                {
                    var prev = t[i - 1];
                    bool cont = prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || prev.Is("AS") || prev.Is("ON")
                        || (u == "IF" && (prev.Is("TABLE") || prev.Is("VIEW") || prev.Is("INDEX")))
                        || k == "ALTER" || k == "MERGE"
                        || (u == "WITH" && i + 1 < t.Count && t[i + 1].Sym("("));
                    if (!cont && k == "WITH" && !seenMain && u is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "MERGE") { seenMain = true; k = u; cont = true; }
                    else if (!cont && k == "INSERT" && !seenValues && !seenMain && u is "SELECT" or "EXEC" or "EXECUTE" or "WITH") { seenMain = true; cont = true; }
                    else if (!cont && k == "UPDATE" && u == "SET" && !seenSet) { seenSet = true; cont = true; }
                    if (!cont) break;
                }
            }
            s.Toks.Add(x);
        }
        if (i < t.Count && t[i].Sym(";")) i++;
        return s;
    }

    // ---------------------------------------------------------------- rewriting (DML)
    static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase)
    { "NOLOCK", "READUNCOMMITTED", "UPDLOCK", "HOLDLOCK", "ROWLOCK", "PAGLOCK", "TABLOCK", "TABLOCKX", "READPAST", "XLOCK", "NOWAIT", "SERIALIZABLE", "READCOMMITTED", "REPEATABLEREAD", "INDEX", "FORCESEEK" };
    static readonly HashSet<string> StringFuncs = new(StringComparer.OrdinalIgnoreCase)
    { "UPPER", "LOWER", "SUBSTRING", "SUBSTR", "TSQL_LEFT", "TSQL_RIGHT", "REPLACE", "LTRIM", "RTRIM", "TRIM", "CONCAT", "__fmtdate", "REPLICATE", "SPACE",
      "FORMAT", "STR", "JSON_VALUE", "JSON_QUERY", "DATENAME", "QUOTENAME", "NEWID", "DB_NAME", "STUFF", "REVERSE", "CHAR", "NCHAR", "STRING_AGG" };

    public static string Rewrite(List<Tok> src, ISqlContext ctx)
    {
        var t = new List<Tok>(src);
        // OUTER/CROSS APPLY (SELECT TOP (1) .. FROM ..) AS x  ->  every x.col becomes a correlated scalar subquery
        for (int i = 0; i + 2 < t.Count; i++)
        {
            if (!((t[i].Is("OUTER") || t[i].Is("CROSS")) && t[i + 1].Is("APPLY") && t[i + 2].Sym("("))) continue;
            int m = Match(t, i + 2), a = m + 1;
            if (a < t.Count && t[a].Is("AS")) a++;
            var body = t.GetRange(i + 3, m - i - 3);
            if (a >= t.Count || !t[a].IsName || body.Count < 4 || !body[0].Is("SELECT") || !body[1].Is("TOP")) continue;
            int start = body[2].Sym("(") ? Match(body, 2) + 1 : 3, from = start, d = 0;
            for (; from < body.Count && !(d == 0 && body[from].Is("FROM")); from++) d += body[from].Sym("(") ? 1 : body[from].Sym(")") ? -1 : 0;
            var items = SplitCommas(body, start, from).Select(SplitAlias).ToList();
            string alias = t[a].S;
            t.RemoveRange(i, a - i + 1);
            for (int j = 0; j + 2 < t.Count; j++)
            {
                if (!(t[j].IsName && t[j].S.Equals(alias, StringComparison.OrdinalIgnoreCase) && t[j + 1].Sym(".") && t[j + 2].IsName)) continue;
                var item = items.FirstOrDefault(x => string.Equals(x.Alias, t[j + 2].S, StringComparison.OrdinalIgnoreCase));
                if (item.Expr == null) continue;
                var sub = new List<Tok> { new(TT.Sym, "(") };
                sub.AddRange(body.GetRange(0, start)); sub.AddRange(item.Expr); sub.AddRange(body.GetRange(from, body.Count - from)); sub.Add(new(TT.Sym, ")"));
                t.RemoveRange(j, 3); t.InsertRange(j, sub); j += sub.Count - 1;
            }
            i--;
        }
        // CROSS APPLY (query) AS x  ->  , json_each((SELECT json_group_array(json_array(its columns)) FROM (query))) AS x__j, and
        // every x.col becomes json_extract(x__j.value, '$[i]'): a table-valued function may read the tables before it, and the
        // query, as a scalar subquery, may refer to them at any depth (EF's nested collections).
        for (int i = 0; i + 2 < t.Count; i++)
        {
            if (!(t[i].Is("CROSS") && t[i + 1].Is("APPLY") && t[i + 2].Sym("("))) continue;
            int m = Match(t, i + 2), a = m + 1;
            if (a < t.Count && t[a].Is("AS")) a++;
            var body = t.GetRange(i + 3, m - i - 3);
            if (a >= t.Count || !t[a].IsName || body.Count < 2 || !body[0].Is("SELECT")) continue;
            int from = FindWord(body, 1, "FROM", "FROM");
            if (from < 0) from = body.Count;
            var cols = SplitCommas(body, 1, from).Select(x => SplitAlias(x).Alias).ToList();
            if (cols.Any(c => c == null)) continue;
            string alias = t[a].S, json = alias + "__j";
            var rep = Lex(", json_each((SELECT json_group_array(json_array(" + string.Join(", ", cols.Select(c => "[__ax].[" + c + "]")) + ")) FROM (");
            rep.AddRange(body);
            rep.AddRange(Lex(") AS [__ax])) AS [" + json + "]"));
            t.RemoveRange(i, a - i + 1); t.InsertRange(i, rep);
            for (int j = 0; j + 2 < t.Count; j++)
            {
                if (!(t[j].IsName && t[j].S.Equals(alias, StringComparison.OrdinalIgnoreCase) && t[j + 1].Sym(".") && t[j + 2].IsName)) continue;
                int at = cols.FindIndex(c => c.Equals(t[j + 2].S, StringComparison.OrdinalIgnoreCase));
                if (at < 0) continue;
                var sub = Lex("json_extract([" + json + "].[value], '$[" + at + "]')");
                t.RemoveRange(j, 3); t.InsertRange(j, sub); j += sub.Count - 1;
            }
        }
        // (VALUES (..), (..)) AS a(x, y)  ->  (SELECT column1 AS x, column2 AS y FROM (VALUES (..), (..))) AS a
        for (int i = 0; i + 1 < t.Count; i++)
        {
            if (!(t[i].Sym("(") && t[i + 1].Is("VALUES"))) continue;
            int m = Match(t, i), a = m + 1;
            if (a < t.Count && t[a].Is("AS")) a++;
            if (a + 1 >= t.Count || !t[a].IsName || !t[a + 1].Sym("(")) continue;
            int n = Match(t, a + 1);
            var names = SplitCommas(t, a + 2, n);
            var rep = new List<Tok> { new(TT.Sym, "("), W("SELECT") };
            for (int k = 0; k < names.Count; k++)
            {
                if (k > 0) rep.Add(new(TT.Sym, ","));
                rep.Add(W("column" + (k + 1))); rep.Add(W("AS")); rep.AddRange(names[k]);
            }
            rep.Add(W("FROM")); rep.AddRange(t.GetRange(i, m - i + 1)); rep.Add(new(TT.Sym, ")")); rep.Add(t[a]);
            t.RemoveRange(i, n - i + 1); t.InsertRange(i, rep); i += rep.Count - 1;
        }
        var tables = t.Where(x => x.IsName && ctx.TableExists(x.S)).Select(x => x.S).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        for (int i = 0; i < t.Count; i++)
        {
            var k = t[i]; bool call = i + 1 < t.Count && t[i + 1].Sym("(");
            if (k.T == TT.Var && k.S.StartsWith("@@"))
            {
                switch (k.U)
                {
                    case "@@ROWCOUNT": t[i] = Num(ctx.RowCount); break;
                    case "@@IDENTITY": t.RemoveAt(i); t.InsertRange(i, Lex("last_insert_rowid()")); break;
                    case "@@VERSION": t[i] = Str(Engine.VersionString); break;
                    // @@SPID is always 51 here, whatever the connection. SQL Server gives each
                    // session its own id, so two connections see different values there but the
                    // same value against this stub.
                    case "@@SPID": t[i] = Num(51); break;
                    // @@TRANCOUNT is only ever 0 or 1 here, from ctx.InTran. SQL Server counts
                    // nested BEGIN TRAN statements, so after two nested BEGIN TRAN it reports 2.
                    case "@@TRANCOUNT": t[i] = Num(ctx.InTran ? 1 : 0); break;
                    // Both names always give the literal 'localhost'. SQL Server returns the
                    // actual server and instance (service) names of the host it runs on.
                    case "@@SERVERNAME": case "@@SERVICENAME": t[i] = Str("localhost"); break;
                    // @@LANGUAGE is always 'us_english' here. SQL Server reports the session's
                    // current language, which SET LANGUAGE changes.
                    case "@@LANGUAGE": t[i] = Str("us_english"); break;
                    // Any other @@ name, known to SQL Server or not, becomes the number 0. SQL
                    // Server returns each global variable's own value and rejects a name it does
                    // not know as an undeclared variable.
                    default: t[i] = Num(0); break;
                }
                continue;
            }
            if (k.T != TT.Word) continue;
            switch (k.U)
            {
                case "ISNULL" when call: t[i] = W("IFNULL"); break;
                case "COUNT_BIG" when call: t[i] = W("COUNT"); break;
                case "LEFT" when call: t[i] = W("TSQL_LEFT"); break;
                case "RIGHT" when call: t[i] = W("TSQL_RIGHT"); break;
                case "SCOPE_IDENTITY" when call: t[i] = W("last_insert_rowid"); break;
                case "DATEADD" or "DATEDIFF" or "DATEDIFF_BIG" or "DATEPART" or "DATENAME" when call && i + 2 < t.Count && t[i + 2].T == TT.Word:
                    t[i + 2] = Str(t[i + 2].S); break;
                // Whatever collation is named is replaced by NOCASE, so a case-sensitive or
                // accent-sensitive collation still compares case-insensitively here. SQL Server
                // applies the named collation.
                case "COLLATE" when i + 1 < t.Count: t[i + 1] = W("NOCASE"); break;
                case "CONVERT" or "TRY_CONVERT" when call:
                    {
                        int m = Match(t, i + 1); var args = SplitCommas(t, i + 2, m);
                        if (args.Count < 2) break;
                        var rep = new List<Tok> { W("CAST"), new(TT.Sym, "(") };
                        bool charType = args[0].Count > 0 && args[0][0].S.ToLowerInvariant() is "varchar" or "nvarchar" or "char" or "nchar";
                        if (args.Count > 2 && charType) { rep.AddRange(Lex("__fmtdate(")); rep.AddRange(args[1]); rep.Add(new(TT.Sym, ",")); rep.AddRange(args[2]); rep.Add(new(TT.Sym, ")")); }
                        else rep.AddRange(args[1]);
                        rep.Add(W("AS")); rep.AddRange(args[0]);
                        if (args.Count > 2 && !charType) { rep.Add(new(TT.Sym, ",")); rep.AddRange(args[2]); } // style for date parsing
                        rep.Add(new(TT.Sym, ")"));
                        t.RemoveRange(i, m - i + 1); t.InsertRange(i, rep); i--; break;
                    }
                case "CAST" or "TRY_CAST" when call:
                    {
                        int m = Match(t, i + 1), asAt = -1, d = 0, comma = -1;
                        for (int j = i + 2; j < m; j++)
                        {
                            if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) d--;
                            else if (d == 0 && t[j].Is("AS")) asAt = j;
                            else if (d == 0 && t[j].Sym(",") && asAt > 0) comma = j;
                        }
                        if (asAt < 0) break;
                        var expr = t.GetRange(i + 2, asAt - i - 2);
                        string type = Emit(t, asAt + 1, comma > 0 ? comma : m).Replace(" ", "");
                        string? style = comma > 0 ? Emit(t, comma + 1, m) : null;
                        var rep = CastTo(expr, type, style);
                        t.RemoveRange(i, m - i + 1); t.InsertRange(i, rep);
                        break;
                    }
                case "OBJECT_ID" when call && i + 2 < t.Count && t[i + 2].T == TT.Str:
                    {
                        int m = Match(t, i + 1);
                        string name = t[i + 2].S.Split('.').Last().Trim('[', ']', '"');
                        t.RemoveRange(i, m - i + 1);
                        // The id is 1000 plus a hash of the lower-cased last name part, and only
                        // tables are found; views, procedures and other objects give NULL. The
                        // schema and the optional type argument are dropped with the call. SQL
                        // Server returns the object's id from its catalog, stable across runs and
                        // defined for those objects too. Here string.GetHashCode is randomized per
                        // process in .NET, so the id can change between runs.
                        t.Insert(i, ctx.TableExists(name) ? Num(1000 + Math.Abs(name.ToLowerInvariant().GetHashCode() % 100000)) : W("NULL"));
                        break;
                    }
                case "INFORMATION_SCHEMA" when i + 2 < t.Count && t[i + 1].Sym("."):
                    t.RemoveRange(i, 2); t[i] = Ident("__is_" + t[i].S.ToLowerInvariant()); break;
                case "WITH" when call && i + 2 < t.Count && TableHints.Contains(t[i + 2].S):
                    // Table hints inside WITH (...) are removed, so locking hints such as UPDLOCK
                    // or HOLDLOCK, and INDEX or FORCESEEK, have no effect here. SQL Server honours
                    // them.
                    t.RemoveRange(i, Match(t, i + 1) - i + 1); i--; break;
                case "INSERT" when i + 1 < t.Count && !t[i + 1].Is("INTO") && !(i > 0 && t[i - 1].IsName):
                    t.Insert(i + 1, W("INTO")); break;
                case "DELETE" when i + 1 < t.Count && !t[i + 1].Is("FROM") && !(i > 0 && t[i - 1].IsName):
                    if (t[i + 1].Is("TOP")) break;
                    t.Insert(i + 1, W("FROM")); break;
            }
            if (i >= 0 && i < t.Count && t[i].T == TT.Sym && t[i].S == "(" && i + 2 < t.Count && TableHints.Contains(t[i + 1].S) && t[i + 2].Sym(")") && i > 0 && t[i - 1].IsName)
                t.RemoveRange(i, 3);   // FROM t (NOLOCK)
        }
        // TOP n  ->  LIMIT n at the end of that SELECT
        for (int i = 0; i < t.Count; i++)
        {
            if (!(t[i].Is("SELECT") || t[i].Is("UPDATE") || t[i].Is("DELETE"))) continue;
            int j = i + 1;
            if (j < t.Count && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) j++;
            if (j >= t.Count || !t[j].Is("TOP")) continue;
            int a = j + 1, b = a < t.Count && t[a].Sym("(") ? Match(t, a) : a, e = b + 1;
            var arg = t.GetRange(a, b - a + 1);
            bool percent = e < t.Count && t[e].Is("PERCENT");
            if (percent) e++;
            // WITH TIES is removed, so only n rows come back. SQL Server also returns further rows
            // that tie with the last one on the ORDER BY key.
            if (e + 1 < t.Count && t[e].Is("WITH") && t[e + 1].Is("TIES")) e += 2;
            t.RemoveRange(j, e - j);
            // TOP n PERCENT returns every row here, and UPDATE TOP or DELETE TOP touch every
            // matching row. SQL Server limits both to the requested count or share.
            if (!t[i].Is("SELECT") || percent) continue;   // UPDATE/DELETE TOP and TOP n PERCENT: no limit
            int end = ScopeEnd(t, i);
            t.Insert(end, W("LIMIT")); t.InsertRange(end + 1, arg);
        }
        // OFFSET x ROWS FETCH NEXT y ROWS ONLY  ->  LIMIT y OFFSET x
        for (int i = 1; i < t.Count; i++)
        {
            if (!t[i].Is("OFFSET")) continue;
            int r = FindWord(t, i + 1, "ROW", "ROWS"); if (r < 0) continue;
            var x = t.GetRange(i + 1, r - i - 1); int e = r + 1; List<Tok>? y = null;
            if (e < t.Count && t[e].Is("FETCH"))
            {
                int r2 = FindWord(t, e + 2, "ROW", "ROWS"); if (r2 < 0) continue;
                y = t.GetRange(e + 2, r2 - e - 2); e = r2 + 1;
                if (e < t.Count && t[e].Is("ONLY")) e++;
            }
            t.RemoveRange(i, e - i);
            var rep = new List<Tok> { W("LIMIT") }; rep.AddRange(y ?? new List<Tok> { Num(-1) }); rep.Add(W("OFFSET")); rep.AddRange(x);
            t.InsertRange(i, rep); i += rep.Count - 1;
        }
        // a % b  ->  __mod(a, b): SQL Server's remainder also of decimals (SQLite's % takes integers)
        for (int i = 1; i < t.Count - 1; i++)
        {
            if (!t[i].Sym("%")) continue;
            int ls = OperandStart(t, i - 1), re = OperandEnd(t, i + 1);
            var rep = new List<Tok> { W("__mod"), new(TT.Sym, "(") };
            rep.AddRange(t.GetRange(ls, i - ls)); rep.Add(new(TT.Sym, ",")); rep.AddRange(t.GetRange(i + 1, re - i)); rep.Add(new(TT.Sym, ")"));
            t.RemoveRange(ls, re - ls + 1); t.InsertRange(ls, rep); i = ls;
        }
        // string concatenation with '+'
        for (int i = 1; i < t.Count - 1; i++)
        {
            if (!t[i].Sym("+")) continue;
            int ls = OperandStart(t, i - 1), re = OperandEnd(t, i + 1);
            if (IsStringOperand(t, ls, i, ctx, tables) || IsStringOperand(t, i + 1, re + 1, ctx, tables)) t[i] = new Tok(TT.Sym, "||");
        }
        return Emit(t);
    }

    public static int FindWord(List<Tok> t, int from, string a, string b)
    {
        int d = 0;
        for (int j = from; j < t.Count; j++)
        {
            if (t[j].Sym("(")) d++; else if (t[j].Sym(")")) { if (d-- == 0) return -1; }
            else if (d == 0 && (t[j].Is(a) || t[j].Is(b))) return j;
        }
        return -1;
    }

    static int ScopeEnd(List<Tok> t, int s)
    {
        int d = 0;
        for (int j = s + 1; j < t.Count; j++)
        {
            if (t[j].Sym("(")) d++;
            else if (t[j].Sym(")")) { if (d == 0) return j; d--; }
            else if (d == 0 && (t[j].Sym(";") || t[j].Is("UNION") || t[j].Is("EXCEPT") || t[j].Is("INTERSECT"))) return j;
        }
        return t.Count;
    }

    static int OperandStart(List<Tok> t, int e)
    {
        if (t[e].Sym(")")) { int p = MatchBack(t, e); return p > 0 && t[p - 1].T == TT.Word && !IsKeyword(t[p - 1]) ? p - 1 : p; }
        if (t[e].Is("END"))
        {
            int d = 0;
            for (int j = e; j >= 0; j--) { if (t[j].Is("END")) d++; else if (t[j].Is("CASE") && --d == 0) return j; }
            return e;
        }
        while (e >= 2 && t[e].IsName && t[e - 1].Sym(".") && t[e - 2].IsName) e -= 2;
        return e;
    }

    static int OperandEnd(List<Tok> t, int s)
    {
        if (t[s].Sym("(")) return Match(t, s);
        if (t[s].T == TT.Word && s + 1 < t.Count && t[s + 1].Sym("(")) return Match(t, s + 1);
        if (t[s].Is("CASE"))
        {
            int d = 0;
            for (int j = s; j < t.Count; j++) { if (t[j].Is("CASE")) d++; else if (t[j].Is("END") && --d == 0) return j; }
        }
        while (s + 2 < t.Count && t[s].IsName && t[s + 1].Sym(".") && t[s + 2].IsName) s += 2;
        return s;
    }

    static bool IsKeyword(Tok k) => k.U is "IN" or "AND" or "OR" or "NOT" or "EXISTS" or "WHEN" or "THEN" or "ELSE" or "AS" or "ON" or "WHERE" or "SELECT" or "VALUES" or "LIKE" or "IS";

    static bool IsStringOperand(List<Tok> t, int a, int b, ISqlContext ctx, List<string> tables)
    {
        if (a >= b || a < 0) return false;
        var f = t[a];
        if (b - a == 1)
        {
            if (f.T == TT.Str) return true;
            if (f.T == TT.Var) return IsCharType(ctx.VarType(f.S));
        }
        if (f.T == TT.Word && a + 1 < b && t[a + 1].Sym("(") && Match(t, a + 1) == b - 1)
        {
            if (StringFuncs.Contains(f.S)) return true;
            if (f.Is("CAST")) return t[b - 2].Is("TEXT");
            if (f.Is("IFNULL") || f.Is("COALESCE")) { var args = SplitCommas(t, a + 2, b - 1); return args.Count > 0 && IsStringOperand(args[0], 0, args[0].Count, ctx, tables); }
            return false;
        }
        if (f.Sym("(") && Match(t, a) == b - 1)
        {
            for (int j = a + 1; j < b - 1; j++) if (t[j].Sym("||")) return true;
            return IsStringOperand(t, a + 1, b - 1, ctx, tables);
        }
        if (f.Is("CASE")) { for (int j = a; j < b - 1; j++) if ((t[j].Is("THEN") || t[j].Is("ELSE")) && t[j + 1].T == TT.Str) return true; return false; }
        if (t[b - 1].IsName && (b - a == 1 || t[b - 2].Sym(".")))
            return tables.Any(tb => IsCharType(ctx.ColumnType(tb, t[b - 1].S)));
        return false;
    }

    public static bool IsCharType(string? type)
    {
        if (type == null) return false;
        var b = BaseType(type);
        return b is "nvarchar" or "varchar" or "char" or "nchar" or "text" or "ntext" or "xml" or "sysname" or "uniqueidentifier";
    }

    public static string BaseType(string type)
    {
        var s = type.Trim().Trim('[', ']').ToLowerInvariant(); int p = s.IndexOf('(');
        return (p >= 0 ? s[..p] : s).Trim();
    }

    public static List<string> TypeArgs(string type)
    {
        int p = type.IndexOf('('), q = type.LastIndexOf(')');
        return p < 0 || q < p ? new List<string>() : type[(p + 1)..q].Split(',').Select(x => x.Trim()).ToList();
    }

    static List<Tok> CastTo(List<Tok> expr, string type, string? style)
    {
        string b = BaseType(type); var args = TypeArgs(type);
        var (pre, post) = b switch
        {
            "int" or "bigint" or "smallint" or "tinyint" or "integer" => ("CAST(", " AS INTEGER)"),
            "bit" => ("__bit(", ")"),
            "decimal" or "numeric" or "dec" => ("ROUND(CAST(", $" AS REAL), {(args.Count > 1 ? args[1] : "0")})"),
            "money" or "smallmoney" => ("ROUND(CAST(", " AS REAL), 4)"),
            "float" or "real" => ("CAST(", " AS REAL)"),
            "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" => ("__datetime(", $", {style ?? "0"}, 0)"),
            "date" => ("__datetime(", $", {style ?? "0"}, 1)"),
            "uniqueidentifier" => ("UPPER(CAST(", " AS TEXT))"),
            "varbinary" or "binary" or "image" => ("CAST(", " AS BLOB)"),
            "varchar" or "nvarchar" or "char" or "nchar" or "text" or "ntext" or "sysname" or "xml" or "time" =>
                args.Count > 0 && int.TryParse(args[0], out var n) ? ("substr(CAST(", $" AS TEXT), 1, {n})") : ("CAST(", " AS TEXT)"),
            _ => ("(", ")"),
        };
        var res = Lex(pre); res.AddRange(expr); res.AddRange(Lex(post));
        return res;
    }

    // ---------------------------------------------------------------- DDL
    public sealed class Ddl { public string Sql = ""; public string Table = ""; public List<(string Col, string Type)> Identity = new(); }

    public static Ddl CreateTable(List<Tok> t)
    {
        var r = new Ddl();
        int open = t.FindIndex(x => x.Sym("("));
        if (open < 0) throw new SqlError(102, "Incorrect syntax near CREATE TABLE.");
        r.Table = t[open - 1].S;
        int close = Match(t, open);
        var defs = SplitCommas(t, open + 1, close);
        var identity = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? pkIdentity = null;
        foreach (var d in defs)
            if (d.Count > 1 && d[0].IsName && !IsConstraintStart(d[0]) && d.Any(x => x.Is("IDENTITY"))) identity.Add(d[0].S);
        foreach (var d in defs)
        {
            int k = d.Count > 0 && d[0].Is("CONSTRAINT") ? 2 : 0;
            if (k < d.Count && d[k].Is("PRIMARY"))
            {
                int p = d.FindIndex(x => x.Sym("("));
                var cols = p < 0 ? new List<List<Tok>>() : SplitCommas(d, p + 1, Match(d, p));
                if (cols.Count == 1 && identity.Contains(cols[0][0].S)) pkIdentity = cols[0][0].S;
            }
        }
        var outDefs = new List<string>();
        foreach (var d0 in defs)
        {
            if (d0.Count == 0) continue;
            var d = CleanDdl(d0);
            int k = d[0].Is("CONSTRAINT") ? 2 : 0;
            if (k < d.Count && IsConstraintStart(d[k]))
            {
                if (d[k].Is("PRIMARY") && pkIdentity != null) continue;
                outDefs.Add(Emit(d)); continue;
            }
            var (col, type, rest) = ColumnDef(d);
            bool isIdent = identity.Contains(col.S);
            bool inlinePk = rest.Any(x => x.Is("PRIMARY"));
            if (isIdent && (inlinePk || string.Equals(pkIdentity, col.S, StringComparison.OrdinalIgnoreCase)))
            {
                int pk = rest.FindIndex(x => x.Is("PRIMARY"));
                if (pk >= 0) { rest.RemoveRange(pk, 2); if (pk < rest.Count && (rest[pk].Is("ASC") || rest[pk].Is("DESC"))) rest.RemoveAt(pk); }
                r.Identity.Add((col.S, type));
                outDefs.Add($"{col} INTEGER PRIMARY KEY AUTOINCREMENT {Emit(rest)}".TrimEnd());
            }
            else outDefs.Add($"{col} {SqliteDeclType(type)} {Emit(rest)}".TrimEnd());
        }
        r.Sql = $"CREATE TABLE {Ident(r.Table)} ({string.Join(", ", outDefs)})";
        return r;
    }

    static bool IsConstraintStart(Tok k) => k.Is("PRIMARY") || k.Is("UNIQUE") || k.Is("FOREIGN") || k.Is("CHECK") || k.Is("CONSTRAINT") || k.Is("INDEX");

    /// <summary>Column definition: name, T-SQL type text, remaining constraint tokens (IDENTITY/COLLATE/etc removed).</summary>
    public static (Tok Col, string Type, List<Tok> Tail) ColumnDef(List<Tok> d)
    {
        var col = d[0]; int i = 1; string type = "";
        if (i < d.Count && d[i].IsName && !d[i].Is("AS"))
        {
            type = d[i].S; i++;
            if (i < d.Count && d[i].Sym("(")) { int m = Match(d, i); type += "(" + Emit(d, i + 1, m).Replace(" ", "") + ")"; i = m + 1; }
        }
        return (col, type, d.GetRange(i, d.Count - i));
    }

    public static string SqliteDeclType(string type)
    {
        if (type == "") return "";
        var s = type.Replace("(max)", "(-1)", StringComparison.OrdinalIgnoreCase);
        return IsCharType(type) ? s + " COLLATE NOCASE" : s;
    }

    /// <summary>Removes SQL Server storage options: CLUSTERED, IDENTITY(..), COLLATE x, WITH (..), ON [PRIMARY], TEXTIMAGE_ON, ROWGUIDCOL, ...</summary>
    public static List<Tok> CleanDdl(List<Tok> d)
    {
        var r = new List<Tok>();
        for (int i = 0; i < d.Count; i++)
        {
            var x = d[i];
            if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED") || x.Is("ROWGUIDCOL") || x.Is("SPARSE") || x.Is("FILESTREAM")) continue;
            if (x.Is("NOT") && i + 2 < d.Count && d[i + 1].Is("FOR") && d[i + 2].Is("REPLICATION")) { i += 2; continue; }
            // IDENTITY(seed, increment) is dropped together with its arguments, so keys come from
            // SQLite's AUTOINCREMENT starting at 1 and stepping by 1. SQL Server honours the
            // declared seed and step, for example IDENTITY(100,5) giving 100, 105, 110.
            if ((x.Is("IDENTITY") || x.Is("WITH") || x.Is("INCLUDE")) && i + 1 < d.Count && d[i + 1].Sym("(")) { i = Match(d, i + 1); continue; }
            if (x.Is("IDENTITY")) continue;
            // COLLATE clauses are removed from column definitions, and SqliteDeclType then gives
            // every character column NOCASE. A column declared case-sensitive in SQL Server
            // therefore compares case-insensitively here.
            if (x.Is("COLLATE") || x.Is("TEXTIMAGE_ON") || x.Is("FILESTREAM_ON")) { i++; continue; }
            if (x.Is("ON") && i + 1 < d.Count && d[i + 1].IsName && !d[i + 1].Is("DELETE") && !d[i + 1].Is("UPDATE")) { i++; continue; }
            r.Add(x);
        }
        return r;
    }

    // ---------------------------------------------------------------- result type inference
    public sealed class TypeInfo
    {
        public List<string?>? Items;           // types of the outermost select list (null when it contains *)
        public List<string>? Names;            // its column names ("" for an expression without alias, as SQL Server does)
        internal List<(string? Alias, List<Tok> Expr)> All = new();
        internal Dictionary<string, List<(string? Alias, List<Tok> Expr)>> Derived = new(StringComparer.OrdinalIgnoreCase); // (subquery) AS x, WITH x AS (..)
        internal Dictionary<string, string> TableAlias = new(StringComparer.OrdinalIgnoreCase);
        internal List<string> Tables = new();
        internal ISqlContext Ctx = null!;
        public string? ItemType(int i) => Items != null && i < Items.Count ? Items[i] : null;
        public string? NameType(string name) => Typer.Resolve(this, null, name, 0);
    }

    static readonly HashSet<string> NotAlias = new(StringComparer.OrdinalIgnoreCase)
    { "WHERE", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "JOIN", "ON", "GROUP", "ORDER", "SET", "VALUES", "WITH", "UNION", "EXCEPT",
      "INTERSECT", "HAVING", "SELECT", "FROM", "OUTPUT", "DEFAULT", "AS", "LIMIT", "OFFSET", "FOR", "OPTION", "WHEN", "THEN", "AND", "OR" };

    public static TypeInfo Analyze(List<Tok> t, ISqlContext ctx)
    {
        var ti = new TypeInfo { Ctx = ctx };
        for (int i = 0; i < t.Count; i++)
        {
            if (!t[i].IsName || !ctx.TableExists(t[i].S) || (i + 1 < t.Count && (t[i + 1].Sym(".") || t[i + 1].Sym("(")))) continue;
            if (!ti.Tables.Contains(t[i].S, StringComparer.OrdinalIgnoreCase)) ti.Tables.Add(t[i].S);
            int j = i + 1; if (j < t.Count && t[j].Is("AS")) j++;
            if (j < t.Count && t[j].IsName && !NotAlias.Contains(t[j].S)) ti.TableAlias[t[j].S] = t[i].S;
        }
        int depth = 0; bool top = true; List<(string? Alias, List<Tok> Expr)>? topItems = null;
        for (int i = 0; i < t.Count; i++)
        {
            if (t[i].Sym("(")) { depth++; continue; }
            if (t[i].Sym(")")) { depth--; continue; }
            if (!t[i].Is("SELECT")) continue;
            int j = i + 1;
            if (j < t.Count && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) j++;
            if (j < t.Count && t[j].Is("TOP")) { j++; j = j < t.Count && t[j].Sym("(") ? Match(t, j) + 1 : j + 1; if (j < t.Count && t[j].Is("PERCENT")) j++; }
            int end = j, d = 0;
            for (; end < t.Count; end++)
            {
                if (t[end].Sym("(")) d++;
                else if (t[end].Sym(")")) { if (d == 0) break; d--; }
                else if (d == 0 && (t[end].Is("FROM") || t[end].Is("INTO") || t[end].Is("WHERE") || t[end].Is("UNION") || t[end].Is("ORDER") || t[end].Is("GROUP") || t[end].Sym(";"))) break;
            }
            var items = SplitCommas(t, j, end).Select(SplitAlias).ToList();
            ti.All.AddRange(items);
            if (i > 0 && t[i - 1].Sym("("))
            {
                int m = Match(t, i - 1), a = m + 1;
                if (a < t.Count && t[a].Is("AS")) a++;
                if (a < t.Count && t[a].IsName && !NotAlias.Contains(t[a].S)) ti.Derived[t[a].S] = items;
                else if (i >= 3 && t[i - 2].Is("AS") && t[i - 3].IsName) ti.Derived[t[i - 3].S] = items;   // WITH x AS (SELECT ..)
            }
            if (top && depth == 0) { top = false; topItems = items; }
        }
        if (topItems != null && !topItems.Any(x => x.Expr.Count > 0 && x.Expr[^1].Sym("*")))
        {
            ti.Items = topItems.Select(x => Typer.TypeOf(ti, x.Expr, 0)).ToList();
            ti.Names = topItems.Select(x => x.Alias ?? "").ToList();
        }
        return ti;
    }

    public static (string? Alias, List<Tok> Expr) SplitAlias(List<Tok> item)
    {
        int n = item.Count;
        if (n >= 3 && item[0].IsName && item[1].Sym("=") && !item[0].Is("CASE")) return (item[0].S, item.GetRange(2, n - 2));
        if (n >= 2 && item[n - 1].IsName && !item[n - 1].Is("END") && !item[n - 1].Is("NULL"))
        {
            var p = item[n - 2];
            if (p.Is("AS")) return (item[n - 1].S, item.GetRange(0, n - 2));
            if (!p.Sym(".") && (p.IsName || p.T == TT.Num || p.T == TT.Str || p.T == TT.Var || p.Sym(")"))) return (item[n - 1].S, item.GetRange(0, n - 1));
        }
        if (n >= 1 && item[n - 1].IsName && (n == 1 || item[n - 2].Sym("."))) return (item[n - 1].S, item);
        return (null, item);
    }
}

static class Typer
{
    static readonly Dictionary<string, string> Fixed = new(StringComparer.OrdinalIgnoreCase)
    {
        ["COUNT"] = "int", ["LEN"] = "int", ["CHARINDEX"] = "int", ["DATEDIFF"] = "int", ["DATEPART"] = "int", ["YEAR"] = "int", ["MONTH"] = "int",
        ["DAY"] = "int", ["PATINDEX"] = "int", ["DATALENGTH"] = "int", ["ISNUMERIC"] = "int", ["ASCII"] = "int", ["UNICODE"] = "int", ["ISJSON"] = "int",
        ["COUNT_BIG"] = "bigint", ["ROW_NUMBER"] = "bigint", ["RANK"] = "bigint", ["DENSE_RANK"] = "bigint", ["NTILE"] = "bigint", ["DATEDIFF_BIG"] = "bigint",
        ["GETDATE"] = "datetime", ["GETUTCDATE"] = "datetime", ["SYSDATETIME"] = "datetime2", ["SYSUTCDATETIME"] = "datetime2", ["EOMONTH"] = "date",
        ["NEWID"] = "uniqueidentifier", ["SCOPE_IDENTITY"] = "decimal(38,0)", ["IDENT_CURRENT"] = "decimal(38,0)",
        ["SQRT"] = "float", ["LOG"] = "float", ["EXP"] = "float", ["RAND"] = "float", ["PI"] = "float", ["SQUARE"] = "float",
        ["OBJECT_ID"] = "int", ["DB_ID"] = "int",
    };
    static readonly HashSet<string> SameAsArg = new(StringComparer.OrdinalIgnoreCase)
    { "SUM", "MIN", "MAX", "AVG", "ABS", "ROUND", "FLOOR", "CEILING", "ISNULL", "COALESCE", "NULLIF", "SIGN", "POWER" };
    static readonly string[] Rank = { "bit", "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "money", "real", "float" };

    public static string? Resolve(TSql.TypeInfo ti, string? qualifier, string name, int depth)
    {
        if (depth > 12) return null;
        if (qualifier != null && ti.Derived.TryGetValue(qualifier, out var items))
        {
            foreach (var (alias, expr) in items)
                if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase) && TypeOf(ti, expr, depth + 1) is string ty) return ty;
        }
        else if (qualifier != null && ti.TableAlias.TryGetValue(qualifier, out var table) && ti.Ctx.ColumnType(table, name) is string ty) return ty;
        foreach (var tb in ti.Tables) if (ti.Ctx.ColumnType(tb, name) is string ty) return ty;
        foreach (var d in ti.Derived.Values)
            foreach (var (alias, expr) in d)
                if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase) && !(expr.Count == 1 && expr[0].IsName) && TypeOf(ti, expr, depth + 1) is string ty) return ty;
        return null;
    }

    public static string? TypeOf(TSql.TypeInfo ti, List<Tok> e, int depth)
    {
        if (depth > 8 || e.Count == 0) return null;
        while (e.Count > 2 && e[0].Sym("(") && TSql.Match(e, 0) == e.Count - 1) e = e.GetRange(1, e.Count - 2);
        var f = e[0];
        if (f.Is("SELECT")) return TSql.Analyze(e, ti.Ctx).ItemType(0);   // a scalar subquery: its one column
        if (e.Count == 1)
        {
            switch (f.T)
            {
                case TT.Num:
                    if (f.S.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) return "varbinary";
                    if (f.S.Contains('e') || f.S.Contains('E')) return "float";
                    if (f.S.Contains('.')) { int sc = f.S.Length - f.S.IndexOf('.') - 1; return $"decimal({Math.Max(f.S.Length - 1, sc + 1)},{sc})"; }
                    return long.TryParse(f.S, out var v) && v <= int.MaxValue ? "int" : "bigint";
                // Every string literal is typed nvarchar. The lexer drops the N prefix, so 'abc'
                // and N'abc' cannot be told apart here. SQL Server types 'abc' as varchar and
                // N'abc' as nvarchar.
                case TT.Str: return "nvarchar";
                case TT.Var: return f.S.StartsWith("@@") ? (f.U is "@@VERSION" or "@@SERVERNAME" or "@@SERVICENAME" or "@@LANGUAGE" ? "nvarchar" : "int") : ti.Ctx.VarType(f.S);
                case TT.Word when f.Is("NULL"): return null;
            }
            if (f.IsName) return Resolve(ti, null, f.S, depth + 1);
        }
        if (f.T == TT.Word && e.Count > 2 && e[1].Sym("("))
        {
            int m = TSql.Match(e, 1);
            bool whole = m == e.Count - 1 || (m + 1 < e.Count && e[m + 1].Is("OVER") && TSql.Match(e, m + 2) == e.Count - 1);
            if (whole)
            {
                var args = TSql.SplitCommas(e, 2, m);
                string u = f.U;
                if (u is "CAST" or "TRY_CAST")
                {
                    int asAt = -1, d = 0;
                    for (int j = 2; j < m; j++) { if (e[j].Sym("(")) d++; else if (e[j].Sym(")")) d--; else if (d == 0 && e[j].Is("AS")) asAt = j; }
                    return asAt < 0 ? null : TSql.Emit(e, asAt + 1, m).Replace(" ", "");
                }
                if (u is "CONVERT" or "TRY_CONVERT") return args.Count > 0 ? TSql.Emit(args[0]).Replace(" ", "") : null;
                if (Fixed.TryGetValue(u, out var ft)) return ft;
                if (u == "DATEADD") return args.Count > 2 ? TypeOf(ti, args[2], depth + 1) ?? "datetime" : "datetime";
                if (u == "IIF") return args.Count > 2 ? TypeOf(ti, args[1], depth + 1) ?? TypeOf(ti, args[2], depth + 1) : null;
                if (SameAsArg.Contains(u))
                {
                    foreach (var a in args)
                    {
                        var ty = TypeOf(ti, a, depth + 1);
                        if (ty == null) continue;
                        var b = TSql.BaseType(ty);
                        if (u is "SUM" or "AVG" && b is "tinyint" or "smallint" or "bit") return "int";
                        if (u is "SUM" or "AVG" && b is "decimal" or "numeric") return $"decimal(38,{(TSql.TypeArgs(ty).Count > 1 ? TSql.TypeArgs(ty)[1] : "0")})";
                        return ty;
                    }
                    return null;
                }
                if (u is "UPPER" or "LOWER" or "SUBSTRING" or "LEFT" or "RIGHT" or "REPLACE" or "LTRIM" or "RTRIM" or "TRIM" or "CONCAT" or "STUFF" or "REPLICATE"
                    or "SPACE" or "FORMAT" or "DATENAME" or "STR" or "JSON_VALUE" or "JSON_QUERY" or "STRING_AGG" or "DB_NAME" or "CHAR" or "NCHAR" or "QUOTENAME" or "REVERSE")
                    return "nvarchar";
                return null;
            }
        }
        if (f.Is("CASE"))
        {
            int d = 0, cs = 0;
            for (int j = 1; j < e.Count; j++)
            {
                if (e[j].Sym("(")) d++; else if (e[j].Sym(")")) d--;
                else if (d == 0 && e[j].Is("CASE")) cs++;
                else if (d == 0 && e[j].Is("END")) { if (cs == 0) break; cs--; }
                else if (d == 0 && cs == 0 && (e[j].Is("THEN") || e[j].Is("ELSE")))
                {
                    int k = j + 1, d2 = 0, cs2 = 0;
                    for (; k < e.Count; k++)
                    {
                        if (e[k].Sym("(")) d2++; else if (e[k].Sym(")")) d2--;
                        else if (d2 == 0 && e[k].Is("CASE")) cs2++;
                        else if (d2 == 0 && e[k].Is("END")) { if (cs2 == 0) break; cs2--; }
                        else if (d2 == 0 && cs2 == 0 && (e[k].Is("WHEN") || e[k].Is("ELSE"))) break;
                    }
                    var ty = TypeOf(ti, e.GetRange(j + 1, k - j - 1), depth + 1);
                    if (ty != null) return ty;
                }
            }
            return null;
        }
        if (f.IsName && e.All(x => x.IsName || x.Sym(".")) && e[^1].IsName) return Resolve(ti, e.Count >= 3 ? e[^3].S : null, e[^1].S, depth + 1);
        // arithmetic: highest-ranked operand type
        var operands = new List<List<Tok>>(); var cur = new List<Tok>(); int dd = 0; bool plus = false;
        for (int j = 0; j < e.Count; j++)
        {
            if (e[j].Sym("(")) dd++; else if (e[j].Sym(")")) dd--;
            if (dd == 0 && cur.Count > 0 && e[j].T == TT.Sym && e[j].S is "+" or "-" or "*" or "/" or "%")
            { plus |= e[j].S == "+"; operands.Add(cur); cur = new(); continue; }
            cur.Add(e[j]);
        }
        operands.Add(cur);
        if (operands.Count == 1) return e.Count > 1 && e[0].Sym("-") ? TypeOf(ti, e.GetRange(1, e.Count - 1), depth + 1) : null;
        string? best = null; int bestRank = -1;
        foreach (var o in operands)
        {
            var ty = TypeOf(ti, o, depth + 1);
            if (ty == null) continue;
            var b = TSql.BaseType(ty);
            if (plus && TSql.IsCharType(ty)) return "nvarchar";
            if (b.StartsWith("date")) return ty;
            int r = Array.IndexOf(Rank, b);
            if (r > bestRank) { bestRank = r; best = ty; }
        }
        return best;
    }
}
