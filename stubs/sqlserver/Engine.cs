// Stand-in for SQL Server (test/dev replacement, not the product): one SQLite connection per TDS session.
// Runs each rewritten T-SQL statement on SQLite, returns its real rows and types the result columns for TDS.
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using System.Runtime.InteropServices;
using SQLitePCL;

namespace SqlServerStub;

public enum K { Int, BigInt, SmallInt, TinyInt, Bit, Float, Real, Decimal, DateTime, DateTime2, Date, Time, Guid, NVarChar, VarBinary }

public sealed class Col { public string Name = ""; public K Kind; public byte Prec = 38, Scale; }

public sealed class Result
{
    public List<Col>? Cols; public List<object?[]>? Rows;
    public long Count = -1; public bool IsSelect; public int ErrNo; public string? ErrMsg; public string? NewDb;
}

public sealed class Val { public object? V; public string? Type; public Val(object? v, string? t) { V = v; Type = t; } }

public sealed class SqlError : Exception { public readonly int No; public SqlError(int no, string msg) : base(msg) { No = no; } }

public sealed class Engine : ISqlContext, IDisposable
{
    public static string DataDir = "data", SchemaDb = "DashboardAppData"; public static string? SchemaPath; public static bool Verbose;
    public const string VersionString = "Microsoft SQL Server 2016 (SP1) - 13.0.4001.0 (X64) (SqlServerStub on SQLite)";
    static readonly object OpenLock = new();
    const string DateFmt = "yyyy-MM-dd HH:mm:ss.fff";

    // Each session has its own SQLite connection and its own transactions, as on SQL Server. SQLite has one writer per
    // file: a transaction takes the file's write lock at BEGIN (BEGIN IMMEDIATE) and holds it until COMMIT or ROLLBACK.
    // A session that must write meanwhile waits; when the transaction's session stays idle (its client may be waiting for
    // this very write: the program logs through a second connection inside a transaction), its transaction is set aside:
    // its changes so far are kept (SQLite's session extension) and undone, and are applied again, in a new transaction,
    // before its next statement. Identity values it took stay taken, as on SQL Server, and so do the changes to its
    // temporary tables (only it sees them). A transaction that changed the schema or holds a savepoint is not set aside:
    // the other session waits for it.
    static readonly Dictionary<string, Engine> Writers = new(StringComparer.OrdinalIgnoreCase);
    static readonly TimeSpan BusyTimeout = TimeSpan.FromSeconds(15), IdleGrace = TimeSpan.FromMilliseconds(50);
    SqliteConnection? conn; sqlite3 db = null!;
    IntPtr changes;                 // the session extension's record of our transaction's changes
    byte[]? aside;                  // the changes of our transaction while it is set aside
    bool pinned;                    // our transaction can't be set aside
    readonly Native.Busy onBusy; DateTime busySince;
    public Engine() { onBusy = OnBusy; }
    public string DbName = "";
    public long RowCount { get; set; }
    bool fmtOnly, showPlan;
    public Dictionary<string, Val> Vars = new(StringComparer.OrdinalIgnoreCase);
    Dictionary<string, Dictionary<string, string>> schema = new(StringComparer.OrdinalIgnoreCase);
    long schemaVer = -2;

    public bool InTran => OwnTran || aside != null;
    bool OwnTran => conn != null && raw.sqlite3_get_autocommit(db) == 0;
    public bool TableExists(string name) { EnsureSchema(); return schema.ContainsKey(name); }
    public string? ColumnType(string table, string column)
    { EnsureSchema(); return schema.TryGetValue(table, out var c) && c.TryGetValue(column, out var t) && t != "" ? t : null; }
    public string? VarType(string name) => Vars.TryGetValue(name, out var v) ? v.Type : null;

