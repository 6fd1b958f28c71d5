/*
 * Runs the engine's row operations against a live server: each test gets a fresh database from
 * Server.NewDatabase, builds the Pipe table with Pipes, loads rows with AddRows and drops the
 * database at the end. Ids drains and disposes a reader, collecting the int in column 0. Several
 * tests open a second engine on the same database name to see what another connection observes
 * during updates, transactions and lock waits.
 */
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;
using Microsoft.Data.SqlClient;
using Xunit;

namespace PnPMsSQLEngine.Tests
{
	public class RowTests
	{
		/// <summary>
		/// With create false the schema only receives rows from FillTable, so later edits to it
		/// become updates and deletes of existing server rows.
		/// </summary>
		static DataTable Pipes(PnPMsSQLDbEngine engine, bool create)
		{
			DataTable tab = new DataTable("Pipe");
			tab.Columns.Add("id", typeof(int));
			tab.Columns.Add("tag", typeof(string)).MaxLength = 30;
			tab.Columns.Add("size", typeof(double));
			tab.Columns.Add("flag", typeof(bool));
			tab.PrimaryKey = new[] { tab.Columns[0] };
			if (create)
			{
				engine.CreateTable(tab);
			}
			return tab;
		}

		static void AddRows(PnPMsSQLDbEngine engine, DataTable tab, params object[][] rows)
		{
			foreach (object[] row in rows)
			{
				tab.Rows.Add(row);
			}
			engine.UpdateTable(tab);
		}

		static List<int> Ids(IDataReader reader)
		{
			List<int> ids = new List<int>();
			using (reader)
			{
				while (reader.Read())
				{
					ids.Add(reader.GetInt32(0));
				}
			}
			return ids;
		}

		[Fact]
		public void ReadRows()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = Pipes(engine, true);
			Assert.False(engine.TableHasRows("Pipe"));
			AddRows(engine, tab, new object[] { 1, "O'Neil", 2.0, true }, new object[] { 2, "O'Neil", 6.0, true },
				new object[] { 3, "B", 6.0, false }, new object[] { 4, "O'Neil", 8.0, false });
			Assert.True(engine.TableHasRows("Pipe"));

			List<PnPSortItem> desc = new List<PnPSortItem> { new PnPSortItem { SortColumn = "id", SortDirection = ListSortDirection.Descending } };
			// Of the four rows, tag O'Neil with size over 3 matches ids 2 (size 6) and 4 (size 8);
			// id 1 fails on size and id 3 on tag.
			PnPSelectFilter filter = new PnPSelectFilter { Expression = new PnPAndExpression(new PnPCompareExpression("tag", "=", "O'Neil"), new PnPCompareExpression("size", ">", 3)) };
			Assert.Equal(new[] { 4, 2 }, Ids(engine.GetReader("Pipe", "id", null, filter, null, false, desc)));
			// A non-null id list narrows the filter: {1,2,3} intersected with {2,4} leaves 2.
			Assert.Equal(new[] { 2 }, Ids(engine.GetReader("Pipe", "id", new LinkedList<int>(new[] { 1, 2, 3 }), filter, null, false, null)));
			// An empty id list yields a null reader, unlike a null list, which applies no id
			// restriction.
			Assert.Null(engine.GetReader("Pipe", "id", new LinkedList<int>(), null, null, false, null));
			// An empty sort list is accepted and all four rows come back.
			Assert.Equal(4, Ids(engine.GetReader("Pipe", "id", null, null, null, false, new List<PnPSortItem>())).Count);
			List<PnPSortItem> bySize = new List<PnPSortItem> { new PnPSortItem { SortColumn = "size", SortDirection = ListSortDirection.Descending } };
			// With a column list and distinct true only size is returned, so sizes 2, 6, 6, 8
			// collapse to three values, ordered 8, 6, 2 by the descending sort.
			using (IDataReader reader = engine.GetReader("Pipe", "id", null, null, new StringCollection { "size" }, true, bySize))
			{
				Assert.Equal(1, reader.FieldCount);
				Assert.Equal(new[] { 8.0, 6.0, 2.0 }, new[] { reader.Read() ? reader.GetDouble(0) : 0, reader.Read() ? reader.GetDouble(0) : 0, reader.Read() ? reader.GetDouble(0) : 0 });
				Assert.False(reader.Read());
			}

			// Formatter output is passed as raw condition text; flag false matches ids 3 and 4,
			// returned as 4, 3.
			string condition = new PnPCompareExpression("flag", "=", false).ToSQLString(engine.FilterFormatter);
			Assert.Equal(new[] { 4, 3 }, Ids(engine.CreateSelectCommand("Pipe", condition, new StringCollection { "id" }, false, desc).ExecuteReader()));

			using (System.Data.Common.DbCommand command = engine.CreateCommand("select [id] from [dbo].[Pipe] where [tag]=@tag and [id]>@id"))
			{
				// Parameters are named without the @ that the command text uses, and the test
				// expects them to bind; the quote in O'Neil travels as a value, not as escaped
				// SQL.
				command.Parameters.Add(engine.MakeParameter("tag", typeof(string), 30));
				command.Parameters.Add(engine.MakeParameter("id", typeof(int), 0));
				command.Parameters[0].Value = "O'Neil";
				command.Parameters[1].Value = 1;
				Assert.Equal(new[] { 2, 4 }, Ids(command.ExecuteReader()));
			}
			engine.DropDatabase();
		}

