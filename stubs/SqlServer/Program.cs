// Stand-in for Microsoft SQL Server, for the tests and the example: not a SQL Server. It answers
// SqlClient over TDS on 127.0.0.1 (no TLS) and runs each batch on an in-memory SQLite database,
// after turning the T-SQL that this project sends into SQLite's. Datetimes are kept as text
// "yyyy-MM-dd HH:mm:ss". Usage: SqlServer [port] [script.sql ...]; scripts use GO between batches.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
// A run of text whose parentheses are balanced.
const string Balanceado = @"(?>[^()]|\((?<n>)|\)(?<-n>))*(?(n)(?!))";
byte[] colacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
string[] formatos = { "yyyyMMdd", "yyyyMMdd HH:mm", "yyyyMMdd HH:mm:ss", "dd/MM/yyyy", "dd/MM/yyyy HH:mm",
	"dd/MM/yyyy HH:mm:ss", "yyyy-MM-dd HH:mm:ss" };

var db = new SqliteConnection("Data Source=:memory:");
db.Open();
db.CreateFunction<object?, double, string?>("dt", Fecha);
// CONVERT(VARCHAR(10), x, 103): dd/mm/yyyy.
db.CreateFunction("f103", (string? v) => v is null ? null : $"{v[8..10]}/{v[5..7]}/{v[..4]}");

int puerto = args.Length > 0 ? int.Parse(args[0]) : 1433;
foreach (var guion in args.Skip(1))
	foreach (var lote in Regex.Split(File.ReadAllText(guion), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
		Lote(lote, new(), new BinaryWriter(Stream.Null));
var escucha = new TcpListener(IPAddress.Loopback, puerto);
escucha.Start();
Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{puerto}");
while (true)
{
	var cliente = escucha.AcceptTcpClient();
	new Thread(() => Atender(cliente.GetStream())).Start();
}

// CAST(x AS DATETIME) - dias, in the sortable form. SQL Server reads '' as 1900-01-01.
string? Fecha(object? v, double dias)
{
	if (v is null or DBNull) return null;
	string s = v.ToString()!.Trim();
	return DateTime.ParseExact(s == "" ? "19000101" : s, formatos, CultureInfo.InvariantCulture, DateTimeStyles.None)
		.AddDays(-dias).ToString("yyyy-MM-dd HH:mm:ss");
}

void Atender(NetworkStream red)
{
	try
	{
		while (true)
		{
			// A message is one or more packets; the last one has the EOM bit in its status.
			var mensaje = new MemoryStream();
			byte[] cabecera;
			do
			{
				cabecera = Leer(red, 8);
				mensaje.Write(Leer(red, (cabecera[2] << 8 | cabecera[3]) - 8));
			} while ((cabecera[1] & 1) == 0);
			var salida = new MemoryStream();
			var w = new BinaryWriter(salida, Encoding.Unicode);
			lock (db)
				try
				{
					Responder(cabecera[0], mensaje.ToArray(), w);
				}
				catch (Exception e)
				{
					// ERROR: number, state, class 16, message, server, procedure, line
					var m = Encoding.Unicode.GetBytes(e.Message);
					w.Write((byte)0xAA);
					w.Write((ushort)(14 + m.Length));
					w.Write(50000);
					w.Write(new byte[] { 1, 16 });
					w.Write((ushort)(m.Length / 2));
					w.Write(m);
					w.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
					Hecho(w, 2, 0);
				}
			var datos = salida.ToArray();
			for (int i = 0, n = 1; ; i += 4088, n++)
			{
				int largo = Math.Min(4088, datos.Length - i);
				red.Write(new byte[] { 4, (byte)(i + largo == datos.Length ? 1 : 0), (byte)((largo + 8) >> 8), (byte)(largo + 8), 0, 0, (byte)n, 0 });
				red.Write(datos, i, largo);
				if (i + largo == datos.Length) break;
			}
		}
	}
	catch (EndOfStreamException) { }
	catch (IOException) { }
}

static byte[] Leer(Stream s, int n)
{
	var b = new byte[n];
	s.ReadExactly(b);
	return b;
}

void Responder(byte tipo, byte[] d, BinaryWriter w)
{
	int p = tipo is 1 or 3 or 14 ? BitConverter.ToInt32(d) : 0;   // ALL_HEADERS
	switch (tipo)
	{
		case 0x12:   // PRELOGIN: version 15.0, encryption not supported
			w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2 });
			break;
		case 0x10:   // LOGIN7
			Cambio(w, 1, Texto("ZalroRex"), Texto("master"));
			Cambio(w, 7, [5, .. colacion], [0]);
			w.Write((byte)0xAD);
			w.Write((ushort)16);
			w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
			w.Write(Texto("SQL"));
			w.Write(new byte[] { 15, 0, 7, 0xD0 });
			break;
		case 14:   // transaction manager: 5 begin, 7 commit, 8 rollback
			int pedido = BitConverter.ToUInt16(d, p);
			Sqlite(pedido == 5 ? "BEGIN" : pedido == 7 ? "COMMIT" : "ROLLBACK", new()).ExecuteNonQuery();
			byte[] descriptor = [8, 1, 0, 0, 0, 0, 0, 0, 0];
			Cambio(w, (byte)(pedido == 5 ? 8 : pedido == 7 ? 9 : 10), pedido == 5 ? descriptor : [0], pedido == 5 ? [0] : descriptor);
			break;
		case 1:   // SQL batch
			Lote(Encoding.Unicode.GetString(d, p, d.Length - p), new(), w);
			break;
		case 3:   // RPC: sp_executesql (id 10) with the statement, the declarations, then the values
			p += d[p] == 0xFF ? 6 : 4 + 2 * BitConverter.ToUInt16(d, p);
			var valores = new List<(string, object?)>();
			while (p < d.Length)
			{
				string nombre = Encoding.Unicode.GetString(d, p + 1, 2 * d[p]);
				p += 2 + 2 * d[p];
				valores.Add((nombre, Valor(d, ref p)));
			}
			Lote((string)valores[0].Item2!, valores.Skip(2).ToDictionary(v => v.Item1, v => v.Item2), w);
			break;
	}
	if (tipo != 0x12) Hecho(w, 0, 0);   // the final DONE of every answer but PRELOGIN's
}

