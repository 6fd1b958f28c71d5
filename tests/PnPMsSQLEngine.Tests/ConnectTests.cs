/*
 * Tests of how the engine connects: by parameters, or over a connection that is already open, with
 * or without taking ownership of it. They check that a second Connect is refused, that a
 * connection which is not a SqlConnection is refused, and that a wrong password comes back as SQL
 * Server's own login failure. They also check which Data Source values count as this machine, and
 * that CommandTimeout follows the PlantSqlCommandTimeout environment variable.
 */
using System.Data;
using System.Reflection;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.DbEngine;
using Microsoft.Data.SqlClient;
using Xunit;

namespace PnPMsSQLEngine.Tests
{
	public class ConnectTests
	{
		/// <summary>
		/// Every member of this proxy returns null; it gives an IDbConnection that is not a
		/// SqlConnection, which Connect must reject with BadConnectionParams.
		/// </summary>
		public class NotSqlConnection : DispatchProxy
		{
			protected override object Invoke(MethodInfo targetMethod, object[] args) => null;
		}

		/// <summary>
		/// Sets the protected Connection without ever opening it, so IsLocalDatabase can be judged
		/// from the Data Source alone, with no server behind that name.
		/// </summary>
		class UnopenedEngine : PnPMsSQLDbEngine
		{
			public UnopenedEngine(string dataSource)
			{
				Connection = new SqlConnection("Data Source=" + dataSource);
			}
		}

		[Fact]
		public void ConnectByParametersPingAndDisconnect()
		{
			PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
			engine.Connect(Server.Params());
			Assert.True(engine.IsConnected);
			Assert.True(engine.IsServerDbms);
			Assert.True(engine.PingServer());
			object id = engine.GetCurrentConnectionId();
			Assert.NotEqual(Guid.Empty, id);
			Assert.Contains(id, engine.GetAllActiveConnectionIds());
			Assert.False(engine.IsLocalDatabase);
			// A second Connect on a connected engine throws AlreadyConnected instead of replacing
			// the connection.
			Assert.Equal(PnPCompletionStatus.AlreadyConnected, Assert.Throws<PnPException>(() => engine.Connect(Server.Params())).Status);
			// Kept before Disconnect, which sets Connection to null, so the state of the
			// connection can still be checked afterwards.
			SqlConnection conn = (SqlConnection)engine.Connection;
			engine.Disconnect();
			Assert.False(engine.IsConnected);
			Assert.Equal(ConnectionState.Closed, conn.State);
		}

		[Fact]
		public void ConnectOverAnOpenConnectionClosesItOnlyWhenOwned()
		{
			foreach (bool owned in new[] { false, true })
			{
				using SqlConnection conn = new SqlConnection("Data Source=" + Server.Address + ";User ID=" + Server.Params()["User ID"]
					+ ";Password=" + Server.Params()["Password"] + ";Encrypt=false;MultipleActiveResultSets=true");
				conn.Open();
				PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
				// The last argument is takeOwnership; the loop runs false first, then true.
				engine.Connect(conn, new Dictionary<string, object>(), PnPDbEngine.PnPConnectionMode.Reader, owned);
				Assert.True(engine.PingServer());
				engine.Disconnect();
				Assert.Equal(owned ? ConnectionState.Closed : ConnectionState.Open, conn.State);
			}
			IDbConnection other = DispatchProxy.Create<IDbConnection, NotSqlConnection>();
			Assert.Equal(PnPCompletionStatus.BadConnectionParams, Assert.Throws<PnPException>(
				() => new PnPMsSQLDbEngine().Connect(other, new Dictionary<string, object>(), PnPDbEngine.PnPConnectionMode.Reader, false)).Status);
		}

		[Fact]
		public void WrongPasswordFailsAsALoginFailure()
		{
			Dictionary<string, object> p = Server.Params();
			p["Password"] = "not the password";
			SqlException e = Assert.Throws<SqlException>(() => new PnPMsSQLDbEngine().Connect(p));
			// 18456 is SQL Server's number for a failed login.
			Assert.Equal(18456, e.Number);
		}

		[Fact]
		public void LocalDatabaseIsThisMachineWithOrWithoutAnInstance()
		{
			foreach (string alias in new[] { ".", "(local)", "LocalHost", Environment.MachineName })
			{
				Assert.True(new UnopenedEngine(alias).IsLocalDatabase);
			}
			Dictionary<string, object> p = Server.Params();
			p["Data Source"] = "localhost\\PLANT," + Server.Address.Split(',')[1];
			PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
			engine.Connect(p);
			Assert.True(engine.IsLocalDatabase);
			engine.Disconnect();
		}

		[Fact]
		public void CommandTimeoutFollowsPlantSqlCommandTimeout()
		{
			PnPMsSQLDbEngine engine = new PnPMsSQLDbEngine();
			Assert.Equal(30, engine.CommandTimeout);
			// The variable is read when the property is read, not when the engine is built;
			// finally clears it so the default of 30 holds again for later readers.
			Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", "7");
			try
			{
				Assert.Equal(7, engine.CommandTimeout);
			}
			finally
			{
				Environment.SetEnvironmentVariable("PlantSqlCommandTimeout", null);
			}
		}
	}
}
