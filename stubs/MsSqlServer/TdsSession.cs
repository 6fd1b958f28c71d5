// Stand-in for SQL Server: one client connection. It speaks TDS 7.4 (prelogin without
// encryption, SQL login, MARS, batches, sp_executesql, transactions, attention, bulk load,
// reset of pooled connections) and runs what is asked on its own PostgreSQL connection.
using System.Collections.Concurrent;
using System.Data;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace MsSqlServer
{
	public class TdsSession
	{
		class Sid
		{
			public uint LastSeq, SendSeq;				// last client DATA seq, our own seq
			public MemoryStream Message = new MemoryStream();
			public int Type, Status;					// of the message's first packet
		}

		readonly TcpClient m_client;
		readonly NetworkStream m_stream;
		readonly BlockingCollection<Action> m_work = new BlockingCollection<Action>();
		readonly ConcurrentDictionary<int, Sid> m_sids = new ConcurrentDictionary<int, Sid>();
		bool m_mars, m_marsRequested;
		int m_packetSize = 4096;
		string m_user, m_password, m_loginDb, m_db;
		NpgsqlConnection m_pg;
		NpgsqlTransaction m_tx;
		long m_txId;
		string m_bulkTable;								// target of the last insert bulk
		volatile NpgsqlCommand m_current;				// the running statement
		volatile bool m_attention;

		public TdsSession(TcpClient client)
		{
			m_client = client;
			m_stream = client.GetStream();
		}

		public void Run()
		{
			new Thread(() =>
			{
				foreach (Action action in m_work.GetConsumingEnumerable())
				{
					try
					{
						action();
					}
					catch (Exception)
					{
						m_client.Close();
					}
				}
			}) { IsBackground = true }.Start();
			try
			{
				while (true)
				{
					if (m_mars == false)
					{
						byte[] header = ReadExact(8);
						OnPacket(-1, Concat(header, ReadExact((header[2] << 8 | header[3]) - 8)));
						continue;
					}
					byte[] smp = ReadExact(16);
					int sid = BitConverter.ToUInt16(smp, 2);
					byte[] payload = ReadExact(BitConverter.ToInt32(smp, 4) - 16);
					switch (smp[1])
					{
						case 1: m_sids[sid] = new Sid(); break;
						case 4: m_sids.TryRemove(sid, out _); break;
						case 8:
							m_sids[sid].LastSeq = BitConverter.ToUInt32(smp, 8);
							OnPacket(sid, payload);
							break;
					}
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				Cancel();
				m_client.Close();
				m_work.Add(() => m_pg?.Dispose());
				m_work.CompleteAdding();
			}
		}

		/// <summary>
		/// Cancel the running statement, if any.
		/// </summary>
		void Cancel()
		{
			try
			{
				m_current?.Cancel();
			}
			catch (Exception)
			{
			}
		}

		byte[] ReadExact(int n)
		{
			byte[] buf = new byte[n];
			m_stream.ReadExactly(buf);
			return buf;
		}

		static byte[] Concat(byte[] a, byte[] b) => a.Concat(b).ToArray();

		void OnPacket(int sid, byte[] packet)
		{
			Sid s = m_sids.GetOrAdd(sid, _ => new Sid());
			if (s.Message.Length == 0)
			{
				s.Type = packet[0];
				s.Status = packet[1];
			}
			s.Message.Write(packet, 8, packet.Length - 8);
			if ((packet[1] & 0x01) == 0)
			{
				Frame(sid, 2, Array.Empty<byte>());		// ACK: more of the message may come
				return;
			}
			byte[] body = s.Message.ToArray();
			s.Message = new MemoryStream();
			if ((s.Status & 0x02) != 0)
			{
				return;									// abandoned by the client
			}
			switch (s.Type)
			{
				case 0x12: PreLogin(body); break;
				case 0x10: Login(body); break;
				case 0x06:
					m_attention = true;
					Cancel();
					m_work.Add(() =>
					{
						m_attention = false;
						TdsWriter o = new TdsWriter();
						o.Done(0xFD, 0x20, 0, 0);
						Send(sid, o);
					});
					break;
				default:
					int type = s.Type, status = s.Status;
					m_work.Add(() => Execute(sid, type, status, body));
					break;
			}
		}

		/// <summary>
		/// Send a message in packets of the packet size, each in an SMP DATA frame under MARS.
		/// </summary>
		void Send(int sid, TdsWriter message)
		{
			byte[] msg = message.ToArray();
			int off = 0;
			byte id = 1;
			do
			{
				int n = Math.Min(m_packetSize - 8, msg.Length - off);
				byte[] pkt = new byte[n + 8];
				pkt[0] = 0x04;
				pkt[1] = (byte)(off + n == msg.Length ? 1 : 0);
				pkt[2] = (byte)((n + 8) >> 8);
				pkt[3] = (byte)(n + 8);
				pkt[6] = id++;
				Array.Copy(msg, off, pkt, 8, n);
				Frame(sid, 8, pkt);
				off += n;
			} while (off < msg.Length);
		}

		void Frame(int sid, int flags, byte[] payload)
		{
			lock (m_stream)
			{
				if (m_mars == false || sid < 0)
				{
					if (flags == 8)
					{
						m_stream.Write(payload);
					}
					return;
				}
				Sid s = m_sids[sid];
				TdsWriter w = new TdsWriter();
				w.U8(0x53);
				w.U8(flags);
				w.U16(sid);
				w.U32(16 + payload.Length);
				w.U32(flags == 8 ? ++s.SendSeq : s.SendSeq);
				w.U32(s.LastSeq + 4);
				w.Bytes(payload);
				m_stream.Write(w.ToArray());
			}
		}

		void PreLogin(byte[] body)
		{
			for (int i = 0; body[i] != 0xFF; i += 5)
			{
				if (body[i] == 4)
				{
					m_marsRequested = body[(body[i + 1] << 8) | body[i + 2]] == 1;
				}
			}
			byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { (byte)(m_marsRequested ? 1 : 0) } };
			TdsWriter o = new TdsWriter();
			int offset = options.Length * 5 + 1;
			for (int i = 0; i < options.Length; ++i)
			{
				o.Bytes(new byte[] { (byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)options[i].Length });
				offset += options[i].Length;
			}
			o.U8(0xFF);
			foreach (byte[] option in options)
			{
				o.Bytes(option);
			}
			Send(-1, o);
		}

		void Login(byte[] body)
		{
			string Field(int at) => Encoding.Unicode.GetString(body, BitConverter.ToUInt16(body, at), 2 * BitConverter.ToUInt16(body, at + 2));
			byte[] pwd = body.AsSpan(BitConverter.ToUInt16(body, 44), 2 * BitConverter.ToUInt16(body, 46)).ToArray();
			for (int i = 0; i < pwd.Length; ++i)
			{
				int b = pwd[i] ^ 0xA5;
				pwd[i] = (byte)((b << 4) | (b >> 4));
			}
			m_user = Field(40);
			m_password = Encoding.Unicode.GetString(pwd);
			m_loginDb = m_db = Field(68).Length > 0 ? Field(68) : "master";
			TdsWriter o = new TdsWriter();
			try
			{
				// The login name and password are checked only by PostgreSQL when this connection
				// opens, not against SQL Server logins.
				m_pg = Open(m_db);
			}
			catch (Exception e)
			{
				bool noDb = (e as PostgresException)?.SqlState == "3D000";
				o.Error(noDb ? 4060 : 18456, noDb ? 11 : 14, noDb ? $"Cannot open database \"{m_db}\" requested by the login. The login failed." : $"Login failed for user '{m_user}'.");
				o.Done(0xFD, 0x02, 0, 0);
				Send(-1, o);
				m_client.Close();
				return;
			}
			int packetSize = BitConverter.ToInt32(body, 8);
			o.EnvChange(1, m_db, "master");
			o.EnvChange(7, TdsWriter.Collation, new byte[0]);
			o.EnvChange(4, packetSize.ToString(), "4096");
			o.Token(0xAD, w => { w.U8(1); w.Bytes(new byte[] { 0x74, 0, 0, 4 }); w.BVar("Microsoft SQL Server"); w.Bytes(new byte[] { 15, 0, 0x07, 0xD0 }); });
			o.Done(0xFD, 0, 0, 0);
			Send(-1, o);
			m_packetSize = packetSize;
			m_mars = m_marsRequested;
		}

		/// <summary>
		/// A PostgreSQL connection to a database (master is postgres) as the login's role.
		/// </summary>
		NpgsqlConnection Open(string db)
		{
			NpgsqlConnectionStringBuilder b = new NpgsqlConnectionStringBuilder(Program.PgServer)
			{
				Username = m_user, Password = m_password, Pooling = false, SearchPath = "dbo,public", CommandTimeout = 0,
				Database = string.Equals(db, "master", StringComparison.OrdinalIgnoreCase) ? "postgres" : db,
			};
			NpgsqlConnection conn = new NpgsqlConnection(b.ConnectionString);
			conn.Open();
			return conn;
		}

		void Execute(int sid, int type, int status, byte[] body)
		{
			TdsWriter o = new TdsWriter();
			try
			{
				if ((status & 0x08) != 0)
				{
					Reset();
				}
				TdsReader r = new TdsReader(body);
				if (type != 0x07)
				{
					r.SkipHeaders();
				}
				switch (type)
				{
					case 0x01: Batch(o, Encoding.Unicode.GetString(body, r.Pos, body.Length - r.Pos)); break;
					case 0x03: Rpc(o, r); break;
					case 0x0E: TransactionRequest(o, r); break;
					case 0x07: BulkLoad(o, r); break;
				}
			}
			catch (Exception e)
			{
				// Every failure here becomes error 50000 with the exception's text, unlike SQL
				// Server, which raises the error number that fits the failure.
				o.Error(50000, 16, e.Message);
				o.Done(0xFD, 0x02, 0, 0);
			}
			bool broken = m_pg == null || m_pg.State != ConnectionState.Open;
			if (broken)
			{
				o.Error(50000, 20, "The connection to the database has been closed.");
			}
			try
			{
				Send(sid, o);
			}
			catch (Exception)
			{
				broken = true;
			}
			if (broken)
			{
				m_client.Close();
			}
		}

		/// <summary>
		/// Reset of a pooled connection: back to the login database, open transaction ended.
		/// </summary>
		void Reset()
		{
			m_tx?.Rollback();
			m_tx = null;
			if (m_db != m_loginDb)
			{
				m_pg.Dispose();
				m_pg = Open(m_loginDb);
				m_db = m_loginDb;
			}
			else
			{
				new NpgsqlCommand("discard all", m_pg).ExecuteNonQuery();
			}
		}

		void Batch(TdsWriter o, string text)
		{
			Match m;
			if ((m = Translator.Use.Match(text)).Success)
			{
				string db = m.Groups[1].Value.Replace("]]", "]");
				try
				{
					NpgsqlConnection conn = Open(db);
					m_tx = null;
					m_pg.Dispose();
					m_pg = conn;
					o.EnvChange(1, db, m_db);
					m_db = db;
					o.Done(0xFD, 0, 0, 0);
				}
				catch (PostgresException)
				{
					o.Error(911, 16, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
					o.Done(0xFD, 0x02, 0, 0);
				}
			}
			else if ((m = Translator.Attach.Match(text)).Success)
			{
				// The file is where PostgreSQL keeps a database: attach copies that database.
				NpgsqlCommand find = new NpgsqlCommand("select datname::text from pg_database where current_setting('data_directory') || '/base/' || oid = @f", m_pg);
				find.Parameters.AddWithValue("f", m.Groups[2].Value.Replace("''", "'"));
				string source = find.ExecuteScalar() as string;
				if (source == null)
				{
					o.Error(5120, 16, $"Unable to open the physical file \"{m.Groups[2].Value}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
					o.Done(0xFD, 0x02, 0, 0);
					return;
				}
				string name = m.Groups[1].Value.Replace("''", "'");
				Finish(o, 0xFD, Run(o, $"create database \"{name.Replace("\"", "\"\"")}\" template \"{source.Replace("\"", "\"\"")}\"", null, 0xFD));
			}
			else if ((m = Translator.BulkMetadata.Match(text)).Success)
			{
				// What SqlBulkCopy asks first: the destination's columns and their collations.
				string tab = Translator.Requote(m.Groups[1].Value.Replace("''", "'"));
				RunAll(o, new List<string>
				{
					"select (now() <> statement_timestamp())::int as trancount",
					$"select * from {tab} where false",
					$"select attnum, attname::text as name, atttypid::int as system_type_id, null::text as collation_name from pg_attribute "
						+ $"where attrelid = '{tab.Replace("'", "''")}'::regclass and attnum > 0 and not attisdropped order by attnum",
					"select ''::varchar(128) as name, ''::varchar(128) as alias where false",
				}, null, 0xFD);
			}
			else if ((m = Translator.InsertBulk.Match(text)).Success)
			{
				m_bulkTable = Translator.Requote(m.Groups[1].Value);
				o.Done(0xFD, 0, 0, 0);
			}
			else
			{
				RunAll(o, Translator.ToPg(text, m_db), null, 0xFD);
			}
		}

		void Rpc(TdsWriter o, TdsReader r)
		{
			int nameLen = r.U16();
			string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Chars(nameLen);
			r.U16();
			List<NpgsqlParameter> ps = new List<NpgsqlParameter>();
			string stmt = null;
			for (int i = 0; r.More; ++i)
			{
				string name = r.BVar();
				r.U8();
				(int type, int len) ti = r.TypeInfo();
				object value = r.Value(ti);
				if (i == 0)
				{
					stmt = (string)value;
				}
				else if (i > 1)
				{
					// The second RPC parameter, the declaration string, is skipped; parameter
					// types come only from each value's TYPE_INFO, whereas SQL Server uses the
					// declarations.
					ps.Add(new NpgsqlParameter(name.TrimStart('@'), PgType(ti)) { Value = value ?? DBNull.Value });
				}
			}
			// Only sp_executesql runs: any other procedure name gets error 2812 without a lookup,
			// where SQL Server would execute a procedure that exists.
			if (string.Equals(proc, "sp_executesql", StringComparison.OrdinalIgnoreCase) == false)
			{
				o.Error(2812, 16, $"Could not find stored procedure '{proc}'.");
				o.Done(0xFE, 0x02, 0, 0);
				return;
			}
			RunAll(o, Translator.ToPg(stmt, m_db), ps, 0xFF);
		}

		static NpgsqlDbType PgType((int type, int len) ti)
		{
			switch (ti.type)
			{
				case 0x26: return ti.len == 8 ? NpgsqlDbType.Bigint : ti.len == 4 ? NpgsqlDbType.Integer : NpgsqlDbType.Smallint;
				case 0x68: return NpgsqlDbType.Boolean;
				case 0x6D: return ti.len == 4 ? NpgsqlDbType.Real : NpgsqlDbType.Double;
				case 0x24: return NpgsqlDbType.Uuid;
				case 0xA5: case 0xAD: return NpgsqlDbType.Bytea;
				default: return NpgsqlDbType.Unknown;		// strings: PostgreSQL takes the type from where they go
			}
		}

		void TransactionRequest(TdsWriter o, TdsReader r)
		{
			byte[] id = BitConverter.GetBytes(m_txId);
			// Only begin (5), commit (7) and rollback (8) change state; a save request or any
			// other type is answered with a plain DONE and does nothing, unlike SQL Server.
			switch (r.U16())
			{
				case 5:
					IsolationLevel[] levels = { IsolationLevel.ReadCommitted, IsolationLevel.ReadUncommitted, IsolationLevel.ReadCommitted,
						IsolationLevel.RepeatableRead, IsolationLevel.Serializable, IsolationLevel.Snapshot };
					m_tx = m_pg.BeginTransaction(levels[r.U8() % levels.Length]);
					o.EnvChange(8, BitConverter.GetBytes(++m_txId), new byte[0]);
					break;
				case 7:
					m_tx?.Commit();
					m_tx = null;
					o.EnvChange(9, new byte[0], id);
					break;
				case 8:
					m_tx?.Rollback();
					m_tx = null;
					o.EnvChange(10, new byte[0], id);
					break;
			}
			o.Done(0xFD, 0, 0, 0);
		}

		/// <summary>
		/// The rows of a bulk load, inserted into the table of the last insert bulk.
		/// </summary>
		void BulkLoad(TdsWriter o, TdsReader r)
		{
			r.U8();
			List<(string name, (int type, int len) ti)> cols = new List<(string, (int, int))>();
			for (int n = r.U16(); n > 0; --n)
			{
				r.U32();
				r.U16();
				(int type, int len) ti = r.TypeInfo();
				cols.Add((r.BVar(), ti));
			}
			List<object[]> rows = new List<object[]>();
			while (r.U8() == 0xD1)
			{
				rows.Add(cols.Select(c => r.Value(c.ti)).ToArray());
			}
			string sql = $"insert into {m_bulkTable} ({string.Join(",", cols.Select(c => "\"" + c.name.Replace("\"", "\"\"") + "\""))}) "
				+ $"values ({string.Join(",", cols.Select((c, i) => "@p" + i))})";
			bool ok = Guarded(o, 0xFD, sql, cmd =>
			{
				for (int i = 0; i < cols.Count; ++i)
				{
					cmd.Parameters.Add(new NpgsqlParameter("p" + i, PgType(cols[i].ti)));
				}
				foreach (object[] row in rows)
				{
					for (int i = 0; i < cols.Count; ++i)
					{
						cmd.Parameters[i].Value = row[i] ?? DBNull.Value;
					}
					cmd.ExecuteNonQuery();
				}
				o.Done(0xFD, 0x10, 0, rows.Count);
			});
			if (ok == false)
			{
				o.Done(0xFD, 0x02, 0, 0);
			}
		}

		void RunAll(TdsWriter o, List<string> stmts, List<NpgsqlParameter> ps, int token)
		{
			bool ok = true;
			foreach (string sql in stmts)
			{
				if ((ok = Run(o, sql, ps, token)) == false)
				{
					break;
				}
			}
			Finish(o, token, ok);
		}

		static void Finish(TdsWriter o, int token, bool ok)
		{
			if (token == 0xFF)
			{
				o.U8(0x79);						// RETURNSTATUS
				o.U32(ok ? 0 : 1);
			}
			o.Done(token == 0xFF ? 0xFE : 0xFD, ok ? 0 : 0x02, 0, 0);
		}

		/// <summary>
		/// Run one statement and write its result set or row count.
		/// </summary>
		bool Run(TdsWriter o, string sql, List<NpgsqlParameter> ps, int token)
		{
			return Guarded(o, token, sql, cmd =>
			{
				foreach (NpgsqlParameter p in ps ?? new List<NpgsqlParameter>())
				{
					if (Regex.IsMatch(sql, "@" + Regex.Escape(p.ParameterName) + @"\b"))
					{
						cmd.Parameters.Add(p.Clone());
					}
				}
				List<Col> cols = null;
				List<object[]> rows = new List<object[]>();
				int affected;
				System.Collections.ObjectModel.ReadOnlyCollection<Npgsql.Schema.NpgsqlDbColumn> schema;
				using (NpgsqlDataReader rd = cmd.ExecuteReader())
				{
					schema = rd.GetColumnSchema();
					if (rd.FieldCount > 0)
					{
						cols = Enumerable.Range(0, rd.FieldCount).Select(i => ToCol(rd.GetName(i), rd.GetFieldType(i), schema[i].ColumnSize)).ToList();
						while (rd.Read())
						{
							object[] values = new object[rd.FieldCount];
							rd.GetValues(values);
							rows.Add(values);
						}
					}
					affected = rd.RecordsAffected;
				}
				if (cols == null)
				{
					int curcmd = Regex.Match(sql, @"^\s*(\w+)").Groups[1].Value.ToLowerInvariant() switch { "insert" => 0xC3, "update" => 0xC5, "delete" => 0xC4, _ => 0 };
					o.Done(token, curcmd != 0 && affected >= 0 ? 0x11 : 0x01, curcmd, Math.Max(affected, 0));
					return;
				}
				for (int i = 0; i < cols.Count; ++i)
				{
					// A tinyint column comes back as its smallint base type.
					if (cols[i].Len == 2 && schema[i].TableOID != 0)
					{
						NpgsqlCommand domain = new NpgsqlCommand("select atttypid = 'tinyint'::regtype from pg_attribute where attrelid = @t and attnum = @n", m_pg, m_tx);
						domain.Parameters.AddWithValue("t", NpgsqlDbType.Oid, schema[i].TableOID);
						domain.Parameters.AddWithValue("n", NpgsqlDbType.Smallint, schema[i].ColumnAttributeNumber);
						if (domain.ExecuteScalar() is true)
						{
							cols[i] = cols[i] with { Len = 1 };
						}
					}
				}
				o.ColMetadata(cols);
				foreach (object[] row in rows)
				{
					o.Row(cols, row);
				}
				o.Done(token, 0x11, 0xC1, rows.Count);
			});
		}

		static Col ToCol(string name, Type t, int? size)
		{
			if (t == typeof(bool)) return new Col(name, 0x68, 1);
			if (t == typeof(short)) return new Col(name, 0x26, 2);
			if (t == typeof(int)) return new Col(name, 0x26, 4);
			if (t == typeof(long) || t == typeof(uint)) return new Col(name, 0x26, 8);
			if (t == typeof(float)) return new Col(name, 0x6D, 4);
			// Decimal results are sent as an 8-byte float column rather than as the decimal type
			// SQL Server returns, so exact decimal values can lose precision.
			if (t == typeof(double) || t == typeof(decimal)) return new Col(name, 0x6D, 8);
			if (t == typeof(Guid)) return new Col(name, 0x24, 16);
			if (t == typeof(DateTime)) return new Col(name, 0x6F, 8);
			if (t == typeof(byte[])) return new Col(name, 0xA5, 0xFFFF);
			return new Col(name, 0xE7, size > 0 && size <= 4000 ? 2 * size.Value : 0xFFFF);
		}

		/// <summary>
		/// Run a statement under a savepoint when a transaction is open, so that an error undoes the
		/// statement alone, as in SQL Server; an error is written as a SQL Server error.
		/// </summary>
		bool Guarded(TdsWriter o, int token, string sql, Action<NpgsqlCommand> body)
		{
			using NpgsqlCommand cmd = new NpgsqlCommand(sql, m_pg, m_tx);
			try
			{
				m_tx?.Save("stmt");
				m_current = cmd;
				if (m_attention)
				{
					throw new OperationCanceledException("The statement was cancelled.");
				}
				body(cmd);
				m_tx?.Release("stmt");
				return true;
			}
			catch (Exception e)
			{
				if (m_tx != null && m_pg.State == ConnectionState.Open)
				{
					m_tx.Rollback("stmt");
				}
				Console.WriteLine("error: " + e.Message + " in: " + sql.Substring(0, Math.Min(sql.Length, 300)));
				// Errors from statements also use number 50000 and class 16, carrying PostgreSQL's
				// message text instead of SQL Server's own error numbers and wording.
				o.Error(50000, 16, (e as PostgresException)?.MessageText ?? e.Message);
				o.Done(token, 0x03, 0, 0);
				return false;
			}
			finally
			{
				m_current = null;
			}
		}
	}
}
