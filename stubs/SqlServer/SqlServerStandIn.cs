// Stand-in for SQL Server, for the tests and the example: no SQL Server runs on these machines.
// It speaks just enough TDS 7.4 on loopback (no TLS, no SQL batches, no login checks) for
// Microsoft.Data.SqlClient to call the procedures dbo.usp_{Table}_{Action} that EntityRepository
// calls, and computes their answers over in-memory tables. One instance is one database.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs.SqlServer;

public sealed class SqlServerStandIn : IDisposable
{
    private sealed class Table(string[] columns)
    {
        public readonly string[] Columns = columns;
        public readonly List<object?[]> Rows = new();
        public int NextId = 1;
    }

    private sealed class SqlError(int number, string message) : Exception(message)
    {
        public readonly int Number = number;
    }

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly Dictionary<string, Table> _tables = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<TcpClient> _clients = new();

    public string ConnectionString => $"Server=127.0.0.1,{((IPEndPoint)_listener.LocalEndpoint).Port};Encrypt=False";

    /// <summary>Columns in the order of the entity's ToDataTable() columns, one of them Id.</summary>
    public void CreateTable(string name, params string[] columns) => _tables[name] = new Table(columns);

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); } catch { return; }
                lock (_clients) _clients.Add(client);
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_clients) _clients.ForEach(c => c.Dispose());
    }

    private async Task Serve(TcpClient client)
    {
        var stream = client.GetStream();
        try
        {
            while (true)
            {
                // A message is one or more packets; status bit 0x01 marks its last.
                var message = new MemoryStream();
                byte type, status;
                do
                {
                    var header = new byte[8];
                    await stream.ReadExactlyAsync(header);
                    type = header[0];
                    status = header[1];
                    var body = new byte[(header[2] << 8 | header[3]) - 8];
                    await stream.ReadExactlyAsync(body);
                    message.Write(body);
                } while ((status & 1) == 0);
                var answer = new BinaryWriter(new MemoryStream());
                switch (type)
                {
                    // A real SQL Server can negotiate TLS; this one always answers that encryption
                    // is not supported, which is why ConnectionString sets Encrypt=False.
                    case 0x12: answer.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 }); break; // encryption not supported
                    // Any login succeeds here with user and password unchecked, where SQL Server
                    // would reject bad credentials.
                    case 0x10: Login(answer); break;
                    case 0x03: Rpc(new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode), answer); break;
                    case 0x06: Done(answer, 0x20, 0); break;
                    // Only RPC calls are run: a SQL batch, which SQL Server would execute, gets
                    // error 40000 here.
                    default: Error(answer, new SqlError(40000, $"Message type 0x{type:X2} is not served.")); break;
                }
                await Send(stream, ((MemoryStream)answer.BaseStream).ToArray());
            }
        }
        catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException) { }
        finally { client.Dispose(); }
    }

    private static async Task Send(NetworkStream stream, byte[] data)
    {
        for (int offset = 0, id = 1; offset == 0 || offset < data.Length; id++)
        {
            var size = Math.Min(4088, data.Length - offset);
            var last = offset + size == data.Length;
            var packet = new byte[size + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 1 : 0);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            packet[6] = (byte)id;
            Array.Copy(data, offset, packet, 8, size);
            await stream.WriteAsync(packet);
            offset += size;
            if (last) break;
        }
    }

    private static void Login(BinaryWriter w)
    {
        w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 }); // ENVCHANGE collation
        const string name = "SqlServerStandIn";
        w.Write((byte)0xAD);
        w.Write((ushort)(10 + 2 * name.Length));
        w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)name.Length });
        w.Write(Encoding.Unicode.GetBytes(name));
        w.Write(new byte[] { 1, 0, 0, 0 });
        Done(w, 0, 0);
    }

    private static void Done(BinaryWriter w, ushort status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(rows);
    }

    private static void Error(BinaryWriter w, SqlError error)
    {
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + 2 * error.Message.Length + 1 + 1 + 4));
        w.Write(error.Number);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)error.Message.Length);
        w.Write(Encoding.Unicode.GetBytes(error.Message));
        w.Write((ushort)0); // server and procedure names, empty
        w.Write(1);
        Done(w, 0, 0);
    }

    private void Rpc(BinaryReader r, BinaryWriter w)
    {
        r.ReadBytes(r.ReadInt32() - 4); // ALL_HEADERS
        var procedure = ReadString(r, r.ReadUInt16());
        r.ReadUInt16();
        var parameters = new List<(string Name, object? Value)>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            var name = ReadString(r, r.ReadByte()).TrimStart('@');
            r.ReadByte();
            var (type, size) = ReadTypeInfo(r);
            parameters.Add((name, type == 0xF3 ? ReadTableValue(r) : ReadValue(r, type, size)));
        }
        try
        {
            // All calls run one at a time under this lock and without transactions, whereas SQL
            // Server serves sessions concurrently.
            lock (_tables)
            {
                var results = Execute(procedure, parameters.Where(p => !Is(p.Name, "UserID")).ToList());
                for (var i = 0; i < results.Count; i++)
                {
                    WriteResult(w, results[i].Columns, results[i].Rows);
                    Done(w, (ushort)(i < results.Count - 1 ? 0x01 : 0), results[i].Rows.Count);
                }
            }
        }
        catch (Exception e)
        {
            Error(w, e as SqlError ?? new SqlError(50000, e.Message));
        }
    }

    private List<(string[] Columns, List<object?[]> Rows)> Execute(string procedure, List<(string Name, object? Value)> parameters)
    {
        var match = Regex.Match(procedure, @"^(?:dbo\.)?usp_(\w+)_(\w+)$");
        // Procedures exist only as a name pattern: a table this instance lacks, or an unknown
        // action, gives error 2812, where SQL Server would run whatever procedure is defined under
        // that name.
        if (!match.Success || !_tables.TryGetValue(match.Groups[1].Value, out var table))
            throw new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
        int Column(string name)
        {
            var index = Array.FindIndex(table.Columns, c => Is(c, name));
            return index >= 0 ? index : throw new SqlError(207, $"Invalid column name '{name}'.");
        }
        var id = Column("Id");
        object? Value(string name) => parameters.FirstOrDefault(p => Is(p.Name, name)).Value;
        bool Matches(object?[] row, IEnumerable<(string Name, object? Value)> filters) =>
            filters.All(f => Compare(row[Column(f.Name)], f.Value) == 0);
        object?[] Set(object?[] row, IEnumerable<(string Name, object? Value)> values)
        {
            foreach (var (name, value) in values)
                row[Column(name)] = value;
            return row;
        }
        object?[] Add(object?[] row)
        {
            row[id] = table.NextId++;
            table.Rows.Add(row);
            return row;
        }
        object?[] Positional(object?[] values) => values.Length == table.Columns.Length
            ? values : throw new SqlError(8000, $"The table-valued parameter has {values.Length} columns, the table {table.Columns.Length}.");
        var tvp = parameters.Select(p => p.Value).OfType<List<object?[]>>().FirstOrDefault();
        List<object?[]> rows;
        switch (match.Groups[2].Value)
        {
            case "Insert":
                rows = [Add(Set(new object?[table.Columns.Length], parameters))];
                break;
            case "Update":
                rows = table.Rows.Where(row => Compare(row[id], Value("Id")) == 0).Select(row => Set(row, parameters)).ToList();
                break;
            case "Delete":
                rows = table.Rows.Where(row => Compare(row[id], Value("Id")) == 0).ToList();
                table.Rows.RemoveAll(rows.Contains);
                break;
            case "Get":
                rows = table.Rows.Where(row => Matches(row, parameters)).ToList();
                break;
            case "GetPaged":
                // @ContinuationToken is an Id, @{Column}Token a value of that column; the rest filter.
                var keys = new List<(int Column, object? Value)>();
                var filters = new List<(string Name, object? Value)>();
                foreach (var p in parameters.Where(p => !Is(p.Name, "PageSize")))
                {
                    if (Is(p.Name, "ContinuationToken"))
                        keys.Add((id, p.Value));
                    else if (table.Columns.Any(c => Is(c + "Token", p.Name)))
                        keys.Add((Column(p.Name[..^5]), p.Value));
                    else
                        filters.Add(p);
                }
                var order = keys.Count > 0 ? keys.Select(k => k.Column).ToList() : [id];
                var after = table.Rows.Where(row => Matches(row, filters)
                    && (keys.Count == 0 || CompareKey(keys.Select(k => row[k.Column]), keys.Select(k => k.Value)) > 0)).ToList();
                after.Sort((a, b) => CompareKey(order.Select(c => a[c]), order.Select(c => b[c])));
                var pageSize = Convert.ToInt32(Value("PageSize"));
                return [(table.Columns, after.Take(pageSize).ToList()), (["HasMoreData"], [[after.Count > pageSize]])];
            case "InsertRange":
                rows = tvp.Select(values => Add((object?[])Positional(values).Clone())).ToList();
                break;
            case "UpdateRange":
                rows = tvp.Select(Positional).SelectMany(values => table.Rows.Where(row => Compare(row[id], values[id]) == 0)
                    .Select(row => { Array.Copy(values, row, values.Length); return row; })).ToList();
                break;
            default:
                throw new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
        }
        return [(table.Columns, rows)];
    }

    private static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Numbers by value whatever their type, strings without regard to case, null first.</summary>
    private static int Compare(object? a, object? b)
    {
        if (a is null || b is null)
            return (a is null ? 0 : 1) - (b is null ? 0 : 1);
        if (a is int or long or double && b is int or long or double)
            return Convert.ToDouble(a).CompareTo(Convert.ToDouble(b));
        if (a is string s && b is string t)
            return string.Compare(s, t, StringComparison.OrdinalIgnoreCase);
        return System.Collections.Comparer.Default.Compare(a, b);
    }

    private static int CompareKey(IEnumerable<object?> a, IEnumerable<object?> b) =>
        a.Zip(b, Compare).FirstOrDefault(c => c != 0);

    private static string ReadString(BinaryReader r, int chars) => Encoding.Unicode.GetString(r.ReadBytes(2 * chars));

    private static (byte Type, int Size) ReadTypeInfo(BinaryReader r)
    {
        var type = r.ReadByte();
        switch (type)
        {
            case 0xE7:
                var size = r.ReadUInt16();
                r.ReadBytes(5); // collation
                return (type, size);
            case 0xF3:
                for (var i = 0; i < 3; i++)
                    ReadString(r, r.ReadByte()); // database, schema and type name
                return (type, 0);
            case 0x26 or 0x6D or 0x68 or 0x24 or 0x6F or 0x2A:
                return (type, r.ReadByte()); // length, or scale for datetime2
            default:
                throw new NotSupportedException($"TDS type 0x{type:X2}");
        }
    }

    private static object? ReadValue(BinaryReader r, byte type, int size)
    {
        if (type == 0xE7 && size == 0xFFFF)
        {
            // nvarchar(max): total length, then chunks ended by an empty one
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            var text = new MemoryStream();
            for (int chunk; (chunk = r.ReadInt32()) > 0;)
                text.Write(r.ReadBytes(chunk));
            return Encoding.Unicode.GetString(text.ToArray());
        }
        if (type == 0xE7)
        {
            var bytes = r.ReadUInt16();
            return bytes == 0xFFFF ? null : ReadString(r, bytes / 2);
        }
        var length = r.ReadByte();
        if (length == 0)
            return null;
        return type switch
        {
            0x26 => length switch { 1 => (object)(int)r.ReadByte(), 2 => (int)r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() },
            0x6D => length == 4 ? r.ReadSingle() : r.ReadDouble(),
            0x68 => r.ReadByte() != 0,
            0x24 => new Guid(r.ReadBytes(16)),
            0x6F => new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddTicks(r.ReadUInt32() * TimeSpan.TicksPerSecond / 300),
            _ => ReadDateTime2(r, length, size),
        };
    }

    private static DateTime ReadDateTime2(BinaryReader r, int length, int scale)
    {
        var time = r.ReadBytes(length - 3).Select((b, i) => (long)b << (8 * i)).Sum();
        var days = r.ReadBytes(3).Select((b, i) => b << (8 * i)).Sum();
        return new DateTime(1, 1, 1).AddDays(days).AddTicks(time * (long)Math.Pow(10, 7 - scale));
    }

    private static List<object?[]> ReadTableValue(BinaryReader r)
    {
        // Columns carry no names: a row's values stand in the order of the table's columns.
        var columns = new (byte Type, int Size)[r.ReadUInt16()];
        for (var i = 0; i < columns.Length; i++)
        {
            r.ReadBytes(6); // user type, flags
            columns[i] = ReadTypeInfo(r);
            r.ReadByte(); // empty name
        }
        r.ReadByte(); // no optional metadata
        var rows = new List<object?[]>();
        while (r.ReadByte() == 0x01)
            rows.Add(columns.Select(c => ReadValue(r, c.Type, c.Size)).ToArray());
        return rows;
    }

    private static void WriteResult(BinaryWriter w, string[] columns, List<object?[]> rows)
    {
        // Each column goes back with the type of its values, nvarchar where all are null.
        var types = columns.Select((_, i) => rows.Select(row => row[i]).FirstOrDefault(v => v != null)?.GetType() ?? typeof(string)).ToArray();
        // SQL Server describes each column by its declared type; here the type comes from the
        // first non-null value, so the same column can go out with a different type from one call
        // to the next.
        w.Write((byte)0x81);
        w.Write((ushort)columns.Length);
        for (var i = 0; i < columns.Length; i++)
        {
            w.Write(0);
            w.Write((ushort)1); // nullable
            w.Write(Type.GetTypeCode(types[i]) switch
            {
                TypeCode.Int32 => new byte[] { 0x26, 4 },
                TypeCode.Int64 => [0x26, 8],
                TypeCode.DateTime => [0x2A, 7],
                TypeCode.Double => [0x6D, 8],
                TypeCode.Boolean => [0x68, 1],
                _ when types[i] == typeof(Guid) => [0x24, 16],
                _ => [0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34], // nvarchar(4000)
            });
            w.Write((byte)columns[i].Length);
            w.Write(Encoding.Unicode.GetBytes(columns[i]));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < columns.Length; i++)
                WriteValue(w, types[i], row[i]);
        }
    }

    private static void WriteValue(BinaryWriter w, Type type, object? value)
    {
        if (value is null)
        {
            w.Write(type == typeof(string) ? new byte[] { 0xFF, 0xFF } : [0]);
            return;
        }
        switch (value)
        {
            case string s:
                w.Write((ushort)(2 * s.Length));
                w.Write(Encoding.Unicode.GetBytes(s));
                break;
            case DateTime d:
                var time = d.TimeOfDay.Ticks;
                var days = (int)(d.Date - DateTime.MinValue).TotalDays;
                w.Write((byte)8);
                w.Write(BitConverter.GetBytes(time)[..5]);
                w.Write(BitConverter.GetBytes(days)[..3]);
                break;
            case Guid g:
                w.Write((byte)16);
                w.Write(g.ToByteArray());
                break;
            default:
                var bytes = value switch { int i => BitConverter.GetBytes(i), long l => BitConverter.GetBytes(l), double f => BitConverter.GetBytes(f), _ => [(byte)((bool)value ? 1 : 0)] };
                w.Write((byte)bytes.Length);
                w.Write(bytes);
                break;
        }
    }
}
