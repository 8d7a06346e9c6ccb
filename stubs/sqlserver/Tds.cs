// Stand-in for SQL Server (test/dev replacement, not the product): TDS 7.4 listener. Answers PRELOGIN/LOGIN7,
// SQL batches, RPC (sp_executesql) and transaction-manager requests, handing every statement to Engine (SQLite).
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStub;

/// <summary>
/// Parses command-line options into static Engine settings that every session shares, then accepts
/// TCP clients forever and gives each one its own background thread and Session. The Session reads
/// whole TDS messages (unwrapped from SMP packets once a MARS login is done) and dispatches them by
/// packet type to the prelogin, login, SQL batch, RPC, transaction-manager and attention handlers.
/// Each handler passes statements to its own Engine and builds the reply in a TdsWriter, which
/// splits it into packets of the negotiated size. TdsValue converts values between CLR objects and
/// TDS encodings in both directions, and each session's engine is disposed when its connection
/// closes.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        int port = 14333; string host = "127.0.0.1", data = "data"; string? schema = null;
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value for " + args[i]);
            switch (args[i])
            {
                case "--port": port = int.Parse(Next()); break;
                case "--host": host = Next(); break;
                case "--data": data = Next(); break;
                case "--schema": schema = Next(); break;
                case "--schema-db": Engine.SchemaDb = Next(); break;
                case "--verbose" or "-v": Engine.Verbose = true; break;
                default:
                    Console.Error.WriteLine("usage: SqlServerStub [--port 14333] [--host 127.0.0.1] [--data DIR] [--schema schema.sql] [--schema-db DashboardAppData] [--verbose]");
                    return args[i] is "--help" or "-h" ? 0 : 2;
            }
        }
        Directory.CreateDirectory(data);
        Engine.DataDir = Path.GetFullPath(data);
        Engine.SchemaPath = schema == null ? null : Path.GetFullPath(schema);
        var listener = new TcpListener(IPAddress.Parse(host), port);
        try { listener.Start(); }
        catch (SocketException e) { Console.Error.WriteLine($"[sqlstub] cannot listen on {host}:{port}: {e.Message}"); return 1; }
        Console.Error.WriteLine($"[sqlstub] listening on {host}:{port}, data in {Engine.DataDir}, schema {Engine.SchemaPath ?? "(none)"} for {Engine.SchemaDb}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

/// <summary>Builds a TDS token stream (little-endian) and sends it as packets.</summary>
sealed class TdsWriter
{
    readonly MemoryStream ms = new();
    public void B(byte v) => ms.WriteByte(v);
    public void Bytes(ReadOnlySpan<byte> v) => ms.Write(v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); ms.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); ms.Write(b); }
    public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); ms.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); ms.Write(b); }
    public void BVarChar(string s) { B((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public void USVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
    public int Length => (int)ms.Length;

    /// <summary>Token with a 2-byte length prefix: writes body then patches the length.</summary>
    public void Sized(byte token, Action body)
    {
        B(token); long at = ms.Position; U16(0); body();
        long end = ms.Position; ms.Position = at; U16((int)(end - at - 2)); ms.Position = end;
    }

    public void Send(Stream s, byte type, int packetSize)
    {
        var data = ms.ToArray(); int max = packetSize - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, data.Length - off);
            var pkt = new byte[n + 8];
            pkt[0] = type; pkt[1] = (byte)(off + n >= data.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(pkt.AsSpan(2), (ushort)(n + 8));
            pkt[4] = 0; pkt[5] = 51; pkt[6] = id++; pkt[7] = 0;
            Array.Copy(data, off, pkt, 8, n);
            s.Write(pkt); off += n;
        } while (off < data.Length);
        s.Flush();
    }
}

sealed class Session
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    const byte TokColMeta = 0x81, TokRow = 0xD1, TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF, TokEnv = 0xE3, TokError = 0xAA, TokLoginAck = 0xAD, TokReturnStatus = 0x79;
    const int DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;

    readonly TcpClient client; readonly NetworkStream ns;
    readonly Engine eng = new();
    int packetSize = 4096; string loginDb = "master"; long tranId;

    // MARS: when the PRELOGIN asks for it, every TDS packet after the login travels in an SMP packet
    // of one session (SID); requests of the sessions are answered one at a time, each in its session.
    bool mars, marsAsked; ushort sid;
    sealed class Smp { public MemoryStream Buf = new(); public byte Type, Status; public bool Started; public uint Received, Sent; }
    readonly Dictionary<ushort, Smp> smp = new();
    const byte SmpSyn = 0x01, SmpAck = 0x02, SmpFin = 0x04, SmpData = 0x08;

    public Session(TcpClient c) { client = c; ns = c.GetStream(); client.NoDelay = true; }

    public void Run()
    {
        try
        {
            while (true)
            {
                var (type, status, p) = ReadMessage();
                if (p == null) break;
                if ((status & 0x18) != 0) Reset(keepTran: (status & 0x08) == 0);   // RESETCONNECTION / ..SKIPTRAN
                var w = new TdsWriter();
                switch (type)
                {
                    case 0x12: marsAsked = Prelogin(p, w); break;
                    case 0x10: Login(p, w); w.Send(ns, 0x04, 4096); mars = marsAsked; continue;   // SMP starts after the login
                    case 0x01: WriteResults(w, eng.Run(Encoding.Unicode.GetString(p, SkipHeaders(p), p.Length - SkipHeaders(p)), null), false, true); break;
                    case 0x03: Rpc(p, w); break;
                    case 0x0E: Tm(p, w); break;
                    // Attention only gets a DONE with the attention bit set. Each earlier request
                    // has already run to completion on this same thread, so nothing is cancelled
                    // here, unlike SQL Server, which stops the request still running.
                    case 0x06: Done(w, TokDone, DoneAttn, 0, 0); break;
                    default: Error(w, 50000, $"Unsupported TDS packet type 0x{type:X2}"); Done(w, TokDone, DoneError, 0, 0); break;
                }
                w.Send(Out, 0x04, packetSize);
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine($"[sqlstub] session error: {e}"); }
        finally { eng.Dispose(); client.Close(); }
    }

    Stream Out => mars ? new SmpOut(this, sid) : ns;

    /// <summary>Writes each TDS packet as one SMP DATA packet of a session.</summary>
    sealed class SmpOut : Stream
    {
        readonly Session s; readonly ushort id;
        public SmpOut(Session s, ushort id) { this.s = s; this.id = id; }
        public override void Write(byte[] buffer, int offset, int count)
        {
            var st = s.smp[id];
            s.SmpHeader(SmpData, id, count, ++st.Sent, st.Received + 4, buffer.AsSpan(offset, count));
        }
        public override void Flush() => s.ns.Flush();
        public override bool CanRead => false; public override bool CanSeek => false; public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException(); public override long Position { get => 0; set => throw new NotSupportedException(); }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }

    void SmpHeader(byte flags, ushort id, int payload, uint seq, uint window, ReadOnlySpan<byte> data)
    {
        var pkt = new byte[16 + payload];
        pkt[0] = 0x53; pkt[1] = flags;
        BinaryPrimitives.WriteUInt16LittleEndian(pkt.AsSpan(2), id);
        BinaryPrimitives.WriteUInt32LittleEndian(pkt.AsSpan(4), (uint)pkt.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(pkt.AsSpan(8), seq);
        BinaryPrimitives.WriteUInt32LittleEndian(pkt.AsSpan(12), window);
        data.CopyTo(pkt.AsSpan(16));
        ns.Write(pkt);
    }

    /// <summary>The next whole TDS message of any MARS session; sid names its session.</summary>
    (byte, byte, byte[]?) ReadSmpMessage()
    {
        var h = new byte[16];
        while (true)
        {
            if (!ReadExact(h, 16)) return (0, 0, null);
            byte flags = h[1]; ushort id = BinaryPrimitives.ReadUInt16LittleEndian(h.AsSpan(2));
            int len = (int)BinaryPrimitives.ReadUInt32LittleEndian(h.AsSpan(4)) - 16;
            var data = new byte[Math.Max(0, len)];
            if (len > 0 && !ReadExact(data, len)) return (0, 0, null);
            if (!smp.TryGetValue(id, out var st)) smp[id] = st = new Smp();
            if ((flags & SmpFin) != 0) { smp.Remove(id); continue; }
            if ((flags & SmpData) == 0) continue;                       // SYN, ACK
            st.Received++;
            SmpHeader(SmpAck, id, 0, st.Sent, st.Received + 4, ReadOnlySpan<byte>.Empty);
            ns.Flush();
            for (int off = 0; off + 8 <= data.Length;)
            {
                int plen = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(off + 2));
                if (!st.Started) { st.Type = data[off]; st.Status = data[off + 1]; st.Started = true; }
                st.Buf.Write(data, off + 8, plen - 8);
                bool eom = (data[off + 1] & 1) != 0;
                off += plen;
                if (eom)
                {
                    var msg = (st.Type, st.Status, st.Buf.ToArray());
                    st.Buf = new MemoryStream(); st.Started = false; sid = id;
                    return msg;
                }
            }
        }
    }

    (byte, byte, byte[]?) ReadMessage()
    {
        if (mars) return ReadSmpMessage();
        var body = new MemoryStream(); byte type = 0, first = 0; bool start = true; var h = new byte[8];
        while (true)
        {
            if (!ReadExact(h, 8)) return (0, 0, null);
            if (start) { type = h[0]; first = h[1]; start = false; }
            int len = BinaryPrimitives.ReadUInt16BigEndian(h.AsSpan(2)) - 8;
            var buf = new byte[len];
            if (!ReadExact(buf, len)) return (0, 0, null);
            body.Write(buf);
            if ((h[1] & 1) != 0) return (type, first, body.ToArray());
        }
    }

    bool ReadExact(byte[] b, int n)
    {
        for (int off = 0; off < n;)
        {
            int r = ns.Read(b, off, n - off);
            if (r <= 0) return false;
            off += r;
        }
        return true;
    }

    void Reset(bool keepTran = false)
    {
        eng.ResetSession(keepTran);
        if (!string.Equals(eng.DbName, loginDb, StringComparison.OrdinalIgnoreCase)) eng.Open(loginDb);
    }

    static int SkipHeaders(byte[] p) => p.Length >= 4 ? BinaryPrimitives.ReadInt32LittleEndian(p) : 0;

    // ---------------------------------------------------------------- login
    /// <summary>Answers PRELOGIN; true when the client asks for MARS (granted).</summary>
    static bool Prelogin(byte[] p, TdsWriter w)
    {
        // Encryption is always answered as not supported, so a client that requires encryption
        // fails the handshake, whereas SQL Server can negotiate TLS.
        bool wantMars = false;
        for (int o = 0; o + 5 <= p.Length && p[o] != 0xFF; o += 5)
        {
            int at = (p[o + 1] << 8) | p[o + 2], len = (p[o + 3] << 8) | p[o + 4];
            if (p[o] == 4 && len >= 1 && at < p.Length) wantMars = p[at] == 1;
        }
        // options: VERSION(6) ENCRYPTION(1)=NOT_SUP INSTOPT(1) THREADID(0) MARS(1)
        byte[][] data = { new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, Array.Empty<byte>(), new byte[] { (byte)(wantMars ? 1 : 0) } };
        int off = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            w.B((byte)i); w.B((byte)(off >> 8)); w.B((byte)off); w.B(0); w.B((byte)data[i].Length);
            off += data[i].Length;
        }
        w.B(0xFF);
        foreach (var d in data) w.Bytes(d);
        return wantMars;
    }

    /// <summary>
    /// The user name and password are never checked, so any login succeeds. Only a database the
    /// engine cannot open gives error 4060, unlike SQL Server, which rejects bad credentials.
    /// </summary>
    void Login(byte[] p, TdsWriter w)
    {
        packetSize = Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(8)), 512, 32767);
        string Str(int at) => Encoding.Unicode.GetString(p, BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at)), BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(at + 2)) * 2);
        string db = Str(68);
        loginDb = db == "" ? "master" : db;
        try { eng.Open(loginDb); }
        catch (Exception e)
        {
            Error(w, 4060, $"Cannot open database \"{loginDb}\" requested by the login. {e.Message}");
            Done(w, TokDone, DoneError, 0, 0); return;
        }
        if (Engine.Verbose) Console.Error.WriteLine($"[sqlstub] login user={Str(40)} app={Str(48)} db={loginDb}");
        EnvString(w, 1, eng.DbName, "master");
        w.Sized(TokEnv, () => { w.B(7); w.B(5); w.Bytes(Collation); w.B(0); });
        EnvString(w, 2, "us_english", "");
        w.Sized(TokLoginAck, () =>
        {
            w.B(1); w.B(0x74); w.B(0); w.B(0); w.B(4);
            w.BVarChar("Microsoft SQL Server"); w.B(13); w.B(0); w.B(0x0F); w.B(0xA1);
        });
        EnvString(w, 4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
        Done(w, TokDone, 0, 0, 0);
    }

    static void EnvString(TdsWriter w, byte type, string nv, string ov) => w.Sized(TokEnv, () => { w.B(type); w.BVarChar(nv); w.BVarChar(ov); });

    // ---------------------------------------------------------------- transaction manager
    void Tm(byte[] p, TdsWriter w)
    {
        int o = SkipHeaders(p); int req = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o)); o += 2;
        string Name() { if (o >= p.Length) return ""; int n = p[o++]; var s = Encoding.Unicode.GetString(p, o, n * 2); o += n * 2; return s; }
        try
        {
            switch (req)
            {
                // The isolation-level byte is skipped and the transaction name is read but
                // dropped, unlike SQL Server, which applies the requested isolation level.
                case 5: o++; Name(); BeginTran(w); break;                                    // TM_BEGIN_XACT
                case 7 or 8:                                                                  // TM_COMMIT_XACT / TM_ROLLBACK_XACT
                    {
                        string name = Name(); bool again = o < p.Length && (p[o++] & 1) != 0;
                        if (req == 8 && name != "") { eng.RollbackTo(name); break; }
                        if (req == 7) eng.Commit(); else eng.Rollback();
                        long id = tranId;
                        w.Sized(TokEnv, () => { w.B((byte)(req == 7 ? 9 : 10)); w.B(0); w.B(8); w.I64(id); });
                        if (again) { o++; Name(); BeginTran(w); }
                        break;
                    }
                case 9: eng.Save(Name()); break;                                             // TM_SAVE_XACT
                // Only begin, commit, rollback and save are served. Any other transaction-manager
                // request, such as the distributed-transaction ones SQL Server handles, gets error
                // 50000 here.
                default: throw new SqlError(50000, $"Transaction manager request {req} is not supported by the SQLite stand-in.");
            }
            Done(w, TokDone, 0, 0, 0);
        }
        catch (Exception e)
        {
            if (Engine.Verbose) Console.Error.WriteLine($"[sqlstub] !!! transaction request {req}: {e.Message}");
            Error(w, e is SqlError se ? se.No : 50000, e.Message);
            Done(w, TokDone, DoneError, 0, 0);
        }
    }

    void BeginTran(TdsWriter w)
    {
        eng.Begin(); long id = ++tranId;
        w.Sized(TokEnv, () => { w.B(8); w.B(8); w.I64(id); w.B(0); });
    }

    // ---------------------------------------------------------------- RPC
    void Rpc(byte[] p, TdsWriter w)
    {
        int o = SkipHeaders(p);
        while (o < p.Length)
        {
            int nl = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o)); o += 2;
            string name; int procId = 0;
            if (nl == 0xFFFF) { procId = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o)); o += 2; name = procId == 10 ? "sp_executesql" : "proc#" + procId; }
            else { name = Encoding.Unicode.GetString(p, o, nl * 2); o += nl * 2; }
            o += 2; // option flags
            var pars = new List<(string Name, Val V, bool Out)>();
            List<Result> results; var dict = new Dictionary<string, Val>(StringComparer.OrdinalIgnoreCase);
            try
            {
                while (o < p.Length && p[o] != 0x80 && p[o] != 0xFF && p[o] != 0xFE)
                {
                    int n = p[o++]; string pn = Encoding.Unicode.GetString(p, o, n * 2); o += n * 2;
                    if (pn != "" && !pn.StartsWith('@')) pn = "@" + pn;
                    bool isOut = (p[o++] & 1) != 0;
                    pars.Add((pn, TdsValue.Read(p, ref o), isOut));
                }
                // Only sp_executesql (by name, or by procedure id 10) and sp_reset_connection are
                // run, and every other procedure answers error 2812 as if it did not exist. The
                // parameter-declaration string in the second parameter is never read, so the types
                // come from the values sent, whereas SQL Server parses and checks that
                // declaration.
                if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    for (int i = 2; i < pars.Count; i++) dict[pars[i].Name] = pars[i].V;
                    results = eng.Run(pars.Count > 0 ? pars[0].V.V as string ?? "" : "", dict);
                }
                else if (name.Equals("sp_reset_connection", StringComparison.OrdinalIgnoreCase)) { Reset(); results = new(); }
                else results = new() { new Result { ErrNo = 2812, ErrMsg = $"Could not find stored procedure '{name}'." } };
            }
            catch (Exception e) when (e is not IOException)
            {
                results = new() { new Result { ErrNo = 50000, ErrMsg = "RPC decode failed: " + e.Message } };
                o = p.Length;
            }
            bool more = o < p.Length;
            if (more) o++; // batch separator
            WriteResults(w, results, true, false);
            w.B(TokReturnStatus); w.I32(results.Any(r => r.ErrNo != 0) ? -6 : 0);
            for (int i = 2; i < pars.Count; i++)
            {
                if (!pars[i].Out) continue;
                var col = Engine.MapType(pars[i].V.Type ?? "nvarchar");
                var v = dict.TryGetValue(pars[i].Name, out var nv) ? nv.V : pars[i].V.V;
                w.B(0xAC); w.U16(i); w.BVarChar(pars[i].Name); w.B(1); w.U32(0); w.U16(0x0001);
                TypeInfo(w, col); TdsValue.Write(w, col, Engine.ToClr(v, col));
            }
            Done(w, TokDoneProc, (more ? DoneMore : 0) | (results.Any(r => r.ErrNo != 0) ? DoneError : 0), 0, 0);
        }
    }

    // ---------------------------------------------------------------- results
    void WriteResults(TdsWriter w, List<Result> results, bool inProc, bool final)
    {
        for (int i = 0; i < results.Count; i++)
        {
            var r = results[i];
            if (r.NewDb != null) EnvString(w, 1, r.NewDb, loginDb);
            if (r.ErrNo != 0) Error(w, r.ErrNo, r.ErrMsg ?? "error");
            if (r.Cols != null)
            {
                ColMetadata(w, r.Cols);
                foreach (var row in r.Rows!) { w.B(TokRow); for (int c = 0; c < row.Length; c++) TdsValue.Write(w, r.Cols[c], row[c]); }
            }
            int status = (r.Count >= 0 ? DoneCount : 0) | (r.ErrNo != 0 ? DoneError : 0) | (i < results.Count - 1 || !final ? DoneMore : 0);
            Done(w, inProc ? TokDoneInProc : TokDone, status, r.IsSelect ? 0xC1 : 0, Math.Max(0, r.Count));
        }
        if (results.Count == 0 && final) Done(w, TokDone, 0, 0, 0);
    }

    static void ColMetadata(TdsWriter w, List<Col> cols)
    {
        w.B(TokColMeta); w.U16(cols.Count);
        foreach (var c in cols)
        {
            // Every column is sent as nullable with user type 0, whatever the column allows,
            // unlike SQL Server, which reports each column's real nullability.
            w.U32(0); w.U16(0x0001 | 0x0008); // nullable, updatable-unknown
            TypeInfo(w, c);
            w.BVarChar(c.Name.Length > 128 ? c.Name[..128] : c.Name);
        }
    }

    static void TypeInfo(TdsWriter w, Col c)
    {
        switch (c.Kind)
        {
            case K.Int: w.B(0x26); w.B(4); break;           // INTN
            case K.BigInt: w.B(0x26); w.B(8); break;
            case K.SmallInt: w.B(0x26); w.B(2); break;
            case K.TinyInt: w.B(0x26); w.B(1); break;
            case K.Bit: w.B(0x68); w.B(1); break;           // BITN
            case K.Float: w.B(0x6D); w.B(8); break;         // FLTN
            case K.Real: w.B(0x6D); w.B(4); break;
            case K.Decimal: w.B(0x6A); w.B(17); w.B(c.Prec); w.B(c.Scale); break;
            case K.DateTime: w.B(0x6F); w.B(8); break;      // DATETIMN
            case K.DateTime2: w.B(0x2A); w.B(7); break;
            case K.Date: w.B(0x28); break;
            case K.Time: w.B(0x29); w.B(7); break;          // TIMEN, scale 7
            case K.Guid: w.B(0x24); w.B(16); break;
            case K.VarBinary: w.B(0xA5); w.U16(0xFFFF); break;                       // varbinary(max), PLP
            // Every kind without its own case, including all text, goes out as nvarchar(max) in
            // one fixed collation. Declared lengths and varchar or char types are therefore never
            // reported as SQL Server would report them.
            default: w.B(0xE7); w.U16(0xFFFF); w.Bytes(Collation); break;           // nvarchar(max), PLP
        }
    }

    static void Done(TdsWriter w, byte token, int status, int curCmd, long count)
    { w.B(token); w.U16(status); w.U16(curCmd); w.I64(count); }

    static void Error(TdsWriter w, int number, string msg) => w.Sized(TokError, () =>
    {
        // Severity is always 16, the state and line number are always 1, and the server name is
        // fixed, whereas SQL Server reports the actual severity, state and line of each error.
        w.I32(number); w.B(1); w.B(16);
        w.USVarChar(msg.Length > 4000 ? msg[..4000] : msg); w.BVarChar("SqlServerStub"); w.BVarChar(""); w.I32(1);
    });
}