// One parameter value of an RPC: its TYPE_INFO, then the value.
static object? Valor(byte[] d, ref int p)
{
	byte tipo = d[p], escala = d[p + 3];
	if (tipo == 0xE7)   // nvarchar: max length and collation, then the length in bytes (0xFFFF is NULL)
	{
		int largo = BitConverter.ToUInt16(d, p + 8);
		p += 10;
		if (largo == 0xFFFF) return null;
		p += largo;
		return Encoding.Unicode.GetString(d, p - largo, largo);
	}
	// intn and floatn: max length; decimaln and numericn: max length, precision, scale. Then the length (0 is NULL).
	p += tipo is 0x6A or 0x6C ? 4 : 2;
	int n = d[p], i = p + 1;
	p += 1 + n;
	if (n == 0) return null;
	return tipo switch
	{
		0x26 => n switch { 1 => d[i], 2 => BitConverter.ToInt16(d, i), 4 => BitConverter.ToInt32(d, i), _ => BitConverter.ToInt64(d, i) },
		0x6D => n == 4 ? BitConverter.ToSingle(d, i) : BitConverter.ToDouble(d, i),
		0x6A or 0x6C => (d[i] == 0 ? -1 : 1) * (double)new BigInteger(d.AsSpan(i + 1, n - 1), true) / Math.Pow(10, escala),
		_ => throw new NotSupportedException($"TDS type 0x{tipo:X2}"),
	};
}

