// Stand-in for SQL Server: the TDS tokens and values that the stand-in writes and reads.
using System.Text;

namespace MsSqlServer
{
	/// <summary>A result column: TDS type (nullable forms only) and length (0xFFFF = max).</summary>
	public record Col(string Name, byte Type, int Len);

	/// <summary>Builds a response message.</summary>
	public class TdsWriter
	{
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };	// SQL_Latin1_General_CP1_CI_AS
		readonly MemoryStream m_buf = new MemoryStream();

		public byte[] ToArray() => m_buf.ToArray();
		public void U8(int v) => m_buf.WriteByte((byte)v);
		public void U16(int v) { U8(v); U8(v >> 8); }
		public void U32(long v) { U16((int)v); U16((int)(v >> 16)); }
		public void U64(long v) { U32(v); U32(v >> 32); }
		public void Bytes(byte[] b) => m_buf.Write(b);
		public void BVar(string s) { U8(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
		public void USVar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

		/// <summary>A token whose body follows a u16 length.</summary>
		public void Token(int token, Action<TdsWriter> body)
		{
			TdsWriter inner = new TdsWriter();
			body(inner);
			byte[] b = inner.ToArray();
			U8(token);
			U16(b.Length);
			Bytes(b);
		}

		public void Done(int token, int status, int curcmd, long rows) { U8(token); U16(status); U16(curcmd); U64(rows); }

		public void Error(int number, int cls, string msg) => Token(cls <= 10 ? 0xAB : 0xAA, w =>
		{
			// The server name is always MsSqlServer, the procedure name empty and the line number
			// 1, while SQL Server reports its own instance name and the line of the failing
			// statement.
			w.U32(number); w.U8(1); w.U8(cls); w.USVar(msg); w.BVar("MsSqlServer"); w.BVar(""); w.U32(1);
		});

		public void EnvChange(int type, string newValue, string oldValue) => Token(0xE3, w => { w.U8(type); w.BVar(newValue); w.BVar(oldValue); });

		public void EnvChange(int type, byte[] newValue, byte[] oldValue) => Token(0xE3, w =>
		{
			w.U8(type);
			foreach (byte[] v in new[] { newValue, oldValue })
			{
				w.U8(v.Length);
				w.Bytes(v);
			}
		});

		public void ColMetadata(IList<Col> cols)
		{
			U8(0x81);
			U16(cols.Count);
			foreach (Col c in cols)
			{
				U32(0);
				// Every column is flagged nullable with user type 0, unlike SQL Server, which
				// reports each column's own nullability.
				U16(1);					// nullable
				U8(c.Type);
				if (c.Type == 0xE7 || c.Type == 0xA5)
				{
					U16(c.Len);
					if (c.Type == 0xE7)
					{
						Bytes(Collation);
					}
				}
				else
				{
					U8(c.Len);
				}
				BVar(c.Name);
			}
		}

		public void Row(IList<Col> cols, object[] values)
		{
			U8(0xD1);
			for (int i = 0; i < cols.Count; ++i)
			{
				Value(cols[i], values[i]);
			}
		}

		void Value(Col c, object v)
		{
			if (v == null || v is DBNull)
			{
				if (c.Len == 0xFFFF) U64(-1);
				else if (c.Type == 0xE7 || c.Type == 0xA5) U16(0xFFFF);
				else U8(0);
				return;
			}
			byte[] b;
			switch (c.Type)
			{
				case 0x26: b = BitConverter.GetBytes(Convert.ToInt64(v)); Array.Resize(ref b, c.Len); break;
				case 0x68: b = new[] { (byte)(Convert.ToBoolean(v) ? 1 : 0) }; break;
				case 0x6D: b = c.Len == 4 ? BitConverter.GetBytes(Convert.ToSingle(v)) : BitConverter.GetBytes(Convert.ToDouble(v)); break;
				case 0x24: b = ((Guid)v).ToByteArray(); break;
				case 0x6F:
					DateTime d = Convert.ToDateTime(v);
					b = new byte[8];
					BitConverter.GetBytes((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays).CopyTo(b, 0);
					BitConverter.GetBytes((int)(d.TimeOfDay.Ticks * 3 / 100000)).CopyTo(b, 4);
					break;
				case 0xA5: b = (byte[])v; break;
				default: b = Encoding.Unicode.GetBytes(Convert.ToString(v)); break;
			}
			if (c.Len == 0xFFFF)
			{
				U64(b.Length);			// PLP: total, one chunk, terminator
				if (b.Length > 0)
				{
					U32(b.Length);
					Bytes(b);
				}
				U32(0);
			}
			else if (c.Type == 0xE7 || c.Type == 0xA5)
			{
				U16(b.Length);
				Bytes(b);
			}
			else
			{
				U8(b.Length);
				Bytes(b);
			}
		}
	}

	/// <summary>Reads a request message.</summary>
	public class TdsReader
	{
		public readonly byte[] Buf;
		public int Pos;

		public TdsReader(byte[] buf, int pos = 0) { Buf = buf; Pos = pos; }

		public bool More => Pos < Buf.Length;
		public int U8() => Buf[Pos++];
		public int U16() { int v = BitConverter.ToUInt16(Buf, Pos); Pos += 2; return v; }
		public long U32() { long v = BitConverter.ToUInt32(Buf, Pos); Pos += 4; return v; }
		public byte[] Bytes(int n) { byte[] b = Buf.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
		public string Chars(int n) => Encoding.Unicode.GetString(Bytes(2 * n));
		public string BVar() => Chars(U8());

		/// <summary>Skip ALL_HEADERS.</summary>
		public void SkipHeaders() { int start = Pos; Pos = start + (int)U32(); }

		/// <summary>TYPE_INFO as (type, length); length 0xFFFF is max (PLP).</summary>
		public (int type, int len) TypeInfo()
		{
			int type = U8();
			switch (type)
			{
				case 0xE7: { int len = U16(); Pos += 5; return (type, len); }
				case 0xA5: case 0xAD: return (type, U16());
				case 0x63: { int len = (int)U32(); Pos += 5; return (type, len); }
				default: return (type, U8());
			}
		}

		/// <summary>A value of the given TYPE_INFO, as the CLR value it holds (null for NULL).</summary>
		public object Value((int type, int len) ti)
		{
			long n;
			if (ti.len == 0xFFFF && ti.type != 0x63)
			{
				n = (long)U32() | ((long)U32() << 32);
				if (n == -1)
				{
					return null;
				}
				MemoryStream plp = new MemoryStream();
				for (int chunk = (int)U32(); chunk > 0; chunk = (int)U32())
				{
					plp.Write(Bytes(chunk));
				}
				return Decode(ti.type, plp.ToArray());
			}
			bool byteLen = ti.type != 0x63 && ti.type != 0xE7 && ti.type != 0xA5 && ti.type != 0xAD;
			n = ti.type == 0x63 ? (int)U32() : byteLen ? U8() : (short)U16();
			return n == -1 || (n == 0 && byteLen) ? null : Decode(ti.type, Bytes((int)n));
		}

		static object Decode(int type, byte[] b)
		{
			switch (type)
			{
				case 0x26: return b.Length == 1 ? (short)b[0] : b.Length == 2 ? BitConverter.ToInt16(b) : b.Length == 4 ? BitConverter.ToInt32(b) : (object)BitConverter.ToInt64(b);
				case 0x68: return b[0] != 0;
				case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b) : (object)BitConverter.ToDouble(b);
				case 0x24: return new Guid(b);
				case 0xA5: case 0xAD: return b;
				default: return Encoding.Unicode.GetString(b);
			}
		}
	}
}
