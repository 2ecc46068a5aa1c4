// Small replacement for SQL Server, for GenetecVideoManager's UI_Downloads table. It speaks enough
// TDS 7.4 (MS-TDS) for Mono's managed SqlClient - PRELOGIN without encryption, LOGIN7 (any login),
// SQL batches, sp_executesql RPCs (int and nvarchar values, NULL), ATTENTION - and lets SQLite do the SQL
// after rewriting the bits of T-SQL the service uses ([dbo]. prefixes, ISNULL, GETDATE()), with SQLite
// binding an RPC's values to its @names. Other RPCs, other value types and transactions are refused.
// Usage: dotnet SqlServer.dll --db <sqlite file> [--port 14330] [--schema <file.sql>]
// Listens on 127.0.0.1 only. The schema file is T-SQL in GO-separated batches; batches failing with
// "already exists" are skipped. Clients need Encrypt=false in their connection string.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

static class Program
{
  static SqliteConnection _db;
  static readonly object _dbLock = new object();
  static int _spid = 50;

  class Stmt { public string[] Names, Decl; public List<object[]> Rows = new(); public bool Dml; public int Changes; }

  static int Main(string[] args)
  {
    int port = 14330; string dbPath = null, schema = null;
    for (int i = 0; i + 1 < args.Length; i += 2)
      switch (args[i])
      {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--db": dbPath = args[i + 1]; break;
        case "--schema": schema = args[i + 1]; break;
        default: dbPath = null; i = args.Length; break;
      }
    if (dbPath == null || args.Length % 2 != 0)
    {
      Console.Error.WriteLine("usage: SqlServer --db <sqlite file> [--port 14330] [--schema <file.sql>]");
      return 2;
    }
    _db = new SqliteConnection("Data Source=" + dbPath);
    _db.Open();
    if (schema != null)
      foreach (var batch in Regex.Split(File.ReadAllText(schema), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
      {
        if (string.IsNullOrWhiteSpace(batch)) continue;
        Run(batch, out string err);
        if (err != null && err.Contains("already exists")) Console.WriteLine("schema: skipped (" + err + ")");
        else if (err != null) { Console.Error.WriteLine("schema: " + err); return 1; }
      }
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    Console.WriteLine($"SqlServer stub listening on 127.0.0.1:{port}, SQLite database {dbPath}");
    while (true)
    {
      var client = listener.AcceptTcpClient();
      new Thread(() => Serve(client)) { IsBackground = true }.Start();
    }
  }

  // ---- SQL: T-SQL rewriting and execution on SQLite (serialised) ----

  static readonly Regex Rewrites = new Regex(
    @"N?'(?:[^']|'')*'|(?:\[dbo\]|\bdbo)\s*\.\s*|\bISNULL\s*\(|\bGETDATE\s*\(\s*\)|" +
    @"\bSET\s+(?:NOCOUNT|ANSI_\w+|QUOTED_IDENTIFIER|ARITHABORT|XACT_ABORT|CONCAT_NULL_YIELDS_NULL|NUMERIC_ROUNDABORT|IMPLICIT_TRANSACTIONS|TEXTSIZE|DATEFORMAT|LANGUAGE|LOCK_TIMEOUT|TRANSACTION\s+ISOLATION\s+LEVEL\s+READ\s+\w+)\s+[\w-]+\s*;?",
    RegexOptions.IgnoreCase);

  static string Rewrite(string sql) => Rewrites.Replace(sql, m =>
  {
    string v = m.Value, u = v.ToUpperInvariant();
    if (v.EndsWith("'")) return v[0] == '\'' ? v : v.Substring(1);
    if (u.StartsWith("ISNULL")) return "IFNULL(";
    // GETDATE() turns into SQLite text in local time. A bare SELECT GETDATE() has no declared
    // column type, so it comes back as nvarchar here. SQL Server returns a datetime.
    if (u.StartsWith("GETDATE")) return "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
    // Session SET options are swapped for a space rather than applied. After SET NOCOUNT ON,
    // inserts, updates and deletes still report their row counts here, which SQL Server would
    // leave out.
    if (u.StartsWith("SET")) return " ";
    return "";  // dbo.
  });

  static List<Stmt> Run(string tsql, out string error, Dictionary<string, object> args = null)
  {
    var list = new List<Stmt>();
    error = null;
    string sql = Rewrite(tsql);
    lock (_dbLock)
    {
      var h = _db.Handle;
      while (!string.IsNullOrWhiteSpace(sql))
      {
        if (raw.sqlite3_prepare_v2(h, sql, out sqlite3_stmt st, out string tail) != raw.SQLITE_OK)
        { error = raw.sqlite3_errmsg(h).utf8_to_string(); return list; }
        sql = tail;
        using (st)
        {
          if (st.IsInvalid) continue;  // only comments or whitespace
          for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
          {
            string name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
            if (args == null || !args.TryGetValue(name, out object v)) { error = "Must declare the scalar variable \"" + name + "\"."; return list; }
            if (v is long l) raw.sqlite3_bind_int64(st, i, l);
            else if (v is string t) raw.sqlite3_bind_text(st, i, t);
            else raw.sqlite3_bind_null(st, i);
          }
          int n = raw.sqlite3_column_count(st), rc;
          var s = new Stmt { Names = new string[n], Decl = new string[n] };
          for (int i = 0; i < n; i++)
          {
            s.Names[i] = raw.sqlite3_column_name(st, i).utf8_to_string();
            s.Decl[i] = raw.sqlite3_column_decltype(st, i).utf8_to_string();
          }
          // Every row of every statement is gathered in memory before any reply is built, so a
          // large result is held whole. SQL Server streams rows to the client as it produces them.
          while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
          {
            var row = new object[n];
            for (int i = 0; i < n; i++)
              row[i] = raw.sqlite3_column_type(st, i) switch
              {
                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i),
                raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
                raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(),
                raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(),
                _ => null
              };
            s.Rows.Add(row);
          }
          // A failing step, like a failing prepare above, ends the batch here, and the later
          // statements never run. SQL Server carries on after many statement-level errors, such as
          // a key violation.
          if (rc != raw.SQLITE_DONE) { error = raw.sqlite3_errmsg(h).utf8_to_string(); return list; }
          s.Dml = n == 0 && Regex.IsMatch(raw.sqlite3_sql(st).utf8_to_string(), @"^\s*(INSERT|UPDATE|DELETE|REPLACE)\b", RegexOptions.IgnoreCase);
          s.Changes = s.Dml ? raw.sqlite3_changes(h) : s.Rows.Count;
          list.Add(s);
        }
      }
    }
    return list;
  }

  // ---- TDS token encoding ----

  class Buf : BinaryWriter
  {
    public Buf() : base(new MemoryStream()) { }
    public void BVarChar(string s) { Write((byte)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { Write((ushort)s.Length); Write(Encoding.Unicode.GetBytes(s)); }
    public byte[] Bytes() { Flush(); return ((MemoryStream)BaseStream).ToArray(); }
  }

  /// <summary>
  /// This collation is announced for the session and for every text column, but comparisons still
  /// run in SQLite. SQLite's default BINARY collation tells upper and lower case apart. SQL Server
  /// applies the case-insensitive collation it announces.
  /// </summary>
  static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };  // Latin1_General_CI_AS
  static readonly DateTime Epoch = new DateTime(1900, 1, 1);

  // token: DONE (0xFD) ends a batch; inside an RPC a statement ends with DONEINPROC (0xFF), the RPC with DONEPROC (0xFE).
  static void Done(Buf w, int status, int curCmd, long count, byte token = 0xFD)
  { w.Write(token); w.Write((ushort)status); w.Write((ushort)curCmd); w.Write(count); }

  static void Error(Buf w, string msg)
  {
    const string server = "SqlServerStub";
    w.Write((byte)0xAA); w.Write((ushort)(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * server.Length + 1 + 4));
    w.Write(50000); w.Write((byte)1); w.Write((byte)16);
    w.UsVarChar(msg); w.BVarChar(server); w.BVarChar(""); w.Write(1);
  }

  static void EnvChange(Buf w, byte type, string newValue, string oldValue)
  {
    w.Write((byte)0xE3); w.Write((ushort)(1 + 1 + 2 * newValue.Length + 1 + 2 * oldValue.Length));
    w.Write(type); w.BVarChar(newValue); w.BVarChar(oldValue);
  }

  // Column kinds: I int, L bigint, F float, B bit, D datetime, S nvarchar, X varbinary.
  static char Kind(string decl, List<object[]> rows, int i)
  {
    var d = (decl ?? "").ToUpperInvariant();
    bool bigValues = rows.Any(r => r[i] is long l && (l < int.MinValue || l > int.MaxValue));
    if (d.Contains("BIGINT")) return 'L';
    if (d.Contains("INT")) return bigValues ? 'L' : 'I';
    if (d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB")) return 'S';
    if (d.Contains("DATE") || d.Contains("TIME")) return 'D';
    if (d.Contains("BIT") || d.Contains("BOOL")) return 'B';
    // Decimal, numeric and money columns all travel as 8-byte float and lose exact decimal
    // precision. SQL Server sends them in its own decimal and money types.
    if (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") || d.Contains("DEC") || d.Contains("NUM") || d.Contains("MONEY")) return 'F';
    if (d.Contains("BLOB") || d.Contains("BINARY")) return 'X';
    return rows.Select(r => r[i]).FirstOrDefault(v => v != null) switch
    { long => bigValues ? 'L' : 'I', double => 'F', byte[] => 'X', _ => 'S' };
  }

  static byte[] Bytes(char kind, object v) => kind == 'X'
    ? (v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture)))
    : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));

