// Stands in for the SQL Server that holds the hotel system's database: answers the SqlClient over TDS on 127.0.0.1 and hands each statement to SQLite.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
	/// <summary>
	/// Listens in the caller's process. Each connection gets its own SQLite connection to the database
	/// file, which is attached once more as dbo. Only what the SqlClient needs: pre-login without
	/// encryption, login, SQL batches, sp_executesql calls, result sets, row counts and errors.
	/// </summary>
	public class TdsServer
	{
		static readonly Encoding U = Encoding.Unicode;
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		readonly List<TcpClient> clients = new List<TcpClient>();
		TcpListener listener;
		string file;

		public void Start(int port, string databaseFile)
		{
			file = databaseFile;
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						var c = listener.AcceptTcpClient();
						lock (clients) clients.Add(c);
						new Thread(() => Serve(c)) { IsBackground = true }.Start();
					}
				}
				catch (Exception) { }
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener?.Stop();
			lock (clients) { clients.ForEach(c => c.Close()); clients.Clear(); }
		}

		void Serve(TcpClient c)
		{
			SqliteConnection db = null;
			try
			{
				var s = c.GetStream();
				for (byte[] m; (m = Read(s, out byte type)) != null;)
				{
					var ms = new MemoryStream();
					var w = new BinaryWriter(ms, U);
					var r = new BinaryReader(new MemoryStream(m), U);
					try
					{
						if (type == 0x12) // pre-login: version 11.0, encryption not supported
							w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2 });
						else if (type == 0x10) // login: whoever logs in gets the database file
						{
							// Any login is accepted without reading its user name or password, and
							// it always gets the file given to Start, whatever database it names.
							// SQL Server checks the credentials and refuses a wrong login.
							db = new SqliteConnection("Data Source=" + file);
							db.Open();
							using (var a = new SqliteCommand("attach database @f as dbo", db))
							{
								a.Parameters.AddWithValue("@f", file);
								a.ExecuteNonQuery();
							}
							Token(w, 0xE3, b => { b.Write((byte)7); b.Write((byte)5); b.Write(Collation); b.Write((byte)0); });
							Token(w, 0xE3, b => { b.Write((byte)4); BVarChar(b, "4096"); BVarChar(b, "4096"); });
							Token(w, 0xAD, b => { b.Write((byte)1); b.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(b, "SqlServer"); b.Write(new byte[] { 11, 0, 0, 0 }); });
							Done(w, 0, 0, 0);
						}
						else if (type == 0x01) // SQL batch
						{
							int h = r.ReadInt32();
							Exec(w, db, U.GetString(m, h, m.Length - h), new Dictionary<string, object>());
						}
						else if (type == 0x03) // RPC: only sp_executesql (procedure 10)
						{
							r.BaseStream.Position = r.ReadInt32();
							// Only sp_executesql is run; a call to any other procedure gets an
							// error reply. SQL Server runs any stored procedure the caller may
							// execute.
							if (r.ReadUInt16() != 0xFFFF || r.ReadUInt16() != 10)
								throw new NotSupportedException("Only sp_executesql is served.");
							r.ReadUInt16();
							var ps = new List<KeyValuePair<string, object>>();
							while (r.BaseStream.Position < m.Length)
							{
								string name = U.GetString(r.ReadBytes(r.ReadByte() * 2));
								r.ReadByte();
								ps.Add(new KeyValuePair<string, object>(name, Param(r)));
							}
							Exec(w, db, (string)ps[0].Value, ps.Skip(2));
						}
						else if (type == 0x06) // attention
							Done(w, 0x20, 0, 0);
						else
							throw new NotSupportedException("TDS message " + type + " is not served.");
					}
					catch (Exception e)
					{
						ms.SetLength(0);
						string t = e.Message.Length > 2000 ? e.Message.Substring(0, 2000) : e.Message;
						// Every failure, whatever its cause, goes back as one error with the same
						// number and severity, with the message cut to 2000 characters. SQL Server
						// gives each error its own number and severity.
						Token(w, 0xAA, b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.Write((ushort)t.Length); b.Write(U.GetBytes(t)); BVarChar(b, "SqlServer"); BVarChar(b, ""); b.Write(1); });
						Done(w, 2, 0, 0);
					}
					Send(s, ms.ToArray());
				}
			}
			catch (Exception) { }
			finally
			{
				db?.Dispose();
				c.Close();
			}
		}

		/// <summary>
		/// Runs the statements on SQLite. The one translation: "delete X where" becomes "delete from X where".
		/// Dates go to SQLite as text "yyyy-MM-dd HH:mm:ss", decimals as reals, bits as 0/1.
		/// </summary>
		static void Exec(BinaryWriter w, SqliteConnection db, string sql, IEnumerable<KeyValuePair<string, object>> ps)
		{
			// Apart from this one rewrite, the statement reaches SQLite unchanged. So T-SQL that
			// SQLite does not understand fails here, although SQL Server would run it.
			using (var cmd = new SqliteCommand(Regex.Replace(sql, @"^\s*delete\s+(?!from\b)", "delete from ", RegexOptions.IgnoreCase), db))
			{
				foreach (var p in ps)
					cmd.Parameters.AddWithValue(p.Key, p.Value switch
					{
						null => DBNull.Value,
						DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFF", CultureInfo.InvariantCulture),
						decimal d => (double)d,
						bool b => b ? 1 : 0,
						_ => p.Value
					});
				using (var rd = cmd.ExecuteReader())
				{
					do
						if (rd.FieldCount > 0)
							Rows(w, rd);
					while (rd.NextResult());
					Done(w, (ushort)(rd.RecordsAffected < 0 ? 0 : 0x10), 0, Math.Max(rd.RecordsAffected, 0));
				}
			}
		}

		/// <summary>Column types: bit, int, bigint, float, decimal(38, scale of the declared type or 4), datetime, nvarchar(4000).</summary>
		static void Rows(BinaryWriter w, SqliteDataReader rd)
		{
			int n = rd.FieldCount;
			var kinds = new TypeCode[n];
			var scales = new byte[n];
			w.Write((byte)0x81);
			w.Write((ushort)n);
			for (int i = 0; i < n; i++)
			{
				var k = Type.GetTypeCode(rd.GetFieldType(i));
				kinds[i] = k = k == TypeCode.Byte || k == TypeCode.Int16 ? TypeCode.Int32 : k == TypeCode.Single ? TypeCode.Double : k;
				var sc = Regex.Match(rd.GetDataTypeName(i) ?? "", @",\s*(\d+)\s*\)");
				scales[i] = (byte)(sc.Success ? int.Parse(sc.Groups[1].Value) : 4);
				w.Write(0);
				w.Write((ushort)1);
				switch (k)
				{
					case TypeCode.Boolean: w.Write(new byte[] { 0x68, 1 }); break;
					case TypeCode.Int32: w.Write(new byte[] { 0x26, 4 }); break;
					case TypeCode.Int64: w.Write(new byte[] { 0x26, 8 }); break;
					case TypeCode.Double: w.Write(new byte[] { 0x6D, 8 }); break;
					case TypeCode.Decimal: w.Write(new byte[] { 0x6A, 17, 38, scales[i] }); break;
					case TypeCode.DateTime: w.Write(new byte[] { 0x6F, 8 }); break;
					// Text, and any type not matched above, is described as nvarchar(4000)
					// whatever the column was declared as. SQL Server reports each column's
					// declared type and length.
					default: w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); break;
				}
				BVarChar(w, rd.GetName(i));
			}
			long count = 0;
			for (; rd.Read(); count++)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < n; i++)
				{
					var v = rd.IsDBNull(i) ? null : rd.GetValue(i);
					var inv = CultureInfo.InvariantCulture;
					if (v == null)
						w.Write(kinds[i] == TypeCode.String || kinds[i] == TypeCode.Object ? new byte[] { 0xFF, 0xFF } : new byte[] { 0 });
					else
						switch (kinds[i])
						{
							case TypeCode.Boolean: w.Write((byte)1); w.Write(Convert.ToBoolean(v, inv)); break;
							case TypeCode.Int32: w.Write((byte)4); w.Write(Convert.ToInt32(v, inv)); break;
							case TypeCode.Int64: w.Write((byte)8); w.Write(Convert.ToInt64(v, inv)); break;
							case TypeCode.Double: w.Write((byte)8); w.Write(Convert.ToDouble(v, inv)); break;
							case TypeCode.Decimal:
								decimal d = Convert.ToDecimal(v, inv);
								var bits = decimal.GetBits(decimal.Truncate(Math.Abs(decimal.Round(d, scales[i])) * (decimal)Math.Pow(10, scales[i])));
								w.Write((byte)17);
								w.Write((byte)(d < 0 ? 0 : 1));
								w.Write(bits[0]); w.Write(bits[1]); w.Write(bits[2]); w.Write(0);
								break;
							case TypeCode.DateTime:
								var t = Convert.ToDateTime(v, inv);
								w.Write((byte)8);
								w.Write((t.Date - new DateTime(1900, 1, 1)).Days);
								w.Write((int)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
								break;
							default:
								var b = U.GetBytes(Convert.ToString(v, inv));
								w.Write((ushort)b.Length);
								w.Write(b);
								break;
						}
				}
			}
			Done(w, 0x11, 0xC1, count);
		}

		/// <summary>A parameter value of the types the callers send: int, bit, datetime, decimal, float, nvarchar.</summary>
		static object Param(BinaryReader r)
		{
			byte t = r.ReadByte();
			if (t == 0xE7 || t == 0xEF)
			{
				bool plp = r.ReadUInt16() == 0xFFFF;
				r.ReadBytes(5);
				if (!plp)
				{
					int len = r.ReadUInt16();
					return len == 0xFFFF ? null : U.GetString(r.ReadBytes(len));
				}
				if (r.ReadUInt64() == ulong.MaxValue)
					return null;
				var sb = new StringBuilder();
				for (int len; (len = r.ReadInt32()) != 0;)
					sb.Append(U.GetString(r.ReadBytes(len)));
				return sb.ToString();
			}
			r.ReadByte();
			byte scale = t == 0x6A || t == 0x6C ? r.ReadBytes(2)[1] : (byte)0;
			int n = r.ReadByte();
			if (n == 0)
				return null;
			switch (t)
			{
				case 0x26: return n == 1 ? r.ReadByte() : n == 2 ? r.ReadInt16() : n == 4 ? r.ReadInt32() : (object)r.ReadInt64();
				case 0x68: return r.ReadByte() != 0;
				case 0x6D: return n == 4 ? r.ReadSingle() : r.ReadDouble();
				case 0x6F: return n == 4 ? new DateTime(1900, 1, 1).AddDays(r.ReadUInt16()).AddMinutes(r.ReadUInt16())
						: new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(Math.Round(r.ReadUInt32() / 0.3));
				case 0x6A: case 0x6C:
					bool plus = r.ReadByte() == 1;
					var v = r.ReadBytes(n - 1).Concat(new byte[16]).ToArray();
					return new decimal(BitConverter.ToInt32(v, 0), BitConverter.ToInt32(v, 4), BitConverter.ToInt32(v, 8), !plus, scale);
			}
			throw new NotSupportedException("Parameter type " + t + " is not served.");
		}

		static void Token(BinaryWriter w, byte type, Action<BinaryWriter> body)
		{
			var ms = new MemoryStream();
			body(new BinaryWriter(ms, U));
			w.Write(type);
			w.Write((ushort)ms.Length);
			w.Write(ms.ToArray());
		}

		static void BVarChar(BinaryWriter w, string s)
		{
			w.Write((byte)s.Length);
			w.Write(U.GetBytes(s));
		}

		static void Done(BinaryWriter w, ushort status, ushort cmd, long count)
		{
			w.Write((byte)0xFD);
			w.Write(status);
			w.Write(cmd);
			w.Write(count);
		}

		/// <summary>One message of the client: its packets up to the one marked last.</summary>
		static byte[] Read(Stream s, out byte type)
		{
			var all = new MemoryStream();
			var h = new byte[8];
			do
			{
				type = 0;
				if (!Fill(s, h))
					return null;
				var p = new byte[(h[2] << 8 | h[3]) - 8];
				if (!Fill(s, p))
					return null;
				all.Write(p, 0, p.Length);
			}
			while ((h[1] & 1) == 0);
			type = h[0];
			return all.ToArray();
		}

		static bool Fill(Stream s, byte[] b)
		{
			for (int i = 0, n; i < b.Length; i += n)
				if ((n = s.Read(b, i, b.Length - i)) <= 0)
					return false;
			return true;
		}

		/// <summary>The reply in packets of at most 4096 bytes, the size the login announced.</summary>
		static void Send(Stream s, byte[] d)
		{
			byte id = 1;
			for (int o = 0; o < d.Length; o += 4088)
			{
				int n = Math.Min(4088, d.Length - o);
				var p = new byte[n + 8];
				p[0] = 4;
				p[1] = (byte)(o + n == d.Length ? 1 : 0);
				p[2] = (byte)((n + 8) >> 8);
				p[3] = (byte)(n + 8);
				p[6] = id++;
				Array.Copy(d, o, p, 8, n);
				s.Write(p, 0, p.Length);
			}
		}
	}
}