		[Fact]
		public void WriteRowsThroughTheAdapter()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = Pipes(engine, true);
			AddRows(engine, tab, new object[] { 1, "A", 1.0, true }, new object[] { 2, "B", 2.0, false }, new object[] { 3, "C", DBNull.Value, DBNull.Value });

			DataTable read = Pipes(engine, false);
			engine.FillTable(read);
			Assert.Equal(3, read.Rows.Count);
			// Row 3's null flag reads back as DBNull, not false.
			Assert.Equal(DBNull.Value, read.Rows.Find(3)["flag"]);

			// Another engine deletes row 1: the update of rows 1 and 2 still writes row 2.
			PnPMsSQLDbEngine other = new PnPMsSQLDbEngine();
			other.Connect(Server.Params(((SqlConnection)engine.Connection).Database));
			other.DeleteRows("Pipe", "id", new LinkedList<int>(new[] { 1 }));
			other.Disconnect();
			read.Rows.Find(1)["tag"] = "A2";
			read.Rows.Find(2)["tag"] = "B2";
			read.Rows.Find(3).Delete();
			List<UpdateStatus> statuses = new List<UpdateStatus>();
			// One status arrives per changed row, in table order: row 1 was deleted underneath, so
			// its update reports ErrorsOccurred, yet row 2's update and row 3's delete still go
			// through with Continue.
			engine.RowUpdated += (sender, e) => statuses.Add(e.Status);
			engine.UpdateTable(read);
			Assert.Equal(new[] { UpdateStatus.ErrorsOccurred, UpdateStatus.Continue, UpdateStatus.Continue }, statuses);
			Assert.Equal("B2", Server.Scalar(engine, "select [tag] from [dbo].[Pipe] where [id]=2"));
			// Only id 2 is left: row 1 went through the other engine, row 3 through the adapter
			// delete.
			Assert.Equal(new[] { 2 }, Ids(engine.GetReader("Pipe", "id", null, null, null, false, null)));

			AddRows(engine, tab, new object[] { 5, "E", 5.0, true }, new object[] { 6, "F", 6.0, true });
			engine.DeleteRows("Pipe", "id", new LinkedList<int>(new[] { 5 }));
			// An empty id list deletes nothing, while the null list below deletes every row.
			engine.DeleteRows("Pipe", "id", new LinkedList<int>());
			Assert.Equal(new[] { 2, 6 }, Ids(engine.GetReader("Pipe", "id", null, null, null, false, null)));
			engine.DeleteRows("Pipe", "id", null);
			Assert.False(engine.TableHasRows("Pipe"));
			engine.DropDatabase();
		}

		[Fact]
		public void AbortLeavesNothingAndCommitIsSeenByOthers()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = Pipes(engine, true);
			PnPMsSQLDbEngine other = new PnPMsSQLDbEngine();
			other.Connect(Server.Params(((SqlConnection)engine.Connection).Database));

			engine.StartTransaction();
			AddRows(engine, tab, new object[] { 1, "A", 1.0, true });
			// Inside the transaction the engine sees its own insert while the second connection
			// does not.
			Assert.True(engine.TableHasRows("Pipe"));
			Assert.False(other.TableHasRows("Pipe"));
			engine.AbortTransaction();
			Assert.False(engine.TableHasRows("Pipe"));

			engine.StartTransaction();
			// Clearing the DataTable drops the aborted row 1, so the next UpdateTable writes only
			// row 2.
			tab.Clear();
			AddRows(engine, tab, new object[] { 2, "B", 2.0, true });
			engine.CommitTransaction();
			Assert.Equal(new[] { 2 }, Ids(other.GetReader("Pipe", "id", null, null, null, false, null)));
			other.Disconnect();
			engine.DropDatabase();
		}

		[Fact]
		public void CommandOutlastingTheTimeoutIsACommunicationFailure()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = Pipes(engine, true);
			AddRows(engine, tab, new object[] { 1, "A", 1.0, true });
			PnPMsSQLDbEngine holder = new PnPMsSQLDbEngine();
			holder.Connect(Server.Params(((SqlConnection)engine.Connection).Database));
			// The open transaction holds its delete of row 1 locked, so the engine's own delete of
			// that row has to wait.
			holder.StartTransaction();
			holder.DeleteRows("Pipe", "id", new LinkedList<int>(new[] { 1 }));

			// The engine is expected to read this variable for its command timeout, so the blocked
			// delete gives up instead of waiting on the lock.
			Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", "1");
			try
			{
				// The timeout must surface as PnPException with DBServerCommunicationFailure.
				PnPException e = Assert.Throws<PnPException>(() => engine.DeleteRows("Pipe", "id", new LinkedList<int>(new[] { 1 })));
				Assert.Equal(PnPCompletionStatus.DBServerCommunicationFailure, e.Status);
			}
			finally
			{
				// Reset in finally so a failed assertion does not leave the short timeout for
				// later tests in the same process.
				Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", null);
			}
			holder.AbortTransaction();
			// Once the holder aborts, row 1 is still present, so the timed-out delete removed
			// nothing.
			Assert.True(engine.TableHasRows("Pipe"));
			holder.Disconnect();
			engine.DropDatabase();
		}
	}
}
