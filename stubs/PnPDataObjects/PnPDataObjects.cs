// Stand-in for Plant 3D's PnPDataObjects library (the host): the small types that the
// SQL Server engine names, each with only the members that it uses.
using System;
using System.ComponentModel;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
	public enum PnPCompletionStatus
	{
		NotConnected,
		AlreadyConnected,
		BadConnectionParams,
		InvalidAttachDBFileName,
		BadColumnType,
		BrokenConnection,
		DBServerCommunicationFailure,
	}

	public class PnPException : Exception
	{
		public PnPCompletionStatus Status { get; }

		private PnPException(PnPCompletionStatus status, Exception inner)
			: base(status.ToString(), inner)
		{
			Status = status;
		}

		public static PnPException Create(PnPCompletionStatus status, Exception inner = null)
		{
			return new PnPException(status, inner);
		}
	}

	/// <summary>
	/// Renders the values and names of a filter expression in an engine's SQL.
	/// </summary>
	public abstract class PnPSQLFormatter
	{
		public abstract string FormatIdentifier(string name);
		public abstract string FormatValue(object value);
	}

	/// <summary>
	/// A select on one table, made by the engine.
	/// </summary>
	public abstract class PnPDbSelectCommand
	{
		public abstract IDataReader ExecuteReader();
	}

	public class PnPSortItem
	{
		public string SortColumn { get; set; }
		public ListSortDirection SortDirection { get; set; }
	}

	public class PnPSelectFilter
	{
		public Expression.PnPExpression Expression { get; set; }
	}

	public static class PnPHelpers
	{
		/// <summary>
		/// A boolean extended property of the column, or bDefault when it has none.
		/// </summary>
		public static bool GetBoolXProperty(DataColumn col, string name, bool bDefault)
		{
			object val = col.ExtendedProperties[name];
			return val == null ? bDefault : Convert.ToBoolean(val);
		}
	}

	public static class PnPInformationSchema
	{
		public static class PROPERTIES_TABLE
		{
			public const string ISCOUNTER = "ISCOUNTER";
		}
	}
}

namespace Autodesk.ProcessPower.DataObjects.DataTypes
{
	/// <summary>
	/// Type of a row version (timestamp) column.
	/// </summary>
	public class RowVersion
	{
	}
}

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	/// <summary>
	/// A filter condition.
	/// </summary>
	public abstract class PnPExpression
	{
		public abstract string ToSQLString(PnPSQLFormatter formatter);
	}

	/// <summary>
	/// column op value.
	/// </summary>
	public class PnPCompareExpression : PnPExpression
	{
		private readonly string m_column;
		private readonly string m_op;
		private readonly object m_value;

		public PnPCompareExpression(string column, string op, object value)
		{
			m_column = column;
			m_op = op;
			m_value = value;
		}

		public override string ToSQLString(PnPSQLFormatter formatter)
		{
			return formatter.FormatIdentifier(m_column) + " " + m_op + " " + formatter.FormatValue(m_value);
		}
	}

	/// <summary>
	/// All of the conditions.
	/// </summary>
	public class PnPAndExpression : PnPExpression
	{
		private readonly PnPExpression[] m_terms;

		public PnPAndExpression(params PnPExpression[] terms)
		{
			m_terms = terms;
		}

		public override string ToSQLString(PnPSQLFormatter formatter)
		{
			return "(" + string.Join(" and ", Array.ConvertAll(m_terms, t => t.ToSQLString(formatter))) + ")";
		}
	}
}
