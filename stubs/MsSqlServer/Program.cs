// Stand-in for SQL Server: a small TDS server for Microsoft.Data.SqlClient that hands every
// statement to PostgreSQL (one Npgsql connection per client connection).
// Settings: PNP_MSSQL_PORT (the port on 127.0.0.1, default 14330) and MSSQL_STANDIN_PG (the
// Npgsql connection string of the PostgreSQL server, with a role that may set up the catalog).
using System.Net;
using System.Net.Sockets;
using Npgsql;

namespace MsSqlServer
{
	public static class Program
	{
		public static string PgServer;

		public static void Main()
		{
			int port = int.Parse(Environment.GetEnvironmentVariable("PNP_MSSQL_PORT") ?? "14330");
			PgServer = Environment.GetEnvironmentVariable("MSSQL_STANDIN_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres";
			string catalog = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("MsSqlServer.catalog.sql")).ReadToEnd();
			foreach (string db in new[] { "postgres", "template1" })
			{
				using NpgsqlConnection conn = new NpgsqlConnection(PgServer + ";Pooling=false;Database=" + db);
				conn.Open();
				new NpgsqlCommand(catalog, conn).ExecuteNonQuery();
			}
			TcpListener listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("listening on 127.0.0.1:" + port);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				client.NoDelay = true;
				new Thread(() => new TdsSession(client).Run()) { IsBackground = true }.Start();
			}
		}
	}
}