void Lote(string sql, Dictionary<string, object?> variables, BinaryWriter w)
{
	var f = Regex.Match(sql, @"^\s*CREATE\s+FUNCTION\s+(?:dbo\.)?(\w+)\s*\((.*?)\)\s*RETURNS.*?\bRETURN\b(.*)\bEND\s*$", I);
	if (!f.Success)
	{
		foreach (var sentencia in Sentencias(sql))
			Sentencia(sentencia, variables, w);
		return;
	}
	var nombres = Regex.Matches(f.Groups[2].Value, @"@\w+").Select(m => m.Value).ToArray();
	string cuerpo = "SELECT " + f.Groups[3].Value;
	db.CreateFunction(f.Groups[1].Value, (object?[] a) => Sqlite(cuerpo, nombres.Zip(a).ToDictionary(x => x.First, x => x.Second)).ExecuteScalar());
}

// A batch's statements, which T-SQL need not end with semicolons: a new one starts at each of
// these words outside parentheses, but for the SELECT of INSERT ... SELECT and UPDATE's SET.
IEnumerable<string> Sentencias(string sql)
{
	var t = Regex.Matches(sql, @"'(?:[^']|'')*'|\[[^\]]*\]|[@\w.]+|--.*|\S");
	for (int i = 0, inicio = 0, nivel = 0; i <= t.Count; i++)
	{
		string palabra = i < t.Count ? t[i].Value.ToUpperInvariant() : "";
		nivel += palabra == "(" ? 1 : palabra == ")" ? -1 : 0;
		if (i == t.Count || nivel == 0 && i > inicio && Regex.IsMatch(palabra, "^(DELETE|INSERT|UPDATE|DECLARE|CREATE|DROP|BULK|SELECT|SET)$")
			&& !(palabra == "SELECT" && t[inicio].Value.ToUpperInvariant() == "INSERT")
			&& !(palabra == "INSERT" && t[i - 1].Value.ToUpperInvariant() == "BULK")
			&& !(palabra == "SET" && (i + 1 == t.Count || !t[i + 1].Value.StartsWith('@'))))
		{
			if (i > inicio) yield return sql[t[inicio].Index..(i < t.Count ? t[i].Index : sql.Length)];
			inicio = i;
		}
	}
}

void Sentencia(string s, Dictionary<string, object?> variables, BinaryWriter w)
{
	Match m;
	if ((m = Regex.Match(s, @"^DECLARE\s+(@\w+)", I)).Success)
		variables[m.Groups[1].Value] = null;
	else if ((m = Regex.Match(s, @"^SET\s+(@\w+)\s*=(.*)", I)).Success)
		variables[m.Groups[1].Value] = Sqlite("SELECT " + m.Groups[2].Value, variables).ExecuteScalar();
	else if ((m = Regex.Match(s, @"^BULK\s+INSERT\s+(\S+)\s+FROM\s+'((?:[^']|'')*)'", I)).Success)
		Hecho(w, 0x11, File.ReadAllLines(m.Groups[2].Value.Replace("''", "'")).Sum(linea =>
			Sqlite($"INSERT INTO {m.Groups[1].Value} VALUES (@linea)", new() { ["@linea"] = linea }).ExecuteNonQuery()));
	else
	{
		using (var r = Sqlite(s, variables).ExecuteReader())
		{
			var filas = new List<object[]>();
			while (r.Read())
			{
				filas.Add(new object[r.FieldCount]);
				r.GetValues(filas[^1]);
			}
			if (r.FieldCount > 0)
				Filas(r, filas, w);
			Hecho(w, 0x11, r.FieldCount > 0 ? filas.Count : Math.Max(0, r.RecordsAffected));
		}
		// A DATETIME column gets what is stored in it as a datetime.
		if ((m = Regex.Match(s, @"^CREATE\s+TABLE\s+([\w.]+)", I)).Success)
			foreach (Match c in Regex.Matches(s, @"(\w+)\s+DATETIME\b", I))
				Sqlite($"CREATE TRIGGER {m.Groups[1].Value}_{c.Groups[1].Value} AFTER INSERT ON {m.Groups[1].Value} BEGIN " +
					$"UPDATE {m.Groups[1].Value} SET {c.Groups[1].Value} = dt({c.Groups[1].Value}, 0) WHERE rowid = NEW.rowid; END", new()).ExecuteNonQuery();
	}
}

