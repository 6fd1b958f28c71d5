/*
 * Tests of creating, attaching and dropping whole databases. They cover a database made with a
 * schema other than dbo, attaching a copy of a database from the file name the engine reports, and
 * the failures for a missing or wrong attach file. The last test shows that a drop only happens
 * under dbo and still succeeds while another pooled connection to the database is open. Exists
 * checks the server's database list through a separate engine each time.
 */
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Microsoft.Data.SqlClient;
using Xunit;

namespace PnPMsSQLEngine.Tests
{
	public class DatabaseTests
	{
		static DataTable Table(string name)
		{
			DataTable tab = new DataTable(name);
			tab.Columns.Add("id", typeof(int));
			tab.Columns.Add("name", typeof(string)).MaxLength = 50;
			tab.PrimaryKey = new[] { tab.Columns[0] };
			return tab;
		}

		static bool Exists(string db)
		{
			PnPMsSQLDbEngine master = new PnPMsSQLDbEngine();
			master.Connect(Server.Params());
			// The name is put into the query as a literal, so this helper is meant only for the
			// database names the tests make.
			object name = Server.Scalar(master, "select name from master.dbo.sysdatabases where [name]='" + db + "'");
			master.Disconnect();
			return name != null;
		}

		[Fact]
		public void CreateDatabaseWithSchemaLeavesAnExistingOneAlone()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase("plant");
			string db = ((SqlConnection)engine.Connection).Database;
			engine.CreateTable(Table("Pipe"));
			Assert.True(engine.TableExists("Pipe"));
			// Tables are qualified with the schema the database was made with, not dbo.
			Assert.Equal("[plant].[Pipe]", engine.MakeQualifiedTableName("Pipe"));
			engine.Disconnect();

			// CreateDatabase on a database that already exists returns false and changes nothing:
			// the Pipe table is still there under plant.
			Assert.False(new PnPMsSQLDbEngine().CreateDatabase(Server.Params(db, "plant2")));
			engine.Connect(Server.Params(db, "plant"));
			Assert.True(engine.TableExists("Pipe"));
			engine.Disconnect();
		}

		[Fact]
		public void AttachFromTheFileOfADatabase()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			string db = ((SqlConnection)engine.Connection).Database;
			engine.CreateTable(Table("Pipe"));
			Server.Scalar(engine, "insert into [dbo].[Pipe] ([id],[name]) values (1, N'P-1')");
			engine.Disconnect();

			string file = new PnPMsSQLDbEngine().DatabaseFileName(Server.Params(db));
			// The file name must end in "/base/" followed by the database's db_id; a database that
			// does not exist gives an empty string.
			Assert.EndsWith("/base/" + Server.Scalar(Connected(), "select db_id('" + db + "')"), file);
			Assert.Equal("", new PnPMsSQLDbEngine().DatabaseFileName(Server.Params("no such database")));

			// Clears every SqlClient connection pool, closing the pooled connections that are
			// still open to the source database, before its file is attached as a copy.
			SqlConnection.ClearAllPools();
			Dictionary<string, object> attach = Server.Params(db + "_copy");
			attach["Attach"] = true;
			attach["AttachDBFilename"] = file;
			Assert.True(new PnPMsSQLDbEngine().CreateDatabase(attach));
			engine.Connect(Server.Params(db + "_copy"));
			Assert.Equal("P-1", Server.Scalar(engine, "select [name] from [dbo].[Pipe] where [id]=1"));
			engine.Disconnect();

			attach.Remove("AttachDBFilename");
			// With Attach set but no AttachDBFilename the engine throws its own
			// InvalidAttachDBFileName; a file name that does not exist fails on the server with a
			// SqlException instead.
			Assert.Equal(PnPCompletionStatus.InvalidAttachDBFileName, Assert.Throws<PnPException>(() => new PnPMsSQLDbEngine().CreateDatabase(attach)).Status);
			attach["AttachDBFilename"] = file + "0";
			Assert.Throws<SqlException>(() => new PnPMsSQLDbEngine().CreateDatabase(attach));
		}

		static PnPMsSQLDbEngine Connected()
		{
			PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
			engine.Connect(Server.Params());
			return engine;
		}

		[Fact]
		public void DropDatabaseOnlyUnderDbo()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase("plant");
			string db = ((SqlConnection)engine.Connection).Database;
			// Under the plant schema the drop does nothing: the engine stays connected and the
			// database still exists.
			engine.DropDatabase();
			Assert.True(engine.IsConnected);
			Assert.True(Exists(db));
			engine.Disconnect();

			PnPMsSQLDbEngine other = new PnPMsSQLDbEngine();
			other.Connect(Server.Params(db));
			// Disconnect returns this connection to the pool, so it stays open on the server while
			// the drop below runs; the drop must still succeed and leave the engine disconnected.
			other.Disconnect();							// pooled, still open on the server
			engine.Connect(Server.Params(db));
			engine.DropDatabase();
			Assert.False(engine.IsConnected);
			Assert.False(Exists(db));
		}
	}
}
