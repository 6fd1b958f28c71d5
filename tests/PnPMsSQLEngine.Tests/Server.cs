using System.Data;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Microsoft.Data.SqlClient;
using Xunit;

// The tests share the stand-in's databases and the PlantSqlCommandTimeout setting.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PnPMsSQLEngine.Tests
{
	/// <summary>
	/// Where the SQL Server stand-in that the README's command starts listens, and its login.
	/// </summary>
	static class Server
	{
		/// <summary>
		/// PNP_MSSQL_PORT overrides the default port.
		/// </summary>
		public static readonly string Address = "127.0.0.1," + (Environment.GetEnvironmentVariable("PNP_MSSQL_PORT") ?? "14330");

		public static Dictionary<string, object> Params(string db = null, string schema = null)
		{
			// Keys compare case-insensitively, so "data source" and "Data Source" name one entry.
			Dictionary<string, object> p = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
			{
				["Data Source"] = Address,
				["User ID"] = Environment.GetEnvironmentVariable("PNP_MSSQL_USER") ?? "postgres",
				["Password"] = Environment.GetEnvironmentVariable("PNP_MSSQL_PASSWORD") ?? "Plant3d",
				["Integrated Security"] = false,
			};
			if (db != null)
			{
				p["Initial Catalog"] = db;
			}
			if (schema != null)
			{
				p["Schema"] = schema;
			}
			return p;
		}

		/// <summary>
		/// A new database, and an engine connected to it.
		/// </summary>
		public static PnPMsSQLDbEngine NewDatabase(string schema = null)
		{
			// A letter followed by 12 hex characters of a new GUID gives each test its own
			// database.
			string db = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
			PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
			engine.CreateDatabase(Params(db, schema));
			engine.Connect(Params(db, schema));
			return engine;
		}

		public static object Scalar(PnPMsSQLDbEngine engine, string sql)
		{
			using SqlCommand command = new SqlCommand(sql, (SqlConnection)engine.Connection, (SqlTransaction)engine.Transaction);
			return command.ExecuteScalar();
		}
	}
}
