//*
//*
//*  SCOPE
//*    Select command for SQLServer database engine.
//*
//*  ABSTRACT
//*
//******************************************************************************

using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	/// <summary>
	/// Select command on a single table of a SQL Server database.
	/// </summary>
	public class PnPMsSQLSelectCommand : PnPDbSelectCommand
	{
		private PnPMsSQLDbEngine				m_engine;
		private string							m_tabname;
		private string							m_condition;				// where condition.
		private StringCollection				m_sellist;					// null for all columns.
		private bool							m_bDistinct;
		private List<PnPSortItem>				m_orderBy;

		/// <summary>
		/// Arguments are only stored here; the SQL text is built anew on each ExecuteReader call,
		/// so later changes to the passed collections show up in the next run.
		/// </summary>
		public PnPMsSQLSelectCommand(PnPMsSQLDbEngine engine, string tabname, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
		{
			m_engine = engine;
			m_tabname = tabname;
			m_condition = condition;
			m_sellist = sellist;
			m_bDistinct = bDistinct;
			m_orderBy = orderBy;
		}

		/// <summary>
		/// Run the select.
		/// </summary>
		/// <returns>A data reader</returns>
		public override IDataReader ExecuteReader()
		{
			m_engine.CheckEngine();

			// Example: select list {A,B}, distinct, condition "x=1" and one Descending sort item
			// on B give "select distinct <A>,<B> from <T> where x=1 order by <B> desc", where each
			// bracketed part is what ToIdentifier or MakeQualifiedTableName returns.
			StringBuilder sqlstr = new StringBuilder("select ");
			if (m_bDistinct)
			{
				sqlstr.Append("distinct ");
			}
			// An empty select list is treated like null and selects every column.
			if (m_sellist == null || m_sellist.Count == 0)
			{
				sqlstr.Append("*");
			}
			else
			{
				for (int i = 0; i < m_sellist.Count; ++i)
				{
					if (i > 0)
					{
						sqlstr.Append(",");
					}
					sqlstr.Append(m_engine.ToIdentifier(m_sellist[i]));
				}
			}
			sqlstr.Append(" from ");
			sqlstr.Append(m_engine.MakeQualifiedTableName(m_tabname));
			// Column names go through ToIdentifier, but the condition is appended as given, so it
			// must already be valid SQL for this engine.
			if (String.IsNullOrEmpty(m_condition) == false)
			{
				sqlstr.Append(" where ");
				sqlstr.Append(m_condition);
			}
			if (m_orderBy != null && m_orderBy.Count > 0)
			{
				sqlstr.Append(" order by ");
				for (int i = 0; i < m_orderBy.Count; ++i)
				{
					if (i > 0)
					{
						sqlstr.Append(",");
					}
					sqlstr.Append(m_engine.ToIdentifier(m_orderBy[i].SortColumn));
					// Only Descending adds "desc"; any other direction falls back to the SQL
					// default ascending order.
					if (m_orderBy[i].SortDirection == ListSortDirection.Descending)
					{
						sqlstr.Append(" desc");
					}
				}
			}

			SqlCommand command = new SqlCommand(sqlstr.ToString(), (SqlConnection)m_engine.Connection);
			try
			{
				command.Transaction = (SqlTransaction)m_engine.Transaction;
				command.CommandTimeout = m_engine.CommandTimeout;
				// On success the command is handed to the returned reader along with the
				// SqlDataReader and is not disposed here.
				return new PnPDbDataReader(command, command.ExecuteReader());
			}
			catch (SqlException sqlexc)
			{
				// On a SqlException the command is disposed, the engine records the error through
				// HandleException, and "throw;" rethrows the original exception with its stack
				// trace.
				command.Dispose();
				//
				//Set Errors.
				//
				m_engine.HandleException(sqlexc);
				throw;
			}
		}
	}
}
