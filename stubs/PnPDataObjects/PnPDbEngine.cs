// Stand-in for Plant 3D's PnPDataObjects library (the host): the base class through which
// the host creates and drives a database engine. It holds only what the SQL Server engine
// calls or overrides, and the host's own use of the engine's protected parts.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using PnPDataObjects;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Base class of the database engines.
	/// </summary>
	public abstract class PnPDbEngine
	{
		public enum EngineType { MSSQL }

		public enum PnPConnectionMode { Reader }

		private readonly Dictionary<string, DbDataAdapter> m_adapters = new Dictionary<string, DbDataAdapter>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, PnPCounter> m_counters = new Dictionary<string, PnPCounter>(StringComparer.OrdinalIgnoreCase);

		public IDbConnection Connection { get; protected set; }
		public IDbTransaction Transaction { get; protected set; }
		public bool IsConnected { get { return Connection != null; } }
		public PnPConnectionMode Mode { get; protected set; }
		public bool OwnConnection { get; protected set; } = true;
		public string DbName { get; protected set; }
		public int UpdateBatchSize { get; set; } = 1;

		/// <summary>
		/// Raised for every row that a table adapter has written.
		/// </summary>
		public event EventHandler<RowUpdatedEventArgs> RowUpdated;

		/// <summary>
		/// Close the connection (when owned) and forget everything made for it.
		/// </summary>
		public virtual void Disconnect()
		{
			if (Transaction != null)
			{
				AbortTransaction();
			}
			InvalidateTableAdapter(null);
			m_counters.Clear();
			if (Connection != null && OwnConnection)
			{
				Connection.Close();
			}
			Connection = null;
			OwnConnection = true;
		}

		public virtual void CheckEngine()
		{
			if (IsConnected == false)
			{
				throw PnPException.Create(PnPCompletionStatus.NotConnected);
			}
		}

		public virtual void StartTransaction(IsolationLevel level)
		{
			CheckEngine();
			Transaction = Connection.BeginTransaction(level);
			InvalidateTableAdapter(null);
		}

		public void CommitTransaction()
		{
			Transaction.Commit();
			Transaction = null;
			InvalidateTableAdapter(null);
		}

		public void AbortTransaction()
		{
			Transaction.Rollback();
			Transaction = null;
			InvalidateTableAdapter(null);
		}

		/// <summary>
		/// Fill the table with its rows through the table's adapter.
		/// </summary>
		public int FillTable(DataTable tab)
		{
			return GetTableAdapter(tab).Fill(tab);
		}

		/// <summary>
		/// Write the table's changed rows through the table's adapter.
		/// </summary>
		public int UpdateTable(DataTable tab)
		{
			return GetTableAdapter(tab).Update(tab);
		}

		private DbDataAdapter GetTableAdapter(DataTable tab)
		{
			DbDataAdapter adapter;
			if (m_adapters.TryGetValue(tab.TableName, out adapter) == false)
			{
				adapter = CreatePnPGenericAdapter(tab);
				m_adapters[tab.TableName] = adapter;
			}
			return adapter;
		}

		/// <summary>
		/// The prepared counter of tabname.colname.
		/// </summary>
		public PnPCounter GetCounter(string tabname, string colname)
		{
			PnPCounter counter;
			string name = PnPCounter.CounterName(tabname, colname);
			if (m_counters.TryGetValue(name, out counter) == false)
			{
				counter = CreatePnPCounter(tabname, colname);
				counter.Prepare();
				m_counters[name] = counter;
			}
			return counter;
		}

		protected void FireRowUpdated(RowUpdatedEventArgs e)
		{
			RowUpdated?.Invoke(this, e);
		}

		protected bool IsPrimaryKey(DataTable tab, DataColumn col)
		{
			return Array.IndexOf(tab.PrimaryKey, col) >= 0;
		}

		/// <summary>
		/// Drop the adapter of a table (of every table for null).
		/// </summary>
		protected void InvalidateTableAdapter(string tabname)
		{
			foreach (string name in new List<string>(m_adapters.Keys))
			{
				if (tabname == null || string.Compare(name, tabname, StringComparison.OrdinalIgnoreCase) == 0)
				{
					m_adapters[name].Dispose();
					m_adapters.Remove(name);
				}
			}
		}

		/// <summary>
		/// The stand-in keeps no row readers of its own.
		/// </summary>
		protected void InvalidateRowReaders()
		{
		}

		public abstract EngineType GetEngineType();
		public abstract bool CreateDatabase(Dictionary<string, object> parameters);
		public abstract void DropDatabase();
		public abstract string DatabaseFileName(Dictionary<string, object> parameters);
		public abstract void Connect(Dictionary<string, object> parameters);
		public abstract void Connect(Dictionary<string, object> parameters, PnPConnectionMode mode);
		public abstract void Connect(IDbConnection iconn, Dictionary<string, object> parameters, PnPConnectionMode mode, bool takeOwnership);
		public abstract bool IsLocalDatabase { get; }
		public abstract bool IsServerDbms { get; }
		public abstract void CompactDatabase(LinkedList<KeyValuePair<string, string>> counters);
		public abstract void BackupDatabase();
		public abstract void StartTransaction();
		public abstract PnPDbSelectCommand CreateSelectCommand(string tabname, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy);
		public abstract bool TableHasRows(string tabname);
		public abstract IDataReader GetReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy);
		public abstract IDataReader GetViewReader(string tabname, string pkname, LinkedList<int> rowids, PnPSelectFilter filter, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy);
		public abstract void DeleteRows(string tabname, string pkname, LinkedList<int> rowids);
		protected abstract DbDataAdapter CreatePnPGenericAdapter(DataTable tab);
		public abstract void CreateTable(DataTable tab, DataTable basetable);
		public abstract void CreateTable(DataTable tab);
		public abstract void CreateViewDefinition(DataTable tab, DataTable basetable);
		public abstract void DropViewDefinition(DataTable tab, DataTable basetable);
		public abstract void DropTable(string tabname);
		public abstract void AlterTable(string tabname, DataColumn col);
		public abstract void AlterTable(string tabname, string colname);
		public abstract void CreateIndex(string idxname, string tabname, StringCollection cols);
		public abstract void DropIndex(string tabname, string idxname);
		protected abstract PnPCounter CreatePnPCounter(string tabname, string colname);
		public abstract bool SupportsBulkCopy { get; }
		public abstract void BulkCopy(DataTable tab, IDataReader reader);
		public abstract string TypeToSQLString(DataColumn col);
		public abstract bool TableExists(string tabname);
		public abstract bool ColumnExists(string tabname, string colname);
		public abstract bool IndexExists(string idxname, string tabname);
		public abstract PnPSQLFormatter FilterFormatter { get; }
		public abstract DbCommand CreateCommand(string commandText);
		public abstract object GetCurrentConnectionId();
		public abstract List<object> GetAllActiveConnectionIds();
		public abstract string ToIdentifier(string colname);
		public abstract string MakeViewName(string tabName);
		public abstract string MakeParameterName(string colname);
		public abstract DbParameter MakeParameter(string name, Type type, int len);
		public abstract void HandleException(Exception ex);
		public abstract bool PingServer();
		public abstract string MakeQualifiedTableName(string tabname);
	}
}