/// <summary>TDS value encoding (results) and decoding (RPC parameters).</summary>
static class TdsValue
{
    static readonly DateTime Epoch1900 = new(1900, 1, 1);

    public static void Write(TdsWriter w, Col c, object? v)
    {
        if (v == null)
        {
            if (c.Kind is K.NVarChar or K.VarBinary) w.I64(-1); // PLP NULL
            else w.B(0);
            return;
        }
        switch (c.Kind)
        {
            case K.Int: w.B(4); w.I32((int)(long)v); break;
            case K.BigInt: w.B(8); w.I64((long)v); break;
            case K.SmallInt: w.B(2); w.U16((short)(long)v); break;
            case K.TinyInt: w.B(1); w.B((byte)(long)v); break;
            case K.Bit: w.B(1); w.B((bool)v ? (byte)1 : (byte)0); break;
            case K.Float: w.B(8); w.I64(BitConverter.DoubleToInt64Bits((double)v)); break;
            case K.Real: w.B(4); w.I32(BitConverter.SingleToInt32Bits((float)(double)v)); break;
            case K.Decimal:
                {
                    var m = (decimal)v; var big = new BigInteger(decimal.Truncate(Math.Abs(m) * Pow10(c.Scale)));
                    var bytes = new byte[16]; big.TryWriteBytes(bytes, out _, isUnsigned: true);
                    w.B(17); w.B(m < 0 ? (byte)0 : (byte)1); w.Bytes(bytes); break;
                }
            case K.DateTime:
                {
                    var d = (DateTime)v; if (d < new DateTime(1753, 1, 1)) d = new DateTime(1753, 1, 1);
                    int days = (d.Date - Epoch1900).Days; long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300L * 86400) { days++; ticks = 0; }
                    w.B(8); w.I32(days); w.U32((uint)ticks); break;
                }
            case K.DateTime2:
                {
                    var d = (DateTime)v; long t = d.TimeOfDay.Ticks; int days = (d.Date - DateTime.MinValue).Days;
                    w.B(8); for (int i = 0; i < 5; i++) w.B((byte)(t >> (8 * i))); for (int i = 0; i < 3; i++) w.B((byte)(days >> (8 * i)));
                    break;
                }
            case K.Date:
                { int days = (((DateTime)v).Date - DateTime.MinValue).Days; w.B(3); for (int i = 0; i < 3; i++) w.B((byte)(days >> (8 * i))); break; }
            case K.Time:
                { long t = ((TimeSpan)v).Ticks; w.B(5); for (int i = 0; i < 5; i++) w.B((byte)(t >> (8 * i))); break; }
            case K.Guid: w.B(16); w.Bytes(((Guid)v).ToByteArray()); break;
            case K.VarBinary: Plp(w, (byte[])v); break;
            default: Plp(w, Encoding.Unicode.GetBytes((string)v)); break;
        }
    }

    static decimal Pow10(int n) { decimal r = 1; for (int i = 0; i < n; i++) r *= 10; return r; }

    static void Plp(TdsWriter w, byte[] b)
    {
        w.I64(b.Length);
        for (int off = 0; off < b.Length; off += 8000) { int n = Math.Min(8000, b.Length - off); w.I32(n); w.Bytes(b.AsSpan(off, n)); }
        w.I32(0);
    }

    /// <summary>Reads TYPE_INFO + value of an RPC parameter; returns the CLR value and its T-SQL type name.</summary>
    public static Val Read(byte[] p, ref int o)
    {
        byte t = p[o++];
        int U16(ref int o) { int v = BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o)); o += 2; return v; }
        switch (t)
        {
            case 0x1F: return new Val(null, null);   // (SqlClient sends the nullable variants below for all fixed-size types)
            case 0x26 or 0x68 or 0x6D or 0x6E or 0x6F or 0x24:
                {
                    o++; int len = p[o++]; if (len == 0) return new Val(null, NullType(t));
                    var s = p.AsSpan(o, len); o += len;
                    return t switch
                    {
                        0x26 => len switch { 1 => new Val((long)s[0], "tinyint"), 2 => new Val((long)BinaryPrimitives.ReadInt16LittleEndian(s), "smallint"), 4 => new Val((long)BinaryPrimitives.ReadInt32LittleEndian(s), "int"), _ => new Val(BinaryPrimitives.ReadInt64LittleEndian(s), "bigint") },
                        0x68 => new Val(s[0] != 0, "bit"),
                        0x6D => len == 4 ? new Val((double)BinaryPrimitives.ReadSingleLittleEndian(s), "real") : new Val(BinaryPrimitives.ReadDoubleLittleEndian(s), "float"),
                        0x6E => new Val(Money(p, o - len, len), "money"),
                        0x6F => new Val(DateTimeValue(p, o - len, len), len == 4 ? "smalldatetime" : "datetime"),
                        _ => new Val(new Guid(s), "uniqueidentifier"),
                    };
                }
            case 0x6A or 0x6C or 0x37 or 0x3F:
                {
                    o++; byte prec = p[o++], scale = p[o++]; int len = p[o++];
                    string type = $"decimal({prec},{scale})";
                    if (len == 0) return new Val(null, type);
                    bool pos = p[o] == 1; var mag = new BigInteger(p.AsSpan(o + 1, len - 1), isUnsigned: true); o += len;
                    decimal v = (decimal)mag; for (int i = 0; i < scale; i++) v /= 10;
                    return new Val(pos ? v : -v, type);
                }
            case 0x28:
                { int len = p[o++]; if (len == 0) return new Val(null, "date"); int days = p[o] | p[o + 1] << 8 | p[o + 2] << 16; o += 3; return new Val(DateTime.MinValue.AddDays(days), "date"); }
            case 0x29 or 0x2A or 0x2B:
                {
                    int scale = p[o++], len = p[o++]; string type = t == 0x29 ? "time" : t == 0x2A ? "datetime2" : "datetimeoffset";
                    if (len == 0) return new Val(null, type);
                    int tl = t == 0x29 ? len : t == 0x2A ? len - 3 : len - 5; long time = 0;
                    for (int i = 0; i < tl; i++) time |= (long)p[o + i] << (8 * i);
                    for (int i = scale; i < 7; i++) time *= 10;
                    if (t == 0x29) { o += len; return new Val(new TimeSpan(time), type); }
                    int days = p[o + tl] | p[o + tl + 1] << 8 | p[o + tl + 2] << 16;
                    var d = DateTime.MinValue.AddDays(days).AddTicks(time);
                    if (t == 0x2B) d = d.AddMinutes(BinaryPrimitives.ReadInt16LittleEndian(p.AsSpan(o + tl + 3)));
                    o += len; return new Val(d, type);
                }
            case 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF:
                {
                    int max = U16(ref o); bool chars = t is 0xA7 or 0xAF or 0xE7 or 0xEF; if (chars) o += 5;
                    bool uni = t is 0xE7 or 0xEF;
                    string type = t switch { 0xE7 or 0xEF => "nvarchar", 0xA7 or 0xAF => "varchar", _ => "varbinary" };
                    byte[]? b;
                    if (max == 0xFFFF) b = ReadPlp(p, ref o);
                    else { int len = U16(ref o); if (len == 0xFFFF) b = null; else { b = p.AsSpan(o, len).ToArray(); o += len; } }
                    return new Val(b == null ? null : !chars ? b : uni ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b), type);
                }
            case 0x22 or 0x23 or 0x63:
                {
                    o += 4; if (t != 0x22) o += 5;
                    int len = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(o)); o += 4;
                    string type = t == 0x63 ? "ntext" : t == 0x23 ? "text" : "image";
                    if (len < 0) return new Val(null, type);
                    var b = p.AsSpan(o, len).ToArray(); o += len;
                    return new Val(t == 0x63 ? Encoding.Unicode.GetString(b) : t == 0x23 ? Encoding.Latin1.GetString(b) : b, type);
                }
            case 0xF1:
                {
                    if (p[o++] != 0) { o += 1 + p[o] * 2; o += 1 + p[o] * 2; o += 2 + BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o)) * 2; }
                    var b = ReadPlp(p, ref o); return new Val(b == null ? null : Encoding.Unicode.GetString(b), "xml");
                }
            default: throw new NotSupportedException($"parameter type 0x{t:X2}");
        }
    }

    static string NullType(byte t) => t switch { 0x68 => "bit", 0x6D => "float", 0x6E => "money", 0x6F => "datetime", 0x24 => "uniqueidentifier", _ => "int" };

    static byte[]? ReadPlp(byte[] p, ref int o)
    {
        ulong total = BinaryPrimitives.ReadUInt64LittleEndian(p.AsSpan(o)); o += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int n = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(o)); o += 4;
            if (n == 0) break;
            ms.Write(p, o, n); o += n;
        }
        return ms.ToArray();
    }

    static DateTime DateTimeValue(byte[] p, int o, int len)
    {
        if (len == 4) return Epoch1900.AddDays(BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o))).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(p.AsSpan(o + 2)));
        int days = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(o)); uint ticks = BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(o + 4));
        return Epoch1900.AddDays(days).AddTicks((long)Math.Round(ticks * (double)TimeSpan.TicksPerSecond / 300.0 / TimeSpan.TicksPerMillisecond) * TimeSpan.TicksPerMillisecond);
    }

    static decimal Money(byte[] p, int o, int len) => len == 4
        ? BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(o)) / 10000m
        : ((long)BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(o)) << 32 | BinaryPrimitives.ReadUInt32LittleEndian(p.AsSpan(o + 4))) / 10000m;
}