  static void ResultSet(Buf w, Stmt s)
  {
    int n = s.Names.Length;
    var kinds = new char[n]; var plp = new bool[n];
    w.Write((byte)0x81); w.Write((ushort)n);  // COLMETADATA
    for (int i = 0; i < n; i++)
    {
      char k = kinds[i] = Kind(s.Decl[i], s.Rows, i);
      w.Write(0u); w.Write((ushort)0x0001);  // user type, flags: nullable
      switch (k)
      {
        case 'I': w.Write((byte)0x26); w.Write((byte)4); break;
        case 'L': w.Write((byte)0x26); w.Write((byte)8); break;
        case 'F': w.Write((byte)0x6D); w.Write((byte)8); break;
        case 'B': w.Write((byte)0x68); w.Write((byte)1); break;
        case 'D': w.Write((byte)0x6F); w.Write((byte)8); break;
        default:  // nvarchar(4000) / varbinary(8000), or (max) when a value is longer
          plp[i] = s.Rows.Any(r => r[i] != null && Bytes(k, r[i]).Length > 8000);
          w.Write((byte)(k == 'X' ? 0xA5 : 0xE7)); w.Write((ushort)(plp[i] ? 0xFFFF : 8000));
          if (k == 'S') w.Write(Collation);
          break;
      }
      w.BVarChar(s.Names[i]);
    }
    foreach (var row in s.Rows)
    {
      w.Write((byte)0xD1);  // ROW
      for (int i = 0; i < n; i++)
      {
        object v = row[i];
        switch (kinds[i])
        {
          case 'I': if (v == null) w.Write((byte)0); else { w.Write((byte)4); w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); } break;
          case 'L': if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); } break;
          case 'F': if (v == null) w.Write((byte)0); else { w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); } break;
          case 'B': if (v == null) w.Write((byte)0); else { w.Write((byte)1); w.Write((byte)(Convert.ToDouble(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); } break;
          case 'D':
            if (v == null) { w.Write((byte)0); break; }
            var dt = v is string str ? DateTime.Parse(str, CultureInfo.InvariantCulture) : DateTime.FromOADate(Convert.ToDouble(v) - 2415018.5)  /* julian day */;
            long ticks = Math.Min((long)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3), 25919999);
            w.Write((byte)8); w.Write((dt.Date - Epoch).Days); w.Write((uint)ticks);
            break;
          default:
            if (plp[i])
            {
              if (v == null) { w.Write(ulong.MaxValue); break; }
              var b = Bytes(kinds[i], v);
              w.Write((ulong)b.Length); if (b.Length > 0) { w.Write(b.Length); w.Write(b); } w.Write(0);
            }
            else if (v == null) w.Write((ushort)0xFFFF);
            else { var b = Bytes(kinds[i], v); w.Write((ushort)b.Length); w.Write(b); }
            break;
        }
      }
    }
  }

  // A batch, or with args (the values by @name) the statement of an sp_executesql RPC.
  static byte[] Batch(string text, Dictionary<string, object> args = null)
  {
    var w = new Buf();
    bool rpc = args != null; byte done = rpc ? (byte)0xFF : (byte)0xFD;
    List<Stmt> res; string err;
    try { res = Run(text, out err, args); } catch (Exception e) { res = new(); err = e.Message; }
    try
    {
      for (int k = 0; k < res.Count; k++)
      {
        var s = res[k]; int more = k < res.Count - 1 || err != null || rpc ? 1 : 0;
        if (s.Names.Length > 0) { ResultSet(w, s); Done(w, 0x10 | more, 0xC1, s.Rows.Count, done); }
        else Done(w, (s.Dml ? 0x10 : 0) | more, s.Dml ? 0xC3 : 0, s.Changes, done);
      }
    }
    catch (Exception e) { w = new Buf(); err = "result conversion failed: " + e.Message; }
    if (err != null) { Error(w, err); Done(w, 0x02, 0, 0, rpc ? (byte)0xFE : (byte)0xFD); }
    else if (rpc) { w.Write((byte)0x79); w.Write(0); Done(w, 0, 0, 0, 0xFE); }  // RETURNSTATUS 0, DONEPROC
    else if (res.Count == 0) Done(w, 0, 0, 0);
    return w.Bytes();
  }

  // ---- RPC requests: sp_executesql (ProcID 10, or by name) with the statement, the parameter list, the values ----

  static string UcsString(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(2 * chars));

  static byte[] Rpc(byte[] d)
  {
    try
    {
      var r = new BinaryReader(new MemoryStream(d));
      int skip = r.ReadInt32();  // ALL_HEADERS
      r.BaseStream.Position = skip >= 4 && skip <= d.Length ? skip : 0;
      int nameLength = r.ReadUInt16();
      string proc = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : UcsString(r, nameLength);
      r.ReadUInt16();  // option flags
      var values = new List<(string Name, object Value)>();
      while (r.BaseStream.Position < d.Length)
      {
        string name = UcsString(r, r.ReadByte());
        // The status flags are read and dropped, so a parameter marked for output is handled as
        // input. No RETURNVALUE token comes back, where SQL Server would send one.
        r.ReadByte();  // status flags
        values.Add((name, Value(r)));
      }
      if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0 || !(values[0].Value is string sql))
        throw new NotSupportedException("only sp_executesql RPCs are supported by this SQL Server stub");
      // The second value, the parameter declaration list, is skipped unread. Declared types are
      // neither checked nor applied, and each value keeps the type it arrived with. SQL Server
      // validates and converts against that list.
      return Batch(sql, values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase));
    }
    catch (Exception e) when (e is NotSupportedException || e is EndOfStreamException)
    {
      var w = new Buf(); Error(w, e.Message); Done(w, 0x02, 0, 0, 0xFE); return w.Bytes();
    }
  }

  // One parameter's TYPE_INFO and value: INTN (an int) or NVARCHAR (a string); NULL as null.
  static object Value(BinaryReader r)
  {
    byte type = r.ReadByte();
    if (type == 0x26)
    {
      r.ReadByte();  // max length
      int n = r.ReadByte();
      return n == 0 ? null : (object)(n == 1 ? r.ReadByte() : n == 2 ? r.ReadInt16() : n == 4 ? r.ReadInt32() : r.ReadInt64());  // a long
    }
    if (type == 0xE7)
    {
      int max = r.ReadUInt16(); r.ReadBytes(Collation.Length);
      if (max == 0xFFFF) throw new NotSupportedException("nvarchar(max) parameters are not supported by this SQL Server stub");
      int length = r.ReadUInt16();
      return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
    }
    throw new NotSupportedException($"parameter type 0x{type:X2} is not supported by this SQL Server stub");
  }

  // ---- TDS packets and the connection loop ----

  static byte[] ReadExact(Stream s, int n)
  {
    var b = new byte[n];
    for (int off = 0, r; off < n; off += r)
      if ((r = s.Read(b, off, n - off)) == 0) return null;
    return b;
  }

  // One message: the payloads of packets up to the one with the EOM status bit.
  static (byte type, byte[] data) ReadMessage(Stream s)
  {
    var ms = new MemoryStream(); byte type;
    while (true)
    {
      var h = ReadExact(s, 8);
      if (h == null) return (0, null);
      type = h[0];
      var body = ReadExact(s, ((h[2] << 8) | h[3]) - 8);
      if (body == null) return (0, null);
      ms.Write(body);
      if ((h[1] & 0x01) != 0) return (type, ms.ToArray());  // status 0x08/0x10 (reset connection): nothing to reset
    }
  }

  static void Send(Stream s, byte[] data, int packetSize, int spid)
  {
    int max = packetSize - 8, off = 0; byte id = 1;
    do
    {
      int len = Math.Min(max, data.Length - off);
      var p = new byte[len + 8];
      p[0] = 4; p[1] = (byte)(off + len >= data.Length ? 1 : 0);
      p[2] = (byte)((len + 8) >> 8); p[3] = (byte)(len + 8); p[4] = (byte)(spid >> 8); p[5] = (byte)spid; p[6] = id++;
      Array.Copy(data, off, p, 8, len);
      s.Write(p);
      off += len;
    } while (off < data.Length);
    s.Flush();
  }

  static byte[] PreLoginReply()
  {
    // options: VERSION (15.0.2000), ENCRYPTION = NOT_SUP (2), INSTOPT = 0, MARS = 0
    return new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF,
                        15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 };
  }

  static byte[] LoginReply(byte[] d, ref int packetSize)
  {
    int requested = d.Length >= 12 ? BitConverter.ToInt32(d, 8) : 0;
    string db = "master";
    if (d.Length >= 72)
    {
      int ib = BitConverter.ToUInt16(d, 68), cch = BitConverter.ToUInt16(d, 70);
      if (cch > 0 && ib + 2 * cch <= d.Length) db = Encoding.Unicode.GetString(d, ib, 2 * cch);
    }
    int old = packetSize;
    packetSize = requested <= 0 ? 4096 : Math.Clamp(requested, 512, 32767);
    var w = new Buf();
    EnvChange(w, 1, db, "master");
    w.Write((byte)0xE3); w.Write((ushort)(1 + 1 + Collation.Length + 1)); w.Write((byte)7);
    w.Write((byte)Collation.Length); w.Write(Collation); w.Write((byte)0);
    const string prog = "Microsoft SQL Server";
    w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + 2 * prog.Length + 4));  // LOGINACK, TDS 7.4
    w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 0x04 }); w.BVarChar(prog); w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
    EnvChange(w, 4, packetSize.ToString(CultureInfo.InvariantCulture), old.ToString(CultureInfo.InvariantCulture));
    Done(w, 0, 0, 0);
    return w.Bytes();
  }

  static void Serve(TcpClient client)
  {
    int spid = Interlocked.Increment(ref _spid), packetSize = 4096;
    try
    {
      using (client)
      {
        var s = client.GetStream();
        while (true)
        {
          var (type, data) = ReadMessage(s);
          if (data == null) return;
          byte[] reply;
          switch (type)
          {
            case 18: reply = PreLoginReply(); break;
            case 16: reply = LoginReply(data, ref packetSize); break;
            case 1:
              int skip = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;  // ALL_HEADERS
              if (skip < 4 || skip > data.Length) skip = 0;
              reply = Batch(Encoding.Unicode.GetString(data, skip, (data.Length - skip) & ~1));
              break;
            case 3: reply = Rpc(data); break;
            // A connection's requests are answered one at a time, and each reply is sent before
            // the next message is read. An ATTENTION therefore comes after its request was fully
            // answered and only gets this acknowledging DONE. SQL Server can stop a running batch
            // part-way.
            case 6: { var w = new Buf(); Done(w, 0x20, 0, 0); reply = w.Bytes(); break; }  // ATTENTION
            default:
              {
                var w = new Buf();
                Error(w, $"TDS request type {type} is not supported by this SQL Server stub");
                Done(w, 0x02, 0, 0); reply = w.Bytes(); break;
              }
          }
          Send(s, reply, packetSize, spid);
        }
      }
    }
    catch (IOException) { }
    catch (Exception e) { Console.Error.WriteLine($"connection {spid}: {e}"); }
  }
}
