// Stand-in for SQL Server, not a database: it speaks just the TDS that Mono's SqlClient needs for this site
// (prelogin, login, sp_executesql calls) on 127.0.0.1:1433 and keeps in memory the tables of the schema file
// given as its argument. It runs two statement forms: insert into T(cols) values(@a,...) and
// select cols from T where col=@p.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Column types other than int, image and varbinary are all kept and returned as text, unlike SQL
// Server, which keeps each declared type; for example, a datetime column comes back as a string.
var ignore = RegexOptions.IgnoreCase;
var tables = new Dictionary<string, Table>(StringComparer.OrdinalIgnoreCase);
foreach (Match t in Regex.Matches(File.ReadAllText(args[0]), @"create\s+table\s+(\w+)\s*\(((?:[^()]|\([^()]*\))*)\)", ignore))
{
	var table = tables[t.Groups[1].Value] = new Table();
	foreach (Match c in Regex.Matches(t.Groups[2].Value, @"(\w+)\s+(\w+)((?:[^,()]|\([^()]*\))*)"))
	{
		if (c.Groups[3].Value.Contains("identity", StringComparison.OrdinalIgnoreCase))
			table.Identity = table.Columns.Count;
		string type = c.Groups[2].Value.ToLower();
		table.Columns.Add((c.Groups[1].Value, type == "int" ? 'i' : type is "image" or "varbinary" ? 'b' : 's'));
	}
}
byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
while (true)
{
	var client = listener.AcceptTcpClient();
	new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
	using var stream = client.GetStream();
	try
	{
		while (true)
		{
			var header = new byte[8];
			var message = new MemoryStream();
			do
			{
				stream.ReadExactly(header);
				var payload = new byte[(header[2] << 8 | header[3]) - 8];
				stream.ReadExactly(payload);
				message.Write(payload);
			} while ((header[1] & 1) == 0);
			message.Position = 0;
			var reply = new MemoryStream();
			var w = new BinaryWriter(reply);
			if (header[0] == 0x12)
				w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
			else if (header[0] == 0x10)
			{
				// Any login gets a success reply and no credentials or database are checked,
				// unlike SQL Server, which rejects a wrong login.
				w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
				w.Write(collation);
				w.Write((byte)0);
				var name = Encoding.Unicode.GetBytes("stand-in");
				w.Write((byte)0xAD);
				w.Write((ushort)(10 + name.Length));
				w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
				w.Write(name);
				w.Write(new byte[] { 1, 0, 0, 0 });
				Done(w, 0);
			}
			else if (header[0] == 0x03)
				Execute(new BinaryReader(message), w);
			else
				return;
			Send(stream, reply.ToArray());
		}
	}
	catch (EndOfStreamException) { }
	catch (Exception e)
	{
		Console.Error.WriteLine(e.Message);
	}
}

void Send(Stream stream, byte[] data)
{
	for (int offset = 0, id = 1; ; offset += 4088, id++)
	{
		int length = Math.Min(4088, data.Length - offset);
		bool last = offset + length == data.Length;
		stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 });
		stream.Write(data, offset, length);
		if (last)
			return;
	}
}

