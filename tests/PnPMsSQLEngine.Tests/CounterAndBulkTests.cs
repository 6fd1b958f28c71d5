/*
 * Tests of counters shared between engines on one database, and of bulk copy. Join opens a second
 * engine on the same database, so values handed out by one must not repeat in the other. The bulk
 * copy test sends more columns than the table has, plus a row of nulls, first inside an aborted
 * transaction and then for good, and reads the rows back through the table adapter.
 */
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Microsoft.Data.SqlClient;
using PnPDataObjects;
using Xunit;

namespace PnPMsSQLEngine.Tests
{
	public class CounterAndBulkTests
	{
		/// <summary>
		/// Connects a fresh engine to the database named by the first engine's connection, so the
		/// two share the counter tables.
		/// </summary>
		static PnPMsSQLDbEngine Join(PnPMsSQLDbEngine engine)
		{
			PnPMsSQLDbEngine other = new PnPMsSQLDbEngine();
			other.Connect(Server.Params(((SqlConnection)engine.Connection).Database));
			return other;
		}

		[Fact]
		public void CountersHandOutUniqueIncreasingValues()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = new DataTable("Pipe");
			tab.Columns.Add("seq", typeof(long)).ExtendedProperties[PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER] = true;
			engine.CreateTable(tab);

			PnPCounter counter = engine.GetCounter("Pipe", "seq");
			List<long> values = Enumerable.Range(0, 150).Select(_ => counter.NextValue).ToList();
			Assert.Equal(Enumerable.Range(1, 150).Select(i => (long)i), values);
			PnPMsSQLDbEngine other = Join(engine);
			// The first engine has used 1 to 150, so it has taken two ranges of 100 (1 to 100 and
			// 101 to 200); the second engine's range therefore starts at 201.
			Assert.Equal(201, other.GetCounter("Pipe", "seq").NextValue);
			// CurrentValue shows the next value without taking it, so the NextValue after it is
			// still 151.
			Assert.Equal(151, counter.CurrentValue);
			Assert.Equal(151, counter.NextValue);

			counter.Seed(1000);
			Assert.Equal(1100, counter.NextValue);
			counter.Allocate(250);
			Assert.Equal(1101, counter.NextValue);
			// A newly joined engine starts at 1500, past everything that Seed and Allocate
			// reserved for the first counter.
			Assert.Equal(1500, Join(engine).GetCounter("Pipe", "seq").NextValue);
			other.Disconnect();
			engine.DropDatabase();
		}

		[Fact]
		public void BulkCopyMapsTheColumnsTheTableHas()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = new DataTable("Pipe");
			tab.Columns.Add("id", typeof(int));
			tab.Columns.Add("tag", typeof(string)).MaxLength = 30;
			tab.Columns.Add("note", typeof(string)).MaxLength = 10000;
			tab.Columns.Add("size", typeof(double));
			tab.Columns.Add("flag", typeof(bool));
			tab.Columns.Add("uid", typeof(Guid));
			tab.PrimaryKey = new[] { tab.Columns[0] };
			engine.CreateTable(tab);
			Assert.True(engine.SupportsBulkCopy);

			// The extra column has no match in the table; the rows read back have only the table's
			// six values, so bulk copy must map by the table's columns.
			DataTable source = new DataTable();
			source.Columns.Add("id", typeof(int));
			source.Columns.Add("tag", typeof(string));
			source.Columns.Add("note", typeof(string));
			source.Columns.Add("size", typeof(double));
			source.Columns.Add("flag", typeof(bool));
			source.Columns.Add("uid", typeof(Guid));
			source.Columns.Add("extra", typeof(string));
			Guid uid = Guid.NewGuid();
			for (int i = 1; i <= 300; ++i)
			{
				source.Rows.Add(i, "P-" + i, new string('n', i * 20), i / 4.0, i % 2 == 0, uid, "not in the table");
			}
			source.Rows.Add(301, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, "x");

			// Inside the transaction the copied rows are visible to the same engine (301 counted);
			// after the rollback TableHasRows must report none.
			engine.StartTransaction();
			engine.BulkCopy(tab, source.CreateDataReader());
			Assert.Equal(301, Convert.ToInt32(Server.Scalar(engine, "select count (*) from [dbo].[Pipe]")));
			engine.AbortTransaction();
			Assert.False(engine.TableHasRows("Pipe"));

			engine.BulkCopy(tab, source.CreateDataReader());
			// Clone keeps the primary key, which Rows.Find needs.
			DataTable read = tab.Clone();
			engine.FillTable(read);
			Assert.Equal(301, read.Rows.Count);
			// For i = 7: tag "P-7", note 7 × 20 = 140 characters, size 7 / 4.0 = 1.75, flag 7 % 2
			// == 0 is false.
			Assert.Equal(new object[] { 7, "P-7", new string('n', 140), 1.75, false, uid }, read.Rows.Find(7).ItemArray);
			Assert.Equal(new object[] { 301, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value, DBNull.Value }, read.Rows.Find(301).ItemArray);
			engine.DropDatabase();
		}
	}
}