    public void Open(string name)
    {
        name = new string(name.Where(c => char.IsLetterOrDigit(c) || c is '_' or '-' or '.').ToArray()).Trim('.');
        if (name == "") name = "master";
        Dispose();
        // A database name with no file gets a new empty one, where SQL Server refuses to open an
        // unknown database. Names are first cut down to letters, digits, _, - and dots.
        var file = Path.Combine(DataDir, name + ".db");
        lock (OpenLock)
        {
            bool fresh = !File.Exists(file);
            conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
            conn.Open(); db = conn.Handle!; DbName = name; schemaVer = -2;
            Native.sqlite3_busy_handler(db.DangerousGetHandle(), onBusy, IntPtr.Zero);
            // In WAL mode readers see the last committed data and are not blocked by another
            // session's open write, unlike SQL Server's default locking READ COMMITTED.
            Exec("PRAGMA journal_mode=WAL"); Exec("PRAGMA foreign_keys=ON");
            Exec("CREATE TABLE IF NOT EXISTS __stub_coltypes (tbl TEXT COLLATE NOCASE, col TEXT COLLATE NOCASE, type TEXT, PRIMARY KEY (tbl, col))");
            RegisterFunctions();
            // These temp views stand in for INFORMATION_SCHEMA. Every object is reported in schema
            // dbo, and key names are built as FK_table_n and PK_table rather than kept from the
            // DDL.
            Exec($"CREATE TEMP VIEW __is_tables AS SELECT '{name}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name COLLATE NOCASE AS TABLE_NAME, " +
                 "CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM main.sqlite_master " +
                 "WHERE type IN ('table','view') AND name NOT LIKE 'sqlite!_%' ESCAPE '!' AND name NOT LIKE '!_!_stub!_%' ESCAPE '!'");
            Exec($"CREATE TEMP VIEW __is_columns AS SELECT '{name}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, " +
                 "p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, " +
                 "CASE WHEN p.\"notnull\" = 0 AND p.pk = 0 THEN 'YES' ELSE 'NO' END AS IS_NULLABLE, __basetype(COALESCE(s.type, p.type)) AS DATA_TYPE, " +
                 "__typelen(COALESCE(s.type, p.type)) AS CHARACTER_MAXIMUM_LENGTH FROM main.sqlite_master m JOIN pragma_table_info(m.name) p " +
                 "LEFT JOIN main.__stub_coltypes s ON s.tbl = m.name AND s.col = p.name " +
                 "WHERE m.type IN ('table','view') AND m.name NOT LIKE 'sqlite!_%' ESCAPE '!' AND m.name NOT LIKE '!_!_stub!_%' ESCAPE '!'");
            // foreign keys: constraint FK_{table}_{n} referencing the primary key PK_{table} of the other table
            Exec("CREATE TEMP VIEW __is_referential_constraints AS SELECT DISTINCT 'FK_' || m.name || '_' || f.id AS CONSTRAINT_NAME, " +
                 "'PK_' || f.\"table\" AS UNIQUE_CONSTRAINT_NAME FROM main.sqlite_master m JOIN pragma_foreign_key_list(m.name) f WHERE m.type = 'table'");
            Exec("CREATE TEMP VIEW __is_key_column_usage AS SELECT 'FK_' || m.name || '_' || f.id AS CONSTRAINT_NAME, m.name COLLATE NOCASE AS TABLE_NAME, " +
                 "f.\"from\" AS COLUMN_NAME, f.seq + 1 AS ORDINAL_POSITION FROM main.sqlite_master m JOIN pragma_foreign_key_list(m.name) f WHERE m.type = 'table' " +
                 "UNION ALL SELECT 'PK_' || m.name, m.name, p.name, p.pk FROM main.sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND p.pk > 0");
            if (fresh && SchemaPath != null && !File.Exists(SchemaPath)) Console.Error.WriteLine($"[sqlstub] schema {SchemaPath} not found: {file} starts empty");
            else if (fresh && SchemaPath != null && (string.Equals(name, SchemaDb, StringComparison.OrdinalIgnoreCase)
                     || name.StartsWith(SchemaDb + "_", StringComparison.OrdinalIgnoreCase)))   // copies of the main database (data compare) get the schema too
            {
                Console.Error.WriteLine($"[sqlstub] creating {file} from {SchemaPath}");
                foreach (var batch in System.Text.RegularExpressions.Regex.Split(File.ReadAllText(SchemaPath), @"^\s*GO\s*;?\s*$",
                             System.Text.RegularExpressions.RegexOptions.Multiline | System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    foreach (var r in Run(batch, null, keepGoing: true))
                        if (r.ErrNo != 0) Console.Error.WriteLine($"[sqlstub] schema error {r.ErrNo}: {r.ErrMsg}");
            }
        }
    }

    public void Dispose()
    {
        lock (this)
        {
            try { Rollback(); } catch (SqlError) { }
            conn?.Dispose(); conn = null;
        }
    }

    // ---------------------------------------------------------------- transactions (TDS transaction manager requests)
    public void ResetSession(bool keepTran) { if (!keepTran) Rollback(); fmtOnly = showPlan = false; }

    public void Begin()
    {
        lock (this)
        {
            // A nested BEGIN does nothing and no transaction count is kept, so the first COMMIT
            // commits everything; SQL Server would only decrement @@TRANCOUNT.
            if (InTran) return;
            Exec("BEGIN IMMEDIATE");
            Record();
        }
    }

    public void Commit() => End(true);
    public void Rollback() => End(false);

    void End(bool commit)
    {
        lock (this)
        {
            if (commit) Resume();
            aside = null;
            try { if (OwnTran) Exec(commit ? "COMMIT" : "ROLLBACK"); }
            finally { if (!OwnTran) Forget(); }
        }
    }

    public void Save(string name) { lock (this) { Begin(); Resume(); pinned = true; Exec($"SAVEPOINT [{name}]"); } }
    public void RollbackTo(string name) { lock (this) if (InTran) { Resume(); Exec($"ROLLBACK TO [{name}]"); } }

    /// <summary>Our transaction holds the file's write lock: record its changes.</summary>
    void Record()
    {
        Forget();
        var h = db.DangerousGetHandle();
        int rowid = 1;   // tables without a primary key too, by rowid
        if (Native.sqlite3session_create(h, "main", out changes) != 0 || Native.sqlite3session_object_config(changes, 2, ref rowid) != 0
            || Native.sqlite3session_attach(changes, IntPtr.Zero) != 0) throw Err();
        pinned = false;
        lock (Writers) Writers[DbName] = this;
    }

    void Forget()
    {
        if (changes != IntPtr.Zero) { Native.sqlite3session_delete(changes); changes = IntPtr.Zero; }
        lock (Writers) if (Writers.TryGetValue(DbName, out var w) && w == this) Writers.Remove(DbName);
    }

    /// <summary>
    /// Sets our idle transaction aside (the caller holds our lock): its changes are kept and undone, and the identity
    /// values it took are committed as taken.
    /// </summary>
    bool SetAside()
    {
        if (!OwnTran || pinned || changes == IntPtr.Zero) return false;
        if (Native.sqlite3session_changeset(changes, out int n, out IntPtr p) != 0) return false;
        var cs = new byte[n];
        if (n > 0) { Marshal.Copy(p, cs, 0, n); Native.sqlite3_free(p); }
        Apply(cs, invert: true);
        Exec("COMMIT");
        Forget();
        aside = cs;
        return true;
    }

    /// <summary>Takes our transaction up again where it was set aside.</summary>
    void Resume()
    {
        if (aside == null) return;
        Exec("BEGIN IMMEDIATE");
        Record();
        Apply(aside, invert: false);
        aside = null;
    }

    void Apply(byte[] cs, bool invert)
    {
        // a row another session changed or deleted meanwhile: ours wins, as our lock would have kept it
        Native.Conflict resolve = (_, kind, _) => kind is 1 or 3 ? 1 : 0;   // DATA, CONFLICT: REPLACE; otherwise OMIT
        if (cs.Length > 0 && Native.sqlite3changeset_apply_v2(db.DangerousGetHandle(), cs.Length, cs, IntPtr.Zero, resolve, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, invert ? 2 : 0) != 0)
            throw Err();
        GC.KeepAlive(resolve);
    }

    /// <summary>SQLite's busy handler: waits for the writer, and sets its transaction aside when it stays idle.</summary>
    int OnBusy(IntPtr _, int count)
    {
        if (count == 0) busySince = DateTime.UtcNow;
        // After 15 seconds of waiting the handler gives up, and the statement fails with 1222. SQL
        // Server by default waits for a lock without limit.
        if (DateTime.UtcNow - busySince > BusyTimeout) return 0;
        Engine? w;
        lock (Writers) Writers.TryGetValue(DbName, out w);
        // Unlike SQL Server, a writer blocked by an idle transaction goes ahead once that
        // transaction's changes are undone. The idle session sees them again only when it runs its
        // next batch.
        if (w != null && w != this && DateTime.UtcNow - busySince > IdleGrace && Monitor.TryEnter(w))
            try { if (w.SetAside()) return 1; }
            catch (Exception e) { Console.Error.WriteLine($"[sqlstub] setting a transaction aside failed: {e.Message}"); }
            finally { Monitor.Exit(w); }
        Thread.Sleep(count < 10 ? 1 : 5);
        return 1;
    }

    static class Native
    {
        public delegate int Busy(IntPtr arg, int count);
        public delegate int Conflict(IntPtr ctx, int kind, IntPtr iter);
        [DllImport("e_sqlite3")] public static extern int sqlite3_busy_handler(IntPtr db, Busy handler, IntPtr arg);
        [DllImport("e_sqlite3")] public static extern int sqlite3session_create(IntPtr db, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, out IntPtr session);
        [DllImport("e_sqlite3")] public static extern int sqlite3session_object_config(IntPtr session, int op, ref int value);
        [DllImport("e_sqlite3")] public static extern int sqlite3session_attach(IntPtr session, IntPtr table);
        [DllImport("e_sqlite3")] public static extern int sqlite3session_changeset(IntPtr session, out int size, out IntPtr changeset);
        [DllImport("e_sqlite3")] public static extern void sqlite3session_delete(IntPtr session);
        [DllImport("e_sqlite3")] public static extern int sqlite3changeset_apply_v2(IntPtr db, int size, byte[] changeset, IntPtr filter, Conflict conflict, IntPtr ctx, IntPtr rebase, IntPtr rebaseSize, int flags);
        [DllImport("e_sqlite3")] public static extern void sqlite3_free(IntPtr p);
    }

    // ---------------------------------------------------------------- batches
    sealed class ReturnSignal : Exception { }

    public List<Result> Run(string sql, Dictionary<string, Val>? pars, bool keepGoing = false)
    {
        Vars = pars ?? new Dictionary<string, Val>(StringComparer.OrdinalIgnoreCase);
        if (Verbose) Console.Error.WriteLine($"[sqlstub] <<< {sql.Trim()}" + (Vars.Count > 0 ? "  -- " + string.Join(", ", Vars.Select(kv => $"{kv.Key}={kv.Value.V}")) : ""));
        var res = new List<Result>();
        try
        {
            var toks = TSql.Lex(sql); TSql.Normalize(toks);
            var stmts = TSql.Parse(toks);
            lock (this)
            {
                Resume();
                foreach (var s in stmts)
                {
                    try { Exec(s, res); }
                    catch (SqlError e) when (keepGoing) { res.Add(new Result { ErrNo = e.No, ErrMsg = e.Message }); }
                }
            }
        }
        catch (SqlError e) { res.Add(new Result { ErrNo = e.No, ErrMsg = e.Message }); }
        catch (ReturnSignal) { }
        catch (Exception e) when (e is not OutOfMemoryException) { res.Add(new Result { ErrNo = 50000, ErrMsg = e.Message }); }
        if (Verbose) foreach (var r in res.Where(r => r.ErrNo != 0)) Console.Error.WriteLine($"[sqlstub] !!! {r.ErrNo}: {r.ErrMsg}");
        return res;
    }

    void Exec(Stmt s, List<Result> res)
    {
        switch (s)
        {
            case IfStmt f:
                var c = Rows("SELECT CASE WHEN " + TSql.Rewrite(f.Cond, this) + " THEN 1 ELSE 0 END", true);
                if (c.Count > 0 && Equals(c[0][0], 1L)) { if (f.Then != null) Exec(f.Then, res); }
                else if (f.Else != null) Exec(f.Else, res);
                break;
            case Block b: if (!b.Skip) foreach (var x in b.Body) Exec(x, res); break;
            case Simple x when x.Toks.Count > 0: ExecSimple(x.Toks, res); break;
        }
    }

    void ExecSimple(List<Tok> t, List<Result> res)
    {
        string kw = t[0].T == TT.Word ? t[0].U : "";
        if (OwnTran && kw is "CREATE" or "ALTER" or "DROP" or "TRUNCATE" or "EXEC" or "EXECUTE" && !t.Any(x => x.IsName && x.S.StartsWith('#')))
            pinned = true;   // the schema: setting the transaction aside would not undo it
        // The plan only lists the tables named in the statement; it has no operators, estimates or
        // costs.
        if (showPlan && kw != "SET")
        {   // SET SHOWPLAN_XML ON: no execution, one XML plan naming the tables the statement uses
            var objs = string.Concat(t.Where(x => x.IsName && TableExists(x.S)).Select(x => x.S).Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(x => $"<RelOp><Object Database=\"[{DbName}]\" Schema=\"[dbo]\" Table=\"[{x}]\"></Object></RelOp>"));
            var xml = $"<ShowPlanXML xmlns=\"http://schemas.microsoft.com/sqlserver/2004/07/showplan\"><BatchSequence><Batch><Statements><StmtSimple><QueryPlan>{objs}</QueryPlan></StmtSimple></Statements></Batch></BatchSequence></ShowPlanXML>";
            res.Add(new Result { Cols = new() { new Col { Name = "Microsoft SQL Server 2005 XML Showplan", Kind = K.NVarChar } }, Rows = new() { new object?[] { xml } }, Count = 1, IsSelect = true });
            return;
        }
        switch (kw)
        {
            case "SET":
                // Other SET options, such as NOCOUNT or DATEFIRST, are accepted without effect.
                if (t.Count > 2 && t[1].Is("FMTONLY")) fmtOnly = t[2].Is("ON");
                if (t.Count > 2 && t[1].Is("SHOWPLAN_XML")) showPlan = t[2].Is("ON");
                if (t.Count > 2 && t[1].T == TT.Var && t[2].Sym("="))
                    Vars[t[1].S] = new Val(Scalar(t.GetRange(3, t.Count - 3)), VarType(t[1].S));
                res.Add(new Result()); return;
            case "DECLARE":
                foreach (var part in TSql.SplitCommas(t, 1, t.Count))
                {
                    if (part.Count == 0 || part[0].T != TT.Var) continue;
                    int eq = part.FindIndex(x => x.Sym("="));
                    var typeToks = part.GetRange(1, (eq < 0 ? part.Count : eq) - 1).Where(x => !x.Is("AS")).ToList();
                    if (typeToks.Count > 0 && typeToks[0].Is("TABLE")) throw new SqlError(50000, "Table variables are not supported by the SQLite stand-in.");
                    Vars[part[0].S] = new Val(eq < 0 ? null : Scalar(part.GetRange(eq + 1, part.Count - eq - 1)), TSql.Emit(typeToks).Replace(" ", ""));
                }
                res.Add(new Result()); return;
            case "BEGIN": Begin(); res.Add(new Result()); return;
            case "COMMIT": Commit(); res.Add(new Result()); return;
            case "ROLLBACK": if (t.Count > 2 && t[2].IsName) RollbackTo(t[2].S); else Rollback(); res.Add(new Result()); return;
            case "SAVE": if (t.Count > 2) Save(t[2].S); res.Add(new Result()); return;
            // PRINT sends no message text back; it only yields an empty result.
            case "PRINT": res.Add(new Result()); return;
            case "RETURN": throw new ReturnSignal();
            // RAISERROR and THROW always fail the batch with number 50000 and the first string
            // literal, whatever severity or error number is given. SQL Server treats severity 10
            // or lower as an informational message.
            case "RAISERROR" or "THROW":
                throw new SqlError(50000, t.FirstOrDefault(x => x.T == TT.Str)?.S ?? "RAISERROR");
            case "USE":
                if (t.Count > 1 && !t[1].S.Equals(DbName, StringComparison.OrdinalIgnoreCase)) { Open(t[1].S); res.Add(new Result { NewDb = DbName }); }
                else res.Add(new Result());
                return;
            // TRUNCATE becomes a DELETE that also resets the table's AUTOINCREMENT counter. It
            // reports the deleted row count, which SQL Server's TRUNCATE does not.
            case "TRUNCATE":
                {
                    var name = t[^1].S;
                    res.Add(Query($"DELETE FROM [{name}]", null, "DELETE"));
                    if (TableExists("sqlite_sequence")) Exec($"DELETE FROM sqlite_sequence WHERE name = '{name.Replace("'", "''")}'");
                    return;
                }
            // Only sp_rename is carried out; any other procedure, built-in or user-defined, fails
            // with 2812.
            case "EXEC" or "EXECUTE": res.Add(ExecProc(t)); return;
            case "CREATE": case "ALTER": case "DROP": Ddl(kw, t, res); schemaVer = -2; return;
            case "MERGE": res.Add(Merge(t)); return;
            case "WHILE": throw new SqlError(50000, kw + " is not supported by the SQLite stand-in.");
        }
        if (kw is "SELECT" && SelectInto(t, res)) return;
        if (kw is "SELECT" && t.Count > 2 && t[1].T == TT.Var && t[2].Sym("="))
            throw new SqlError(50000, "SELECT @variable = ... is not supported by the SQLite stand-in.");
        var ti = TSql.Analyze(t, this);
        res.Add(Query(TSql.Rewrite(t, this), ti, kw));
    }

    /// <summary>SELECT .. INTO t FROM ..  ->  CREATE [TEMP] TABLE t AS SELECT .. FROM .. (T-SQL types of plain columns kept).</summary>
    bool SelectInto(List<Tok> t, List<Result> res)
    {
        int into = TSql.FindWord(t, 1, "FROM", "INTO");
        if (into < 0 || !t[into].Is("INTO") || into + 1 >= t.Count) return false;
        var name = t[into + 1];
        bool temp = name.S.StartsWith("#");
        pinned |= OwnTran && !temp;
        var select = t.GetRange(0, into); select.AddRange(t.GetRange(into + 2, t.Count - into - 2));
        var ti = TSql.Analyze(select, this);
        Rows($"CREATE {(temp ? "TEMP " : "")}TABLE {Ident(name.S)} AS {TSql.Rewrite(select, this)}", true);
        if (!temp)
            for (int i = 0; ti.Items != null && i < ti.Items.Count; i++)
                if (ti.Items[i] != null && ti.Names![i] != "")
                    Exec($"INSERT OR REPLACE INTO __stub_coltypes VALUES ('{name.S.Replace("'", "''")}', '{ti.Names[i].Replace("'", "''")}', '{ti.Items[i]!.Replace("'", "''")}')");
        schemaVer = -2;
        RowCount = raw.sqlite3_changes(db);
        res.Add(new Result { Count = RowCount });
        return true;
    }

    static string Ident(string name) => "[" + name.Replace("]", "]]") + "]";

    /// <summary>
    /// MERGE [INTO] target [AS] t USING (query) [AS] src ON cond WHEN NOT MATCHED [BY TARGET] THEN INSERT (cols) VALUES (..)
    /// [OUTPUT items [INTO table]]: each source row that no target row matches is inserted, one at a time, and its
    /// OUTPUT (over src and inserted) written to the table or returned.
    /// </summary>
    Result Merge(List<Tok> t)
    {
        int i = 1;
        if (i < t.Count && t[i].Is("INTO")) i++;
        var target = t[i++].S;
        string targetAlias = target;
        if (i < t.Count && t[i].Is("AS")) i++;
        if (i < t.Count && t[i].IsName && !t[i].Is("USING")) targetAlias = t[i++].S;
        if (i >= t.Count || !t[i].Is("USING") || !t[i + 1].Sym("(")) throw new SqlError(102, "Incorrect syntax near MERGE.");
        int close = TSql.Match(t, i + 1);
        var source = t.GetRange(i + 2, close - i - 2);
        i = close + 1;
        if (i < t.Count && t[i].Is("AS")) i++;
        var srcAlias = t[i++].S;
        int when = t.FindIndex(i, x => x.Is("WHEN"));
        if (when < 0 || !t[i].Is("ON")) throw new SqlError(102, "Incorrect syntax near MERGE.");
        var on = t.GetRange(i + 1, when - i - 1);
        int ins = t.FindIndex(when, x => x.Is("INSERT"));
        // Only the WHEN NOT MATCHED THEN INSERT form is run, one source row at a time. OUTPUT sees
        // only inserted and the source alias, not deleted or $action.
        if (ins < 0 || !t[when + 1].Is("NOT") || !t[when + 2].Is("MATCHED")) throw new SqlError(50000, "Only MERGE .. WHEN NOT MATCHED THEN INSERT is supported by the SQLite stand-in.");
        int colsEnd = TSql.Match(t, ins + 1), vals = t.FindIndex(colsEnd, x => x.Is("VALUES")), valsEnd = TSql.Match(t, vals + 1);
        var cols = t.GetRange(ins + 2, colsEnd - ins - 2);
        var values = t.GetRange(vals + 2, valsEnd - vals - 2);
        List<(string? Alias, List<Tok> Expr)>? output = null; string? outInto = null; List<Tok>? outCols = null;
        int o = valsEnd + 1;
        if (o < t.Count && t[o].Is("OUTPUT"))
        {
            int intoAt = t.FindIndex(o, x => x.Is("INTO")), end = intoAt < 0 ? t.Count : intoAt;
            output = TSql.SplitCommas(t, o + 1, end).Select(TSql.SplitAlias).ToList();
            if (intoAt >= 0)
            {
                outInto = Ident(t[intoAt + 1].S);
                if (intoAt + 2 < t.Count && t[intoAt + 2].Sym("(")) outCols = t.GetRange(intoAt + 3, TSql.Match(t, intoAt + 2) - intoAt - 3);
            }
        }
        string Sub(List<Tok> e, string alias, string name)
        {   // refer to the target under its own alias and to src as the merge's source rows
            var x = e.Select(k => k.IsName && k.S.Equals(alias, StringComparison.OrdinalIgnoreCase) ? new Tok(TT.Ident, name) : k).ToList();
            return TSql.Rewrite(x, this);
        }
        Exec("DROP TABLE IF EXISTS temp.__merge_src");
        Rows("CREATE TEMP TABLE __merge_src AS SELECT ROW_NUMBER() OVER () AS __n, q.* FROM (" + TSql.Rewrite(source, this) + ") q", true);
        var result = new Result { Cols = output == null || outInto != null ? null : new List<Col>(), Rows = new List<object?[]>() };
        long count = 0;
        try
        {
            var ns = Rows("SELECT __n FROM __merge_src ORDER BY __n", false).Select(r => (long)r[0]!).ToList();
            bool always = on.Count == 3 && on[0].T == TT.Num && on[1].Sym("=") && on[2].T == TT.Num && on[0].S != on[2].S;
            foreach (var n in ns)
            {
                if (!always && Rows($"SELECT EXISTS (SELECT 1 FROM {Ident(target)} AS {Ident(targetAlias)}, __merge_src AS {Ident(srcAlias)} WHERE {Ident(srcAlias)}.__n = {n} AND ({TSql.Rewrite(on, this)}))", true)[0][0] is long e && e == 1)
                    continue;
                Rows($"INSERT INTO {Ident(target)} ({TSql.Emit(cols)}) SELECT {Sub(values, srcAlias, "__merge_src")} FROM __merge_src WHERE __n = {n}", true);
                var rowid = raw.sqlite3_last_insert_rowid(db);
                count++;
                if (output == null) continue;
                var select = $"SELECT {string.Join(", ", output.Select(x => TSql.Emit(x.Expr)))} FROM {Ident(target)} AS [inserted], __merge_src AS {Ident(srcAlias)} WHERE [inserted].rowid = {rowid} AND {Ident(srcAlias)}.__n = {n}";
                if (outInto != null) Rows($"INSERT INTO {outInto} {(outCols == null ? "" : "(" + TSql.Emit(outCols) + ")")} {select}", true);
                else result.Rows!.AddRange(Rows(select, true));
            }
        }
        finally { Exec("DROP TABLE IF EXISTS temp.__merge_src"); }
        if (result.Cols != null)
        {
            for (int c = 0; c < output!.Count; c++) { var col = FromValues(result.Rows!, c); col.Name = output[c].Alias ?? ""; result.Cols.Add(col); }
            foreach (var row in result.Rows!) for (int c = 0; c < row.Length; c++) row[c] = ToClr(row[c], result.Cols[c]);
            result.IsSelect = true; result.Count = result.Rows.Count;
        }
        else { result.Rows = null; result.Count = count; }
        RowCount = count;
        return result;
    }

    object? Scalar(List<Tok> expr)
    {
        var r = Rows("SELECT " + TSql.Rewrite(expr, this), true);
        return r.Count > 0 ? r[0][0] : null;
    }

    Result ExecProc(List<Tok> t)
    {
        string name = t.Count > 1 ? t[1].S : "";
        var args = TSql.SplitCommas(t, 2, t.Count).Select(a => a.Count == 0 ? null : a[0].T == TT.Var ? Vars.GetValueOrDefault(a[0].S)?.V?.ToString() : a[0].S).ToList();
        if (name.Equals("sp_rename", StringComparison.OrdinalIgnoreCase) && args.Count >= 2 && args[0] != null && args[1] != null)
        {
            var parts = SplitName(args[0]!);
            string newName = args[1]!;
            if (args.Count > 2 && string.Equals(args[2], "COLUMN", StringComparison.OrdinalIgnoreCase) && parts.Count >= 2)
            {
                Exec($"ALTER TABLE [{parts[^2]}] RENAME COLUMN [{parts[^1]}] TO [{newName}]");
                Exec($"UPDATE __stub_coltypes SET col = '{newName.Replace("'", "''")}' WHERE tbl = '{parts[^2].Replace("'", "''")}' AND col = '{parts[^1].Replace("'", "''")}'");
            }
            else
            {
                Exec($"ALTER TABLE [{parts[^1]}] RENAME TO [{newName}]");
                Exec($"UPDATE __stub_coltypes SET tbl = '{newName.Replace("'", "''")}' WHERE tbl = '{parts[^1].Replace("'", "''")}'");
            }
            schemaVer = -2;
            return new Result();
        }
        throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
    }

    static List<string> SplitName(string s) =>
        TSql.Lex(s).Where(x => x.IsName && !x.Is("dbo") && !(x.T == TT.Ident && x.S.Equals("dbo", StringComparison.OrdinalIgnoreCase))).Select(x => x.S).ToList();

    void Ddl(string kw, List<Tok> t, List<Result> res)
    {
        string what = t.Count > 1 ? t[1].U : "";
        // CREATE DATABASE, SCHEMA, LOGIN and USER succeed without creating anything; a new
        // database appears only when it is opened by name.
        if (what is "DATABASE" or "SCHEMA" or "LOGIN" or "USER") { }   // no-ops for the stand-in
        else if (kw == "CREATE" && what == "TABLE")
        {
            var d = TSql.CreateTable(t);
            Exec("SAVEPOINT __ddl");
            try
            {
                Exec(d.Sql);
                foreach (var (col, type) in d.Identity)
                    Exec($"INSERT OR REPLACE INTO __stub_coltypes VALUES ('{d.Table.Replace("'", "''")}', '{col.Replace("'", "''")}', '{type.Replace("'", "''")}')");
                Exec("RELEASE __ddl");
            }
            catch { Exec("ROLLBACK TO __ddl"); Exec("RELEASE __ddl"); throw; }
        }
        else if (kw == "CREATE" && t.Any(x => x.Is("INDEX")))
        {
            int on = t.FindIndex(x => x.Is("ON")), open = t.FindIndex(on, x => x.Sym("("));
            if (on < 0 || open < 0) throw new SqlError(102, "Incorrect syntax near INDEX.");
            int close = TSql.Match(t, open), where = t.FindIndex(close, x => x.Is("WHERE"));
            var sql = TSql.Emit(TSql.CleanDdl(t.GetRange(0, on))) + " ON " + TSql.Emit(t, on + 1, close + 1);
            if (where > 0) sql += " " + TSql.Rewrite(TSql.CleanDdl(t.GetRange(where, t.Count - where)), this);
            Exec(sql);
        }
        else if (kw == "CREATE" && what == "VIEW")
        {
            int asAt = t.FindIndex(x => x.Is("AS"));
            var body = t.GetRange(asAt + 1, t.Count - asAt - 1);
            var ti = TSql.Analyze(body, this);
            Exec(TSql.Emit(t, 0, asAt + 1) + " " + TSql.Rewrite(body, this));
            for (int i = 0; ti.Items != null && i < ti.Items.Count; i++)   // remember T-SQL types of the view's columns
                if (ti.Items[i] != null && ti.Names![i] != "")
                    Exec($"INSERT OR REPLACE INTO __stub_coltypes VALUES ('{t[2].S.Replace("'", "''")}', '{ti.Names[i].Replace("'", "''")}', '{ti.Items[i]!.Replace("'", "''")}')");
        }
        else if (kw == "ALTER" && what == "TABLE")
        {
            string table = t[2].ToString(); int i = 3;
            // WITH CHECK or NOCHECK is accepted and does nothing, so constraints are neither
            // validated nor enabled or disabled.
            if (i < t.Count && (t[i].Is("WITH") || t[i].Is("CHECK") || t[i].Is("NOCHECK"))) { res.Add(new Result()); return; }
            if (i < t.Count && t[i].Is("ADD"))
            {
                foreach (var def in TSql.SplitCommas(t, i + 1, t.Count))
                {
                    // Constraints added through ALTER TABLE ADD are dropped silently; only new
                    // columns are added.
                    if (def.Count == 0 || def[0].Is("CONSTRAINT") || def[0].Is("PRIMARY") || def[0].Is("FOREIGN") || def[0].Is("UNIQUE") || def[0].Is("CHECK")) continue;
                    var (col, type, rest) = TSql.ColumnDef(TSql.CleanDdl(def));
                    Exec($"ALTER TABLE {table} ADD COLUMN {col} {TSql.SqliteDeclType(type)} {TSql.Emit(rest)}");
                }
            }
            else if (i + 1 < t.Count && t[i].Is("DROP") && t[i + 1].Is("COLUMN"))
            {
                bool ifExists = i + 3 < t.Count && t[i + 2].Is("IF") && t[i + 3].Is("EXISTS");
                foreach (var c in TSql.SplitCommas(t, i + (ifExists ? 4 : 2), t.Count))
                    if (!ifExists || ColumnType(t[2].S, c[0].S) != null) Exec($"ALTER TABLE {table} DROP COLUMN {TSql.Emit(c)}");
            }
            else if (Verbose) Console.Error.WriteLine($"[sqlstub] ignored: {TSql.Emit(t)}");
        }
        else if (kw == "DROP")
        {
            var sql = TSql.Emit(t);
            if (what == "INDEX") { int on = t.FindIndex(x => x.Is("ON")); sql = TSql.Emit(t, 0, on < 0 ? t.Count : on); }
            Exec(sql);
            if (what is "TABLE" or "VIEW") Exec($"DELETE FROM __stub_coltypes WHERE tbl = '{t[^1].S.Replace("'", "''")}'");
        }
        else throw new SqlError(50000, $"{kw} {what} is not supported by the SQLite stand-in.");
        res.Add(new Result());
    }

    // ---------------------------------------------------------------- SQLite execution
    void Exec(string sql) => Rows(sql, false);

    List<object?[]> Rows(string sql, bool bind)
    {
        if (Verbose) Console.Error.WriteLine($"[sqlstub]  -> {sql}");
        var stmt = Prepare(sql, bind);
        try { return Step(stmt); }
        finally { raw.sqlite3_finalize(stmt); }
    }

    List<object?[]> Step(sqlite3_stmt stmt)
    {
        var rows = new List<object?[]>(); int n = raw.sqlite3_column_count(stmt), rc;
        while ((rc = raw.sqlite3_step(stmt)) != raw.SQLITE_DONE)
        {
            if (rc != raw.SQLITE_ROW) throw Err();
            var row = new object?[n];
            for (int c = 0; c < n; c++) row[c] = ColVal(stmt, c);
            rows.Add(row);
        }
        return rows;
    }

    sqlite3_stmt Prepare(string sql, bool bind)
    {
        if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt stmt, out string _) != raw.SQLITE_OK) { var e = Err(); raw.sqlite3_finalize(stmt); throw e; }
        if (!bind) return stmt;
        for (int k = 1, n = raw.sqlite3_bind_parameter_count(stmt); k <= n; k++)
        {
            var pname = raw.sqlite3_bind_parameter_name(stmt, k).utf8_to_string();
            if (pname == null || !Vars.TryGetValue(pname, out var v))
            { raw.sqlite3_finalize(stmt); throw new SqlError(137, $"Must declare the scalar variable \"{pname}\"."); }
            Bind(stmt, k, v.V);
        }
        return stmt;
    }

    static void Bind(sqlite3_stmt s, int k, object? v)
    {
        switch (v)
        {
            case null or DBNull: raw.sqlite3_bind_null(s, k); break;
            case bool b: raw.sqlite3_bind_int64(s, k, b ? 1 : 0); break;
            case byte or short or int or long: raw.sqlite3_bind_int64(s, k, Convert.ToInt64(v)); break;
            case float or double: raw.sqlite3_bind_double(s, k, Convert.ToDouble(v)); break;
            // decimal values are bound as double, so digits past roughly 15 to 17 significant ones
            // are lost, unlike SQL Server's decimal.
            case decimal m: raw.sqlite3_bind_double(s, k, (double)m); break;
            case DateTime d: raw.sqlite3_bind_text(s, k, d.ToString(DateFmt, CultureInfo.InvariantCulture)); break;
            case Guid g: raw.sqlite3_bind_text(s, k, g.ToString("D").ToUpperInvariant()); break;
            case byte[] bytes: raw.sqlite3_bind_blob(s, k, bytes); break;
            case TimeSpan ts: raw.sqlite3_bind_text(s, k, ts.ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture)); break;
            default: raw.sqlite3_bind_text(s, k, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
        }
    }

    static object? ColVal(sqlite3_stmt s, int c) => raw.sqlite3_column_type(s, c) switch
    {
        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(s, c),
        raw.SQLITE_FLOAT => raw.sqlite3_column_double(s, c),
        raw.SQLITE_TEXT => raw.sqlite3_column_text(s, c).utf8_to_string(),
        raw.SQLITE_BLOB => raw.sqlite3_column_blob(s, c).ToArray(),
        _ => null,
    };

    SqlError Err()
    {
        string msg = raw.sqlite3_errmsg(db).utf8_to_string() ?? "SQLite error";
        // SQLite messages are matched by their text to the nearest SQL Server error numbers.
        // Anything unrecognised becomes 50000 with SQLite's own message.
        int no = msg.StartsWith("no such table") ? 208 : msg.StartsWith("no such column") ? 207 : msg.StartsWith("UNIQUE constraint") ? 2627
            : msg.StartsWith("FOREIGN KEY constraint") ? 547 : msg.StartsWith("NOT NULL constraint") ? 515 : msg.Contains("syntax error") ? 102
            : msg.Contains("database is locked") ? 1222 : 50000;
        return new SqlError(no, msg);
    }

    Result Query(string sql, TSql.TypeInfo? ti, string kw)
    {
        if (Verbose) Console.Error.WriteLine($"[sqlstub]  -> {sql}");
        var stmt = Prepare(sql, true);
        try
        {
            int n = raw.sqlite3_column_count(stmt);
            if (fmtOnly && n == 0) return new Result();
            var rows = fmtOnly ? new List<object?[]>() : Step(stmt);
            if (n == 0)
            {
                bool dml = kw is "INSERT" or "UPDATE" or "DELETE" || (kw == "WITH" && raw.sqlite3_stmt_readonly(stmt) == 0);
                if (!dml) return new Result();
                RowCount = raw.sqlite3_changes(db);
                return new Result { Count = RowCount };
            }
            var cols = new List<Col>();
            bool items = ti?.Items != null && ti.Items.Count == n;
            for (int c = 0; c < n; c++)
            {
                string name = raw.sqlite3_column_name(stmt, c).utf8_to_string() ?? "";
                string? tbl = raw.sqlite3_column_table_name(stmt, c).utf8_to_string(), org = raw.sqlite3_column_origin_name(stmt, c).utf8_to_string();
                string? type = tbl != null && org != null ? ColumnType(tbl, org) : null;
                type ??= raw.sqlite3_column_decltype(stmt, c).utf8_to_string();
                type ??= (items ? ti!.ItemType(c) : null) ?? ti?.NameType(name);
                var col = type != null ? MapType(type) : FromValues(rows, c);
                col.Name = items ? ti!.Names![c] : name;
                // An int column holding a value outside the int range is reported as bigint
                // instead of raising an overflow.
                if (col.Kind == K.Int && rows.Any(r => r[c] is long l && (l > int.MaxValue || l < int.MinValue))) col.Kind = K.BigInt;
                cols.Add(col);
            }
            if (Verbose) Console.Error.WriteLine("[sqlstub]  cols: " + string.Join(", ", cols.Select(c => $"{c.Name}:{c.Kind}")) + $" ({rows.Count} rows)");
            foreach (var row in rows) for (int c = 0; c < n; c++) row[c] = ToClr(row[c], cols[c]);
            RowCount = rows.Count;
            return new Result { Cols = cols, Rows = rows, Count = rows.Count, IsSelect = true };
        }
        finally { raw.sqlite3_finalize(stmt); }
    }

    // ---------------------------------------------------------------- types
    public static Col MapType(string type)
    {
        var a = TSql.TypeArgs(type);
        byte Arg(int i, byte def) => a.Count > i && byte.TryParse(a[i], out var v) ? v : def;
        // datetimeoffset is reported as datetime2, so the offset is no part of the column type.
        return TSql.BaseType(type) switch
        {
            "int" or "integer" or "int4" or "mediumint" => new Col { Kind = K.Int },
            "bigint" or "int8" => new Col { Kind = K.BigInt },
            "smallint" => new Col { Kind = K.SmallInt },
            "tinyint" => new Col { Kind = K.TinyInt },
            "bit" or "boolean" or "bool" => new Col { Kind = K.Bit },
            "float" or "double" or "double precision" => new Col { Kind = K.Float },
            "real" => new Col { Kind = K.Real },
            "decimal" or "numeric" or "dec" => new Col { Kind = K.Decimal, Scale = Math.Min(Arg(1, 0), (byte)38) },
            "money" or "smallmoney" => new Col { Kind = K.Decimal, Scale = 4 },
            "datetime" or "smalldatetime" => new Col { Kind = K.DateTime },
            "datetime2" or "datetimeoffset" => new Col { Kind = K.DateTime2 },
            "date" => new Col { Kind = K.Date },
            "time" => new Col { Kind = K.Time },
            "uniqueidentifier" => new Col { Kind = K.Guid },
            "varbinary" or "binary" or "image" or "blob" or "rowversion" or "timestamp" => new Col { Kind = K.VarBinary },
            _ => new Col { Kind = K.NVarChar },
        };
    }

    static Col FromValues(List<object?[]> rows, int c)
    {
        var vals = rows.Select(r => r[c]).Where(v => v != null).ToList();
        if (vals.Count == 0 || vals.Any(v => v is string)) return new Col { Kind = K.NVarChar };
        if (vals.Any(v => v is byte[])) return new Col { Kind = K.VarBinary };
        if (vals.Any(v => v is double)) return new Col { Kind = K.Float };
        return new Col { Kind = vals.All(v => v is long l && l >= int.MinValue && l <= int.MaxValue) ? K.Int : K.BigInt };
    }

    public static object? ToClr(object? v, Col c)
    {
        v = v switch
        {
            null or DBNull => null, bool b => b ? 1L : 0L, int or short or byte => Convert.ToInt64(v), float f => (double)f,
            DateTime d => Fmt(d), Guid g => g.ToString(), decimal m => m.ToString(CultureInfo.InvariantCulture), TimeSpan ts => ts.ToString(), _ => v,
        };
        if (v == null) return null;
        try
        {
            switch (c.Kind)
            {
                case K.Int or K.BigInt or K.SmallInt or K.TinyInt:
                    return v switch { long l => l, double d => (long)Math.Truncate(d), byte[] => throw Bad(v, c), _ => ParseLong((string)v) };
                case K.Bit:
                    return v switch { long l => l != 0, double d => d != 0, string s => s.Trim() is "1" or "true" or "True" or "TRUE" || (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && x != 0), _ => throw Bad(v, c) };
                case K.Float or K.Real:
                    return v switch { long l => (double)l, double d => d, string s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), _ => throw Bad(v, c) };
                case K.Decimal:
                    decimal m = v switch { long l => l, double d => (decimal)d, string s => decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture), _ => throw Bad(v, c) };
                    // Scale is capped at 28, the most System.Decimal holds, where SQL Server
                    // allows 38.
                    return Math.Round(m, Math.Min((int)c.Scale, 28), MidpointRounding.AwayFromZero);
                case K.DateTime or K.DateTime2 or K.Date:
                    var dt = v switch { string s => ParseDate(s) ?? throw Bad(v, c), long l => new DateTime(1900, 1, 1).AddDays(l), double d => new DateTime(1900, 1, 1).AddDays(d), _ => throw Bad(v, c) };
                    return c.Kind == K.Date ? dt.Date : dt;
                case K.Time:
                    return v switch { string s => TimeSpan.Parse(s, CultureInfo.InvariantCulture), _ => throw Bad(v, c) };
                case K.Guid:
                    return v switch { string s => Guid.Parse(s), byte[] b when b.Length == 16 => new Guid(b), _ => throw Bad(v, c) };
                case K.VarBinary:
                    return v switch { byte[] b => b, string s => Encoding.UTF8.GetBytes(s), long l => BitConverter.GetBytes(l).Reverse().ToArray(), _ => throw Bad(v, c) };
                default:
                    return v switch { string s => s, byte[] b => Encoding.UTF8.GetString(b), double d => d.ToString("R", CultureInfo.InvariantCulture), _ => Convert.ToString(v, CultureInfo.InvariantCulture) };
            }
        }
        catch (FormatException) { throw Bad(v, c); }
        catch (OverflowException) { throw Bad(v, c); }
    }

    static long ParseLong(string s) => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : (long)Math.Truncate(double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture));