// T-SQL to SQLite, for what this project sends.
SqliteCommand Sqlite(string sql, Dictionary<string, object?> variables)
{
	sql = Regex.Replace(sql, @"\bdbo\.", "", I);
	sql = Regex.Replace(sql, @"\bISNULL\(", "IFNULL(", I);
	sql = Regex.Replace(sql, @"\bGETDATE\(\)", "datetime('now', 'localtime')", I);
	sql = Regex.Replace(sql, @"\bDELETE\s+(?!FROM\b)", "DELETE FROM ", I);
	sql = Regex.Replace(sql, @"\bCAST\((" + Balanceado + @")\s+AS\s+DATETIME\s*\)(?:\s*-\s*(\d+))?",
		m => $"dt({m.Groups[1].Value}, {(m.Groups[2].Success ? m.Groups[2].Value : "0")})", I);
	sql = Regex.Replace(sql, @"\bCONVERT\(\s*VARCHAR\(10\)\s*,(" + Balanceado + @"),\s*103\s*\)", "f103($1)", I);
	var comando = db.CreateCommand();
	comando.CommandText = sql;
	foreach (var v in variables)
		comando.Parameters.AddWithValue(v.Key, v.Value ?? DBNull.Value);
	return comando;
}

// COLMETADATA and ROWs: a column of whole numbers goes as bigint, of numbers as float, else nvarchar.
void Filas(SqliteDataReader r, List<object[]> filas, BinaryWriter w)
{
	var tipos = new byte[r.FieldCount];
	w.Write((byte)0x81);
	w.Write((ushort)r.FieldCount);
	for (int i = 0; i < r.FieldCount; i++)
	{
		var valores = filas.Select(f => f[i]).Where(v => v is not DBNull).ToList();
		tipos[i] = valores.Count == 0 ? (byte)0xE7 : valores.All(v => v is long) ? (byte)0x26 : valores.All(v => v is long or double) ? (byte)0x6D : (byte)0xE7;
		w.Write(0);
		w.Write((ushort)1);
		w.Write(tipos[i]);
		if (tipos[i] == 0xE7)
		{
			w.Write((ushort)8000);
			w.Write(colacion);
		}
		else
			w.Write((byte)8);
		w.Write(Texto(r.GetName(i) is var nombre && nombre.Length > 128 ? nombre[..128] : nombre));   // a sysname
	}
	foreach (var fila in filas)
	{
		w.Write((byte)0xD1);
		for (int i = 0; i < fila.Length; i++)
			if (tipos[i] == 0xE7 && fila[i] is DBNull)
				w.Write((ushort)0xFFFF);
			else if (tipos[i] == 0xE7)
			{
				var b = Encoding.Unicode.GetBytes(Convert.ToString(fila[i], CultureInfo.InvariantCulture)!);
				w.Write((ushort)b.Length);
				w.Write(b);
			}
			else if (fila[i] is DBNull)
				w.Write((byte)0);
			else
			{
				w.Write((byte)8);
				if (tipos[i] == 0x26) w.Write((long)fila[i]); else w.Write(Convert.ToDouble(fila[i]));
			}
	}
}

// B_VARCHAR: length in characters, then UTF-16.
static byte[] Texto(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

static void Cambio(BinaryWriter w, byte tipo, byte[] nuevo, byte[] viejo)
{
	w.Write((byte)0xE3);
	w.Write((ushort)(1 + nuevo.Length + viejo.Length));
	w.Write(tipo);
	w.Write(nuevo);
	w.Write(viejo);
}

static void Hecho(BinaryWriter w, ushort estado, long filas)
{
	w.Write((byte)0xFD);
	w.Write(estado);
	w.Write((ushort)0);
	w.Write(filas);
}
