// The host's part, as Plant 3D would play it: create the SQL Server engine and drive each of its
// operations once, printing what each step returned.
// Settings: arguments [server [user [password]]], else PNP_MSSQL_PORT, PNP_MSSQL_USER and
// PNP_MSSQL_PASSWORD, defaulting to what scripts/with-server.sh starts.
using System.Collections.Specialized;
using System.Data;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;

string server = args.Length > 0 ? args[0] : "127.0.0.1," + (Environment.GetEnvironmentVariable("PNP_MSSQL_PORT") ?? "14330");
string user = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("PNP_MSSQL_USER") ?? "postgres";
string password = args.Length > 2 ? args[2] : Environment.GetEnvironmentVariable("PNP_MSSQL_PASSWORD") ?? "Plant3d";
// The suffix is the UTC time as fourteen digits, year down to second, so runs made at least a
// second apart each get a new database of their own.
string db = "PlantExample" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
// The keys are SqlClient connection-string keywords; Initial Catalog names the database that
// CreateDatabase makes and that Connect then opens, so both calls must get this same dictionary.
Dictionary<string, object> parameters = new Dictionary<string, object>
{
	["Data Source"] = server, ["User ID"] = user, ["Password"] = password, ["Integrated Security"] = false, ["Initial Catalog"] = db,
};

PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
Console.WriteLine($"CreateDatabase {db}: attached={engine.CreateDatabase(parameters)}");
engine.Connect(parameters);
Console.WriteLine($"Connect: {engine.DbName}, ping={engine.PingServer()}, connection {engine.GetCurrentConnectionId()}, file {engine.DatabaseFileName(parameters)}");

DataTable part = new DataTable("Part");
part.Columns.Add("id", typeof(int));
part.Columns.Add("tag", typeof(string)).MaxLength = 40;
part.PrimaryKey = new[] { part.Columns[0] };
engine.CreateTable(part, null);
DataTable valve = new DataTable("Valve");
valve.Columns.Add("id", typeof(int));
valve.Columns.Add("size", typeof(double));
// The ISCOUNTER extended property marks seq as a counter column, which is what lets
// GetCounter("Valve", "seq") serve it below.
valve.Columns.Add("seq", typeof(long)).ExtendedProperties[PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER] = true;
valve.PrimaryKey = new[] { valve.Columns[0] };
// Part is passed as the base table, and the next line then looks for a view named Valve_PNP.
engine.CreateTable(valve, part);
Console.WriteLine($"CreateTable: Part={engine.TableExists("Part")}, Valve={engine.TableExists("Valve")}, view Valve_PNP={engine.TableExists("Valve_PNP")}");

part.Rows.Add(1, "V-101");
part.Rows.Add(2, "V-102");
part.Rows.Add(3, "P-301");
// The three rows were added after the table was made, so they are all in the Added state and the
// adapter inserts each of them.
Console.WriteLine($"Table adapter: {engine.UpdateTable(part)} rows written");
DataTable valves = valve.Clone();
// The base engine caches counters by name, so both calls get the same counter and the two valves
// take consecutive values.
valves.Rows.Add(1, 2.5, engine.GetCounter("Valve", "seq").NextValue);
valves.Rows.Add(2, 4.0, engine.GetCounter("Valve", "seq").NextValue);
engine.BulkCopy(valve, valves.CreateDataReader());
Console.WriteLine("BulkCopy: 2 valves");

void Print(string what, IDataReader reader)
{
	// Disposing the reader here also disposes the command behind it when it is a PnPDbDataReader.
	using (reader)
	{
		while (reader.Read())
		{
			object[] values = new object[reader.FieldCount];
			reader.GetValues(values);
			Console.WriteLine($"{what}: {string.Join(", ", values)}");
		}
	}
}
PnPSelectFilter filter = new PnPSelectFilter { Expression = new PnPCompareExpression("tag", "<>", "P-301") };
Print("GetReader Part where tag <> 'P-301'", engine.GetReader("Part", "id", null, filter, null, false, null));
Print("GetViewReader Valve", engine.GetViewReader("Valve", "id", null, null, null, false, null));
// The column name goes through the engine's ToIdentifier and 3 through FormatValue, which writes
// numbers in the invariant culture, so only the valve of size 4.0 passes.
string condition = new PnPCompareExpression("size", ">", 3).ToSQLString(engine.FilterFormatter);
Print("Select command Valve where " + condition, engine.CreateSelectCommand("Valve", condition, new StringCollection { "id", "size" }, false, null).ExecuteReader());

// This is the counter cached above, so it carries on after the two values the valves took; if it
// starts at 1, as in the counter tests, it prints 3, 4, 5.
PnPDataObjects.PnPCounter counter = engine.GetCounter("Valve", "seq");
Console.WriteLine($"Counter: {counter.NextValue}, {counter.NextValue}, {counter.NextValue}");

engine.StartTransaction();
engine.DeleteRows("Part", "id", new LinkedList<int>(new[] { 3 }));
engine.CommitTransaction();
engine.StartTransaction();
// No row ids are given, and this delete is rolled back on the next line, so the read below should
// still show ids 1 and 2.
engine.DeleteRows("Part", "id", null);
engine.AbortTransaction();
Print("After a committed delete of 3 and an aborted delete of all", engine.GetReader("Part", "id", null, null, new StringCollection { "id" }, false, null));

// The tests show that a drop made under dbo leaves the engine disconnected, while one made under
// another schema does nothing.
engine.DropDatabase();
Console.WriteLine($"DropDatabase: connected={engine.IsConnected}");