    static SqlError Bad(object v, Col c) => new(245, $"Conversion failed when converting the value '{v}' to data type {c.Kind.ToString().ToLowerInvariant()}.");

    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
        "yyyy-MM-ddTHH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy.MM.dd", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss" };

    public static DateTime? ParseDate(string s, int style = 0)
    {
        s = s.Trim();
        if (style is 103 or 104 or 105 && DateTime.TryParseExact(s, new[] { "dd/MM/yyyy", "dd.MM.yyyy", "dd-MM-yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d0)) return d0;
        // Text dates are read in these fixed formats whatever SET DATEFORMAT or the language says,
        // and slash dates are taken month first.
        if (DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        return null;
    }

    // ---------------------------------------------------------------- schema cache (T-SQL types of table columns)
    void EnsureSchema()
    {
        if (schemaVer != -2 && DateTime.UtcNow < schemaChecked) return;
        var v = (long)(Rows("PRAGMA schema_version", false)[0][0] ?? 0L);
        schemaChecked = DateTime.UtcNow.AddMilliseconds(50);
        if (v == schemaVer) return;
        schemaVer = v;
        var s = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var rows = Rows("SELECT m.name, p.name, p.type FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table'", false);
        // a view over a dropped table fails only where it is read, as on SQL Server
        foreach (var view in Rows("SELECT name FROM sqlite_master WHERE type = 'view'", false))
        {
            var name = ((string)view[0]!).Replace("'", "''");
            try { rows.AddRange(Rows($"SELECT '{name}', name, type FROM pragma_table_info('{name}')", false)); }
            catch (SqlError) { }
        }
        foreach (var r in rows)
        {
            if (!s.TryGetValue((string)r[0]!, out var cols)) s[(string)r[0]!] = cols = new(StringComparer.OrdinalIgnoreCase);
            cols[(string)r[1]!] = (string?)r[2] ?? "";
        }
        foreach (var r in Rows("SELECT tbl, col, type FROM __stub_coltypes", false))
            if (s.TryGetValue((string)r[0]!, out var cols)) cols[(string)r[1]!] = (string)r[2]!;
        schema = s;
    }
    DateTime schemaChecked;

    // ---------------------------------------------------------------- SQL Server functions registered on SQLite
    static string? S(object? o) => o is null or DBNull ? null : Convert.ToString(o, CultureInfo.InvariantCulture);
    static DateTime? D(object? o) => o switch { null or DBNull => null, string s => ParseDate(s), long l => new DateTime(1900, 1, 1).AddDays(l), double d => new DateTime(1900, 1, 1).AddDays(d), _ => null };
    static long L(object? o) => o switch { long l => l, double d => (long)d, string s => ParseLong(s), _ => 0 };
    static string Fmt(DateTime d) => d.ToString(DateFmt, CultureInfo.InvariantCulture);

    void F(string name, Func<object?[], object?> f) => conn!.CreateFunction<object?>(name, args => f(args) ?? DBNull.Value, isDeterministic: false);

    void RegisterFunctions()
    {
        F("GETDATE", _ => Fmt(DateTime.Now)); F("SYSDATETIME", _ => Fmt(DateTime.Now));
        F("GETUTCDATE", _ => Fmt(DateTime.UtcNow)); F("SYSUTCDATETIME", _ => Fmt(DateTime.UtcNow));
        F("NEWID", _ => Guid.NewGuid().ToString("D").ToUpperInvariant());
        F("__mod", a =>
        {
            // A zero divisor gives NULL here, where SQL Server raises a divide-by-zero error.
            if (a[0] is null or DBNull || a[1] is null or DBNull) return null;
            if (a[0] is long x && a[1] is long y) return y == 0 ? null : x % y;
            double p = Convert.ToDouble(a[0], CultureInfo.InvariantCulture), q = Convert.ToDouble(a[1], CultureInfo.InvariantCulture);
            return q == 0 ? null : p % q;
        });
        F("DB_NAME", _ => DbName);
        // Server properties come from a fixed table of values, not from the machine.
        F("SERVERPROPERTY", a => S(a[0])?.ToLowerInvariant() switch
        {
            "engineedition" => 3L, "productversion" => "13.0.4001.0", "productlevel" => "SP1", "edition" => "Developer Edition (64-bit)",
            "machinename" or "servername" => "localhost", "collation" => "SQL_Latin1_General_CP1_CI_AS", "isfulltextinstalled" => 0L, _ => null,
        });
        F("DATEADD", a =>
        {
            var d = D(a[2]); if (d == null || a[1] is null or DBNull) return null;
            long n = L(a[1]); var v = d.Value;
            return Fmt(Part(S(a[0])) switch
            {
                "year" => v.AddYears((int)n), "quarter" => v.AddMonths((int)n * 3), "month" => v.AddMonths((int)n), "week" => v.AddDays(n * 7),
                "hour" => v.AddHours(n), "minute" => v.AddMinutes(n), "second" => v.AddSeconds(n), "millisecond" => v.AddMilliseconds(n), _ => v.AddDays(n),
            });
        });
        Func<object?[], object?> diff = a =>
        {
            var x = D(a[1]); var y = D(a[2]); if (x == null || y == null) return null;
            DateTime p = x.Value, q = y.Value;
            static long Fl(long ticks, long unit) => (long)Math.Floor((double)ticks / unit);
            return Part(S(a[0])) switch
            {
                "year" => q.Year - p.Year, "quarter" => (q.Year * 4 + (q.Month - 1) / 3) - (p.Year * 4 + (p.Month - 1) / 3),
                "month" => (q.Year * 12 + q.Month) - (p.Year * 12 + p.Month),
                "week" => Fl((q.Date - new DateTime(1900, 1, 7)).Ticks, TimeSpan.TicksPerDay * 7) - Fl((p.Date - new DateTime(1900, 1, 7)).Ticks, TimeSpan.TicksPerDay * 7),
                "hour" => Fl(q.Ticks, TimeSpan.TicksPerHour) - Fl(p.Ticks, TimeSpan.TicksPerHour),
                "minute" => Fl(q.Ticks, TimeSpan.TicksPerMinute) - Fl(p.Ticks, TimeSpan.TicksPerMinute),
                "second" => Fl(q.Ticks, TimeSpan.TicksPerSecond) - Fl(p.Ticks, TimeSpan.TicksPerSecond),
                "millisecond" => Fl(q.Ticks, TimeSpan.TicksPerMillisecond) - Fl(p.Ticks, TimeSpan.TicksPerMillisecond),
                _ => (long)(q.Date - p.Date).TotalDays,
            };
        };
        F("DATEDIFF", diff); F("DATEDIFF_BIG", diff);
        F("DATEPART", a =>
        {
            var d = D(a[1]); if (d == null) return null; var v = d.Value;
            return Part(S(a[0])) switch
            {
                "year" => v.Year, "quarter" => (v.Month - 1) / 3 + 1, "month" => v.Month, "dayofyear" => v.DayOfYear, "weekday" => (int)v.DayOfWeek + 1,
                "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(v, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
                "hour" => v.Hour, "minute" => v.Minute, "second" => v.Second, "millisecond" => v.Millisecond, _ => (long)v.Day,
            };
        });
        F("DATENAME", a =>
        {
            var d = D(a[1]); if (d == null) return null;
            return Part(S(a[0])) switch { "month" => d.Value.ToString("MMMM", CultureInfo.InvariantCulture), "weekday" => d.Value.DayOfWeek.ToString(), var p => Convert.ToString(diff(new object?[] { p, "1900-01-01", a[1] }), CultureInfo.InvariantCulture) };
        });
        F("YEAR", a => D(a[0])?.Year); F("MONTH", a => D(a[0])?.Month); F("DAY", a => D(a[0])?.Day);
        F("EOMONTH", a => D(a[0]) is DateTime d ? Fmt(new DateTime(d.Year, d.Month, 1).AddMonths(1).AddDays(-1)) : null);
        F("CHARINDEX", a =>
        {
            string? n = S(a[0]), h = S(a[1]); if (n == null || h == null) return null;
            int start = a.Length > 2 ? (int)Math.Max(1, L(a[2])) : 1;
            return start > h.Length + 1 ? 0L : h.IndexOf(n, start - 1, StringComparison.OrdinalIgnoreCase) + 1L;
        });
        F("LEN", a => S(a[0])?.TrimEnd(' ').Length);
        // Text always counts two bytes per character, as for nvarchar, even where a column was
        // declared varchar.
        F("DATALENGTH", a => a[0] is byte[] b ? b.Length : S(a[0]) is string s ? s.Length * 2 : null);
        F("TSQL_LEFT", a => S(a[0]) is string s ? s[..(int)Math.Clamp(L(a[1]), 0, s.Length)] : null);
        F("TSQL_RIGHT", a => S(a[0]) is string s ? s[(s.Length - (int)Math.Clamp(L(a[1]), 0, s.Length))..] : null);
        F("SPACE", a => new string(' ', (int)Math.Max(0, L(a[0]))));
        F("REPLICATE", a => S(a[0]) is string s ? string.Concat(Enumerable.Repeat(s, (int)Math.Max(0, L(a[1])))) : null);
        F("ISNUMERIC", a => a[0] is long or double || double.TryParse(S(a[0]), NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? 1L : 0L);
        F("__bit", a => a[0] switch { null or DBNull => null, long l => l != 0 ? 1L : 0L, double d => d != 0 ? 1L : 0L, _ => S(a[0])!.Trim().ToLowerInvariant() is "true" or "1" ? 1L : 0L });
        F("__datetime", a =>
        {
            var d = a[0] is string s ? ParseDate(s, (int)L(a.Length > 1 ? a[1] : null)) : D(a[0]);
            if (d == null) return a[0] is null or DBNull ? null : throw new InvalidOperationException($"Conversion failed when converting date and/or time from character string '{a[0]}'.");
            return Fmt(a.Length > 2 && L(a[2]) == 1 ? d.Value.Date : d.Value);
        });
        F("__fmtdate", a =>
        {
            if (a[0] is not string s || ParseDate(s) is not DateTime d || s.Length < 8) return a[0];
            string? f = L(a[1]) switch
            {
                101 => "MM/dd/yyyy", 102 => "yyyy.MM.dd", 103 => "dd/MM/yyyy", 104 => "dd.MM.yyyy", 105 => "dd-MM-yyyy", 108 => "HH:mm:ss", 111 => "yyyy/MM/dd",
                112 => "yyyyMMdd", 120 => "yyyy-MM-dd HH:mm:ss", 121 => DateFmt, 23 => "yyyy-MM-dd", 126 => "yyyy-MM-ddTHH:mm:ss.fff", _ => null,
            };
            return f == null ? s : d.ToString(f, CultureInfo.InvariantCulture);
        });
        F("__basetype", a => S(a[0]) is string s ? TSql.BaseType(s) : null);
        F("__typelen", a => S(a[0]) is string s && TSql.IsCharType(s) && TSql.BaseType(s) != "uniqueidentifier" ? (TSql.TypeArgs(s) is { Count: > 0 } ta ? (int.TryParse(ta[0], out var n) ? n : -1) : -1) : null);
        F("JSON_VALUE", a => Json(a, false)); F("JSON_QUERY", a => Json(a, true));
        // ISJSON of NULL gives 0 here; SQL Server returns NULL.
        F("ISJSON", a => { try { using var _ = JsonDocument.Parse(S(a[0]) ?? ""); return 1L; } catch (JsonException) { return 0L; } });
    }

    /// <summary>
    /// An unknown date part becomes day, where SQL Server rejects it. microsecond and nanosecond
    /// also become day.
    /// </summary>
    static string Part(string? p) => (p ?? "").ToLowerInvariant() switch
    {
        "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month", "dy" or "y" or "dayofyear" => "dayofyear",
        "wk" or "ww" or "week" => "week", "dw" or "w" or "weekday" => "weekday", "hh" or "hour" => "hour", "mi" or "n" or "minute" => "minute",
        "ss" or "s" or "second" => "second", "ms" or "millisecond" => "millisecond", _ => "day",
    };

    /// <summary>JSON_VALUE / JSON_QUERY in lax mode: a bad document or path gives NULL.</summary>
    static object? Json(object?[] a, bool query)
    {
        string? js = S(a[0]), path = S(a.Length > 1 ? a[1] : "$")?.Trim();
        if (js == null || path == null) return null;
        // A strict prefix gets the same lax behaviour, so a missing property or bad document gives
        // NULL instead of the error SQL Server raises in strict mode.
        if (path.StartsWith("lax ")) path = path[4..].Trim();
        try
        {
            using var doc = JsonDocument.Parse(js);
            var e = doc.RootElement;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(path.TrimStart('$'), @"\.""([^""]*)""|\.([^.\[]+)|\[(\d+)\]"))
            {
                if (m.Groups[3].Success)
                {
                    int idx = int.Parse(m.Groups[3].Value);
                    if (e.ValueKind != JsonValueKind.Array || idx >= e.GetArrayLength()) return null;
                    e = e[idx];
                }
                else if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim(), out e)) return null;
            }
            bool complex = e.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
            if (query) return complex ? e.GetRawText() : null;
            return complex || e.ValueKind == JsonValueKind.Null ? null : e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
        }
        catch (JsonException) { return null; }
    }
}
