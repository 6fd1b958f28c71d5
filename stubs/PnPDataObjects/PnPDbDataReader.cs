// Stand-in for Plant 3D's PnPDataObjects library (the host): the reader that an engine hands
// out over its command's reader; closing or disposing it disposes the command too.
using System;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
	public class PnPDbDataReader : IDataReader
	{
		private readonly IDbCommand m_command;
		private readonly IDataReader m_reader;

		public PnPDbDataReader(IDbCommand command, IDataReader reader)
		{
			m_command = command;
			m_reader = reader;
		}

		public void Close() { m_reader.Close(); m_command.Dispose(); }
		public void Dispose() { Close(); }
		public int Depth => m_reader.Depth;
		public bool IsClosed => m_reader.IsClosed;
		public int RecordsAffected => m_reader.RecordsAffected;
		public DataTable GetSchemaTable() => m_reader.GetSchemaTable();
		public bool NextResult() => m_reader.NextResult();
		public bool Read() => m_reader.Read();
		public int FieldCount => m_reader.FieldCount;
		public object this[int i] => m_reader[i];
		public object this[string name] => m_reader[name];
		public bool GetBoolean(int i) => m_reader.GetBoolean(i);
		public byte GetByte(int i) => m_reader.GetByte(i);
		public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => m_reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
		public char GetChar(int i) => m_reader.GetChar(i);
		public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => m_reader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
		public IDataReader GetData(int i) => m_reader.GetData(i);
		public string GetDataTypeName(int i) => m_reader.GetDataTypeName(i);
		public DateTime GetDateTime(int i) => m_reader.GetDateTime(i);
		public decimal GetDecimal(int i) => m_reader.GetDecimal(i);
		public double GetDouble(int i) => m_reader.GetDouble(i);
		public Type GetFieldType(int i) => m_reader.GetFieldType(i);
		public float GetFloat(int i) => m_reader.GetFloat(i);
		public Guid GetGuid(int i) => m_reader.GetGuid(i);
		public short GetInt16(int i) => m_reader.GetInt16(i);
		public int GetInt32(int i) => m_reader.GetInt32(i);
		public long GetInt64(int i) => m_reader.GetInt64(i);
		public string GetName(int i) => m_reader.GetName(i);
		public int GetOrdinal(string name) => m_reader.GetOrdinal(name);
		public string GetString(int i) => m_reader.GetString(i);
		public object GetValue(int i) => m_reader.GetValue(i);
		public int GetValues(object[] values) => m_reader.GetValues(values);
		public bool IsDBNull(int i) => m_reader.IsDBNull(i);
	}
}