void Execute(BinaryReader r, BinaryWriter w)
{
	r.BaseStream.Position = r.ReadInt32();
	r.ReadBytes(6);
	string sql = null;
	var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
	while (r.BaseStream.Position < r.BaseStream.Length)
	{
		string name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
		r.ReadByte();
		object value;
		switch (r.ReadByte())
		{
			case 0x26:
				r.ReadByte();
				value = r.ReadByte() == 0 ? null : r.ReadInt32();
				break;
			case 0xE7:
				bool plp = r.ReadUInt16() == 0xFFFF;
				r.ReadBytes(5);
				var text = plp ? ReadPlp(r) : ReadShort(r);
				value = text == null ? null : Encoding.Unicode.GetString(text);
				break;
			case 0xA5:
				value = r.ReadUInt16() == 0xFFFF ? ReadPlp(r) : ReadShort(r);
				break;
			default:
				throw new IOException("parameter type not served");
		}
		if (sql == null)
			sql = (string)value;
		else
			parameters[name] = value;
	}
	var m = Regex.Match(sql, @"^\s*insert\s+into\s+(\w+)\s*\(([^)]*)\)\s*values\s*\(([^)]*)\)", ignore);
	if (m.Success)
	{
		var table = tables[m.Groups[1].Value];
		var row = new object[table.Columns.Count];
		var columns = Names(m.Groups[2].Value);
		var values = Names(m.Groups[3].Value);
		lock (table)
		{
			// Columns left out of the insert stay null: no defaults or NOT NULL checks from the
			// schema are applied, unlike SQL Server.
			for (int i = 0; i < columns.Length; i++)
				row[table.Index(columns[i])] = parameters[values[i]];
			// The declared identity seed and increment are ignored, so numbering always starts at
			// 1 and steps by 1. An explicit value given for that column is overwritten here, while
			// SQL Server refuses it unless IDENTITY_INSERT is on.
			if (table.Identity >= 0)
				row[table.Identity] = ++table.LastIdentity;
			table.Rows.Add(row);
		}
		Done(w, 1);
		return;
	}
	m = Regex.Match(sql, @"^\s*select\s+(.*?)\s+from\s+(\w+)\s+where\s+(\w+)\s*=\s*(@\w+)", ignore);
	if (!m.Success)
		throw new IOException("statement not served: " + sql);
	var from = tables[m.Groups[2].Value];
	var selected = Names(m.Groups[1].Value).Select(from.Index).ToArray();
	w.Write((byte)0x81);
	w.Write((ushort)selected.Length);
	foreach (int c in selected)
	{
		w.Write(0);
		w.Write((ushort)9);
		char kind = from.Columns[c].Kind;
		if (kind == 'i')
			w.Write(new byte[] { 0x26, 4 });
		else if (kind == 'b')
			w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
		else
		{
			w.Write(new byte[] { 0xE7, 0x40, 0x1F });
			w.Write(collation);
		}
		w.Write((byte)from.Columns[c].Name.Length);
		w.Write(Encoding.Unicode.GetBytes(from.Columns[c].Name));
	}
	int where = from.Index(m.Groups[3].Value), count = 0;
	lock (from)
	{
		foreach (var row in from.Rows.Where(row => Equals(row[where], parameters[m.Groups[4].Value])))
		{
			w.Write((byte)0xD1);
			foreach (int c in selected)
				WriteValue(w, from.Columns[c].Kind, row[c]);
			count++;
		}
	}
	Done(w, count);
}

void WriteValue(BinaryWriter w, char kind, object value)
{
	if (kind == 'i')
	{
		w.Write((byte)(value == null ? 0 : 4));
		if (value != null)
			w.Write((int)value);
	}
	else if (kind == 's')
	{
		var text = value == null ? null : Encoding.Unicode.GetBytes(value.ToString());
		w.Write((ushort)(text == null ? 0xFFFF : text.Length));
		if (text != null)
			w.Write(text);
	}
	else if (value == null)
		w.Write(ulong.MaxValue);
	else
	{
		var bytes = (byte[])value;
		w.Write((ulong)bytes.Length);
		if (bytes.Length > 0)
		{
			w.Write(bytes.Length);
			w.Write(bytes);
		}
		w.Write(0);
	}
}

byte[] ReadShort(BinaryReader r)
{
	int length = r.ReadUInt16();
	return length == 0xFFFF ? null : r.ReadBytes(length);
}

byte[] ReadPlp(BinaryReader r)
{
	if (r.ReadUInt64() == ulong.MaxValue)
		return null;
	var bytes = new MemoryStream();
	for (int length; (length = r.ReadInt32()) > 0; )
		bytes.Write(r.ReadBytes(length));
	return bytes.ToArray();
}

string[] Names(string list) => list.Split(',', StringSplitOptions.TrimEntries);

void Done(BinaryWriter w, long count)
{
	w.Write(new byte[] { 0xFD, 0x10, 0, 0, 0 });
	w.Write(count);
}

class Table
{
	public List<(string Name, char Kind)> Columns = new();
	public int Identity = -1;
	public int LastIdentity;
	public List<object[]> Rows = new();

	public int Index(string name) => Columns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
}
