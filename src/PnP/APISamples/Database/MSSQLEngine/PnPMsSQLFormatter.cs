//*
//*
//*  SCOPE
//*    SQL formatter for SQLServer database engine.
//*
//*  ABSTRACT
//*
//******************************************************************************

using System;
using System.Globalization;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	/// <summary>
	/// Renders the names and values of filter expressions in T-SQL.
	/// </summary>
	public class PnPMsSQLFormatter : PnPSQLFormatter
	{
		private PnPMsSQLDbEngine				m_engine;					// Engine.
		private bool							m_bEngineQuery;				// Formatter of the engine's own queries.

		public PnPMsSQLFormatter(PnPMsSQLDbEngine engine, bool bEngineQuery)
		{
			m_engine = engine;
			m_bEngineQuery = bEngineQuery;
		}

		/// <summary>
		/// Escape a column name.
		/// </summary>
		/// <param name="name">Column name</param>
		/// <returns>escaped identifier</returns>
		public override string FormatIdentifier(string name)
		{
			return m_engine.ToIdentifier(name);
		}

		/// <summary>
		/// Convert a value to a T-SQL literal.
		/// </summary>
		/// <param name="value">value</param>
		/// <returns>literal</returns>
		public override string FormatValue(object value)
		{
			// Both null and DBNull become the SQL keyword NULL.
			if (value == null || Convert.IsDBNull(value))
			{
				return "NULL";
			}
			if (value is bool)
			{
				// Booleans become bit literals, 1 or 0.
				return (bool)value ? "1" : "0";
			}
			if (value is string || value is char)
			{
				// The N prefix keeps the literal Unicode, and quotes are doubled: O'Brien becomes
				// N'O''Brien'.
				return "N'" + value.ToString().Replace("'", "''") + "'";
			}
			if (value is DateTime)
			{
				// An ISO form with T and milliseconds, in the invariant culture, so the server
				// reads it the same whatever its language setting.
				return "'" + ((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'";
			}
			if (value is Guid)
			{
				return "'" + value.ToString() + "'";
			}
			// The invariant culture keeps 2.5 as "2.5" where a local culture could write "2,5".
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}
	}
}
