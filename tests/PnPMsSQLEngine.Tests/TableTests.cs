/*
 * Checks the engine's schema operations against a fresh database per test: table creation with
 * keys, unique constraints, counter columns and name clashes, column and index changes, _PNP
 * views, read-back of every mapped column type, and derived tables whose view joins a base table.
 */
using System.Collections.Specialized;
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DataTypes;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Microsoft.Data.SqlClient;
using PnPDataObjects;
using Xunit;

namespace PnPMsSQLEngine.Tests
{
	public class TableTests
	{
		[Fact]
		public void DefineTables()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = new DataTable("Pipe");
			tab.Columns.Add("id", typeof(int));
			tab.Columns.Add("tag", typeof(string)).MaxLength = 1000;
			// The ISCOUNTER property makes CreateTable also create a separate table, named by
			// PnPCounter.CounterName, checked below.
			tab.Columns.Add("seq", typeof(long)).ExtendedProperties[PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER] = true;
			tab.PrimaryKey = new[] { tab.Columns["id"] };
			tab.Constraints.Add(new UniqueConstraint("TagUnique", tab.Columns["tag"]));
			engine.CreateTable(tab);
			Assert.Equal("Pipe", tab.TableName);
			// CreateTable writes back into the passed DataTable: the requested length of 1000
			// comes back as 255.
			Assert.Equal(255, tab.Columns["tag"].MaxLength);
			Assert.True(engine.IndexExists("TagUnique", "Pipe"));
			Assert.True(engine.TableExists(PnPCounter.CounterName("Pipe", "seq")));
			Server.Scalar(engine, "insert into [dbo].[Pipe] ([id],[tag]) values (1, N'A')");
			// The named unique constraint exists on the server as index TagUnique, so a second tag
			// A is rejected as a raw SqlException from Server.Scalar.
			Assert.Throws<SqlException>(() => Server.Scalar(engine, "insert into [dbo].[Pipe] ([id],[tag]) values (2, N'A')"));

			DataTable again = new DataTable("Pipe");
			again.Columns.Add("id", typeof(int));
			// A clashing name does not fail; the table is created as Pipe1 and the new name is
			// written back to the DataTable.
			engine.CreateTable(again);
			Assert.Equal("Pipe1", again.TableName);

			// Given a DataColumn, AlterTable adds it; given a name, the next call drops it.
			engine.AlterTable("Pipe", new DataColumn("size", typeof(double)));
			Assert.True(engine.ColumnExists("Pipe", "size"));
			engine.AlterTable("Pipe", "size");
			Assert.False(engine.ColumnExists("Pipe", "size"));
			Assert.False(engine.ColumnExists("Pipe", "missing"));

			engine.CreateIndex("TagIdx", "Pipe", new StringCollection { "tag", "id" });
			Assert.True(engine.IndexExists("TagIdx", "Pipe"));
			// Index lookups are per table.
			Assert.False(engine.IndexExists("TagIdx", "Pipe1"));
			engine.DropIndex("Pipe", "TagIdx");
			Assert.False(engine.IndexExists("TagIdx", "Pipe"));

			engine.CreateViewDefinition(tab, null);
			// With a null base table the view is named Pipe_PNP; the second argument picks the
			// object kind, and only V matches the view.
			Assert.True(engine.TableObjectExists("Pipe_PNP", "V"));
			Assert.False(engine.TableObjectExists("Pipe_PNP", "U"));
			engine.DropTable("Pipe");
			Assert.False(engine.TableExists("Pipe"));
			// Dropping the table also drops its _PNP view, and the repeated DropTable below on a
			// missing table is expected not to throw.
			Assert.False(engine.TableExists("Pipe_PNP"));
			engine.DropTable("Pipe");
			engine.DropDatabase();
		}

		[Fact]
		public void EveryColumnTypeReadsBackAsItsSqlServerType()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable tab = new DataTable("AllTypes");
			Type[] types = { typeof(int), typeof(bool), typeof(byte), typeof(short), typeof(long), typeof(float), typeof(double), typeof(string), typeof(string), typeof(Guid), typeof(RowVersion) };
			// Parallel to types: float, like double, reads back as double, and RowVersion reads
			// back as byte[].
			Type[] read = { typeof(int), typeof(bool), typeof(byte), typeof(short), typeof(long), typeof(double), typeof(double), typeof(string), typeof(string), typeof(Guid), typeof(byte[]) };
			for (int i = 0; i < types.Length; ++i)
			{
				tab.Columns.Add("c" + i, types[i]);
			}
			// Over 4000 makes c8 NVarChar(max); the 5000-character insert checks that it is not
			// cut short.
			tab.Columns[8].MaxLength = 5000;
			tab.PrimaryKey = new[] { tab.Columns[0] };
			engine.CreateTable(tab);
			Guid uid = Guid.NewGuid();
			// c10, the rowversion column, is left out of the insert because the server fills it.
			Server.Scalar(engine, $"insert into [dbo].[AllTypes] ([c0],[c1],[c2],[c3],[c4],[c5],[c6],[c7],[c8],[c9]) values (1,'true',255,-2,5000000000,1.5,2.25,N'x',N'{new string('y', 5000)}','{uid}')");
			using IDataReader reader = engine.GetReader("AllTypes", "c0", null, null, null, false, null);
			Assert.True(reader.Read());
			for (int i = 0; i < read.Length; ++i)
			{
				Assert.Equal(read[i], reader.GetFieldType(i));
			}
			object[] expected = { 1, true, (byte)255, (short)-2, 5000000000L, 1.5, 2.25, "x", new string('y', 5000), uid };
			for (int i = 0; i < expected.Length; ++i)
			{
				Assert.Equal(expected[i], reader.GetValue(i));
			}
			// A rowversion value is 8 bytes.
			Assert.Equal(8, ((byte[])reader.GetValue(10)).Length);
		}

		[Fact]
		public void DerivedTablesAndViews()
		{
			PnPMsSQLDbEngine engine = Server.NewDatabase();
			DataTable baseTab = new DataTable("Part");
			baseTab.Columns.Add("id", typeof(int));
			baseTab.Columns.Add("tag", typeof(string)).MaxLength = 20;
			baseTab.PrimaryKey = new[] { baseTab.Columns[0] };
			engine.CreateTable(baseTab, null);
			DataTable derived = new DataTable("Valve");
			derived.Columns.Add("id", typeof(int));
			derived.Columns.Add("size", typeof(double));
			derived.PrimaryKey = new[] { derived.Columns[0] };
			// Passing baseTab links Valve to Part; the view reader below joins them on id.
			engine.CreateTable(derived, baseTab);
			Server.Scalar(engine, "insert into [dbo].[Part] values (1, N'V-1'); insert into [dbo].[Part] values (2, N'P-2'); insert into [dbo].[Valve] values (1, 4.5)");

			using (IDataReader reader = engine.GetViewReader("Valve", "id", null, null, null, false, null))
			{
				Assert.True(reader.Read());
				// Only part 1 has a Valve row, so the view returns one row combining Part's tag
				// with Valve's size.
				Assert.Equal(new object[] { 1, "V-1", 4.5 }, new[] { reader["id"], reader["tag"], reader["size"] });
				Assert.False(reader.Read());
			}
			using (IDataReader reader = engine.GetViewReader("Part", "id", null, null, null, false, null))
			{
				// The base table's own view carries just its two columns.
				Assert.Equal(2, reader.FieldCount);
			}
			engine.DropViewDefinition(derived, baseTab);
			Assert.False(engine.TableExists("Valve_PNP"));
			// Dropping the derived view leaves the base table's view in place.
			Assert.True(engine.TableExists("Part_PNP"));
			engine.DropDatabase();
		}
	}
}
