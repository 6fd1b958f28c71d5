//*
//*
//*  SCOPE
//*    Implementation for SQLServer database engine.
//*
//*  ABSTRACT
//*
//******************************************************************************

using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Collections.Specialized;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;
using Autodesk.ProcessPower.DataObjects.Expression;
using Autodesk.ProcessPower.DataObjects.DataTypes;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
	/*
	 *   SQLServer database engine.
	 */
	
	/// <summary>
	/// DB engine implementation for MS SQL Server.
	/// </summary>
	public class PnPMsSQLDbEngine : PnPDbEngine
	{
		private PnPSQLFormatter					m_sqlformatter;				// SQL formatter.
		private string							m_connstring;
		private string							m_schema;					// Schema.

		public PnPMsSQLDbEngine()
			: base()
		{
			m_sqlformatter = new PnPMsSQLFormatter(this, true);
			m_connstring = String.Empty;
		}

		public override PnPDbEngine.EngineType GetEngineType()
		{
			return(PnPDbEngine.EngineType.MSSQL);
		}
	
		public int CommandTimeout
		{
			get
			{
				// Without the environment variable, or with a value Int32.Parse rejects, the
				// timeout is 30 seconds. The variable is read again on every access.
				int commandTimeout = 30;
				try 
				{
					string timeoutString = System.Environment.GetEnvironmentVariable("PlantSqlCommandTimeout");
					if (timeoutString != null)
					{
						// Zero means no limit for SqlCommand. A negative number parses fine but
						// throws later, when it is assigned to CommandTimeout.
						commandTimeout = Int32.Parse(timeoutString);
					}
				} 
				catch { }

                return commandTimeout;
			}
		}

		/// <summary>
		/// Create a new database.
		/// </summary>
		/// <param name="parameters">connection parameters</param>
		/// <returns>true if a new database was created.</returns>
		public override bool CreateDatabase(Dictionary<string, object> parameters) 
		{
			// A null dictionary is rejected before any connection is made.
			if (parameters == null)
			{
				throw new NullReferenceException();
			}

			string dbname = string.Empty;
			string dbfile = string.Empty;
			string schema = String.Empty;
			bool bAttach = false;
			bool bGrantPublicRole = true;

			//Extract the parameters that pertain to the creation
			//of the database and then create the database.
			Dictionary<string, object> extendedParameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			foreach (string key in parameters.Keys) 
			{
				// Only "Initial Catalog" and "AttachDBFilename" match in any case. "Attach",
				// "GrantPublicRole" and "Schema" must match exactly; other casings fall through to
				// the connection string keys.
				if (string.Compare(key, "Initial Catalog", StringComparison.OrdinalIgnoreCase) == 0)
				{
					dbname = Convert.ToString(parameters[key]);
				} 
				else if (string.Compare(key, "AttachDBFilename", StringComparison.OrdinalIgnoreCase) == 0) 
				{
					dbfile = Convert.ToString(parameters[key]);
				}
				else if (string.Compare(key, "Attach", StringComparison.Ordinal) == 0) 
				{
					bAttach = Convert.ToBoolean(parameters[key]);
				}
				else if (string.Compare(key, "GrantPublicRole", StringComparison.Ordinal) == 0)
				{
					bGrantPublicRole = Convert.ToBoolean(parameters[key]);
				}
				else if (string.Compare(key, "Schema", StringComparison.Ordinal) == 0)
				{
					schema = Convert.ToString(parameters[key]);
				}
                else
                {
                    // Every key not consumed above goes into the connection string.
                    // SqlConnectionStringBuilder.Add throws for a keyword it does not know, and
                    // two keys differing only in case throw here.
                    extendedParameters.Add(key, parameters[key]);
                }
			}
		
			CreateDatabase(extendedParameters, dbname, schema, dbfile, bAttach, bGrantPublicRole);
			// The return value is the Attach flag as given, not a test of whether anything was
			// created.
			return bAttach;
		}

		private void CreateDatabase(Dictionary<string, object> parameters,
                                    string dbname,
                                    string schema,
                                    string dbfile,
                                    bool bAttach,
                                    bool bGrantPublicRole) 
		{
			SqlConnectionStringBuilder stringBuilder = new SqlConnectionStringBuilder();

			foreach (string key in parameters.Keys) 
			{
				stringBuilder.Add
                (
					key, 
					parameters[key]
				);
			}

            
			// The target database may not exist yet, so the session starts in master. The catalog
			// given by the caller is used only by name in the statements below.
			stringBuilder["Initial Catalog"] = "master";			//Connect to master db.
			stringBuilder.Encrypt = false;
			string connstring = stringBuilder.ConnectionString;

			using (SqlConnection conn = new SqlConnection()) 
			{
				conn.ConnectionString = connstring;								//Assign conn string and connect.
				conn.Open();

				string sqlstr = string.Empty;									//Init SQLCommand.
                string ldfFile    = string.Empty;                               //New LDF location.

				if (String.IsNullOrEmpty(dbfile) == false)
				{
                    // The log file sits beside the data file with the extension swapped, for
                    // example "plant.mdf" becomes "plant.ldf". sp_attach_db receives both paths.
                    ldfFile = Path.ChangeExtension(dbfile, "ldf");
				}
				
				bool bDatabaseExists = false;

				using (SqlCommand command = conn.CreateCommand())
				{
					// Stored before any statement runs, so DropDatabase sees this schema even if a
					// later step throws.
					m_schema = schema;						// Remember the schema of newly created database.

					if (bAttach == false)
					{
						// Make sure database does not exist.
						command.CommandText = string.Format(
                            CultureInfo.InvariantCulture, 
                            "select name from master.dbo.sysdatabases where [name]='{0}'", 
                            dbname.Replace("'", "''"));

						// ExecuteScalar returns null when no row matches, which means the database
						// is absent.
						bDatabaseExists = command.ExecuteScalar() != null;
						if (bDatabaseExists == false)
						{
							// Create the database.
							sqlstr = string.Format(
                                CultureInfo.InvariantCulture, 
                                "create database [{0}]", 
                                dbname.Replace("]", "]]"));
						}
					} 
					else
					{
						// Attach database.
						if (String.IsNullOrEmpty(dbfile))
						{
							throw PnPException.Create(PnPCompletionStatus.InvalidAttachDBFileName);
						}

						sqlstr = string.Format(
                            CultureInfo.InvariantCulture, 
                            "exec sp_attach_db '{0}','{1}','{2}'", 
                            dbname.Replace("'", "''"), 
                            dbfile.Replace("'", "''"), 
                            ldfFile.Replace("'", "''"));
					}
					// In the attach path bDatabaseExists stays false, so the attach always runs.
					// When a database of that name already exists, nothing is created and the
					// steps below run against the existing one.
					if (bDatabaseExists == false)
					{
						command.CommandText = sqlstr;
						command.ExecuteNonQuery();

                        // Turn on RCSI so that SQL uses row versions for readers instead of locking.
                        command.CommandText = string.Format(
                            CultureInfo.InvariantCulture,
                            "alter database [{0}] set read_committed_snapshot on",
                            dbname.Replace("]", "]]"));
                        command.ExecuteNonQuery();
					}
					// The grant and the schema below must run inside the new database, so the
					// session switches to it first.
					command.CommandText = string.Format(
                        CultureInfo.InvariantCulture, 
                        "use [{0}]", 
                        dbname.Replace("]", "]]"));
					command.ExecuteNonQuery();

					// Control is granted to public only on a database this call created or
					// attached, never on one that already existed.
					if (bDatabaseExists == false && bGrantPublicRole)
					{
						command.CommandText = "grant control to public";
						command.ExecuteNonQuery();
					}

					// Create schema if one is specified.
					if (String.IsNullOrEmpty(schema) == false)
					{
						command.CommandText = string.Format(
                            CultureInfo.InvariantCulture, 
                            "create schema [{0}]", 
                            schema.Replace("]", "]]"));
						command.ExecuteNonQuery();
					}

					// Switch back to the master database.
					command.CommandText = "use [master]";
					command.ExecuteNonQuery();
				}
				conn.Close();
			}
		}
	
		/// <summary>
		/// Drop a database.
		/// </summary>
		public override void DropDatabase() 
		{
			//
			//Drop command only works if the database schema is "dbo"
			//
			if (String.IsNullOrEmpty(m_schema) == false &&
				string.Compare(m_schema, "dbo", StringComparison.OrdinalIgnoreCase) != 0) 
			{
                // we can't drop the database.  It's not ours.
				return;
			}

			// The database name comes from the open connection, so the engine must be connected to
			// the database being dropped.
			SqlConnection sqlConn = (SqlConnection)this.Connection;
            string dbname = sqlConn.Database;

			SqlCommand command = sqlConn.CreateCommand();
			// A database cannot be dropped while a session is using it, so this session moves to
			// master first.
			command.CommandText = "use [master]";
			command.ExecuteNonQuery();                 

            // This kills every session attached to the database, one spid at a time in ascending
            // order. Each pass finds the next spid above the last one, so the loop ends after the
            // highest. This session is already in master and is not among them.
            command.CommandText = String.Format(
                CultureInfo.InvariantCulture,
                "DECLARE @spid int SELECT @spid = min(spid) from master.dbo.sysprocesses where dbid = db_id('{0}') WHILE @spid IS NOT NULL BEGIN EXECUTE ('KILL ' + @spid) SELECT @spid = min(spid) from master.dbo.sysprocesses where dbid = db_id('{0}') AND spid > @spid END",
                dbname.Replace("'", "''"));
            command.ExecuteNonQuery();

			command.CommandText = String.Format(
                CultureInfo.InvariantCulture, 
                "drop database [{0}]", 
                dbname.Replace("]", "]]"));                                            
			command.ExecuteNonQuery();

            // The engine's connection now points at master of a dropped database, so it is
            // released.
            Disconnect();
		}
		
        /// <summary>
        /// Gets the file name of the database file.
        /// </summary>
        /// <param name="parameters">connection parameters</param>
        /// <returns>The database file name or <see cref="String.Empty"/> if could not be found</returns>
        public override string DatabaseFileName(Dictionary<string, object> parameters)
        {
            if (parameters == null)
            {
                throw new NullReferenceException();
            }

            string dbname = string.Empty;

            Dictionary<string, object> sqlParams = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in parameters.Keys)
            {
                if (string.Compare(key, "Initial Catalog", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    dbname = Convert.ToString(parameters[key]);
                }
                else if (string.Compare(key, "AttachDBFilename", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The value is converted and discarded. A value that cannot be converted
                    // throws here, before the try block, and the key is kept out of the connect
                    // parameters.
                    Convert.ToString(parameters[key]);
                }
                else if (string.Compare(key, "Attach", StringComparison.Ordinal) == 0)
                {
                    // Same as above: the value is converted only to be thrown away, and the key is
                    // not passed on.
                    Convert.ToBoolean(parameters[key]);
                }
                else
                {
                    sqlParams.Add(key, parameters[key]);
                }
            }

            string dataSourceFile = String.Empty;
            bool needToDisconnect = false;

            try
            {
                // The engine connects only when needed, and disconnects in finally only if this
                // call made the connection. An existing connection stays open.
                if (IsConnected == false)
                {
                    Connect(sqlParams);
                    needToDisconnect = true;
                }

                using (SqlCommand sqlCommand = new SqlCommand(
                    String.Format(CultureInfo.CurrentCulture, "Select physical_name from [{0}].sys.database_files where type_desc='ROWS'", dbname.Replace("]", "]]")),
                    (SqlConnection)this.Connection))
                {
                    sqlCommand.Transaction = (SqlTransaction)this.Transaction;
                    sqlCommand.Prepare();
                    using (SqlDataReader reader = sqlCommand.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            dataSourceFile = reader.GetString(0);
                        }
                        reader.Close();
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (needToDisconnect)
                {
                    Disconnect();
                }
            }

            return dataSourceFile;
        }

        /// <summary>
        /// Open a database for the current holder. Use the server/DSN settings first.
        /// </summary>
        /// <param name="parameters">connection parameters</param>
        /// The connection parameters are the subset of what is allowed for the SqlConnection.ConnectionString property:
        /// Attach DB FIlename
        /// Initial Catalog
        /// Integrated Security
        /// Persist Security Info
        /// User ID
        /// Password
        /// Server
        /// Add "Mars=true".
        public override void Connect(Dictionary<string, object> parameters)
        {
            // Without an explicit mode the engine connects as Reader.
            Connect(parameters, PnPDbEngine.PnPConnectionMode.Reader);
        }

        /// <summary>
        /// Open a database for the current holder. Use the server/DSN settings first.
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="mode"></param>
        /// The connection parameters are the subset of what is allowed for the SqlConnection.ConnectionString property:
        /// Attach DB FIlename
        /// Initial Catalog
        /// Integrated Security
        /// Persist Security Info
        /// User ID
        /// Password
        /// Server
        /// Add "Mars=true".
        public override void Connect(Dictionary<string, object> parameters, PnPDbEngine.PnPConnectionMode mode)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder();
            // These defaults are set before the loop, so any matching key supplied by the caller
            // overrides them, Integrated Security included.
            builder.Pooling = true;
            builder.ConnectTimeout = 10;
            builder.IntegratedSecurity = true;
            builder.MultipleActiveResultSets = true;
            builder.Encrypt = false;

            string schema = "dbo";
            foreach (KeyValuePair<string, object> item in parameters)
            {
                if (string.Compare(item.Key, "schema", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // "schema" is not a connection string keyword, so it is kept out of the
                    // builder. A non-string value throws InvalidCastException.
                    schema = (string)item.Value;
                }
                else
                {
                    // Keys the builder rejects, and values it cannot convert, are dropped without
                    // notice.
                    try
                    {
                        builder[item.Key] = item.Value;
                    }
                    catch
                    {
                    }
                }
            }

            Connect(builder.ConnectionString, schema, mode);
        }

        /// <summary>
        /// Connects to the database via the specified connection.
        /// The connection will be re-used.  No extra copy is made.
        /// If <paramref name="takeOwnership"/> is true, then the connection will be taken over by the engine.  In
        /// this case, the caller must not close it since the engine will close it.
        /// This method can be used to get several engines to use the same db connection, for example, to 
        /// share the same transaction.  Only one thread can use the connection at once.
        /// </summary>
        /// <param name="iconn">The database connection to be used</param>
        /// <param name="parameters">how to open the database</param>
        /// <param name="mode">The connection mode.</param>
        /// <param name="takeOwnership">If true, then the engine will take ownership of the connection.  Don't call Close() on it.</param>
        /// The connection parameters are the subset of what is allowed for the SqlConnection.ConnectionString property:
        /// Attach DB FIlename
        /// Initial Catalog
        /// Integrated Security
        /// Persist Security Info
        /// User ID
        /// Password
        /// Server
        /// Add "Mars=true".
        public override void Connect(IDbConnection iconn, Dictionary<string, object> parameters, PnPConnectionMode mode, bool takeOwnership)
        {
            // An engine holds one connection at a time, so a second connect throws instead of
            // replacing it.
            if (IsConnected)
            {
                throw PnPException.Create(PnPCompletionStatus.AlreadyConnected);
            }

            SqlConnection conn = iconn as SqlConnection;
            if (conn == null)
            {
                throw PnPException.Create(PnPCompletionStatus.BadConnectionParams);
            }

            string schema = "dbo";
            // The lookup uses the caller's dictionary comparer. With a default dictionary only the
            // exact key "schema" is found, unlike the other overload, which matches any case.
            if (parameters.ContainsKey("schema"))
            {
                schema = (string) parameters["schema"];
            }

            Mode = mode;

            using (SqlCommand command = conn.CreateCommand()) 
            {
                // This changes the session of the caller's connection too, and stays in effect for
                // anyone else sharing it. With it off, too-long strings are cut to fit instead of
                // failing.
                command.CommandText = "set ansi_warnings off";		// Truncate too-long data silently.
                command.ExecuteNonQuery();
            }
		
            Connection = conn;
            // With takeOwnership false the engine never closes this connection on Disconnect; the
            // caller keeps that duty.
            OwnConnection = takeOwnership;
            DbName = String.Format(CultureInfo.InvariantCulture, "{0}\\{1}", conn.DataSource, conn.Database);
            // For an opened connection, SqlConnection hides the password here unless Persist
            // Security Info is set.
            m_connstring = conn.ConnectionString;
            m_schema = schema;
        }

        /// <summary>
        /// Shared implementation of Connect() methods.
        /// </summary>
        /// <param name="connstring"></param>
        /// <param name="schema"></param>
        /// <param name="mode"></param>
        private void Connect(string connstring, string schema, PnPDbEngine.PnPConnectionMode mode)
        {
            // Same rule as the other overload: a second connect throws instead of replacing the
            // connection.
            if (IsConnected) 
            {
            	throw PnPException.Create(PnPCompletionStatus.AlreadyConnected);
            }

            Mode = mode;

            SqlConnection conn = new SqlConnection();
            conn.ConnectionString = connstring;
            conn.Open();

            using (SqlCommand command = conn.CreateCommand()) 
            {
                // Same session setting as for a borrowed connection. Every connection the engine
                // uses truncates over-long data silently.
                command.CommandText = "set ansi_warnings off";		// Truncate too-long data silently.
                command.ExecuteNonQuery();
            }
		
            // The connection is stored only after it opened and the setting ran.
            Connection = conn;
            DbName = String.Format(CultureInfo.InvariantCulture, "{0}\\{1}", conn.DataSource, conn.Database);
            m_connstring = connstring;
            m_schema = schema;
        }

		/// <summary>
		/// Close the database.
		/// </summary>
		public override void Disconnect() 
		{
			base.Disconnect();
		}

		/// <summary>
		/// if the database is local to the machine
		/// </summary>
		public override bool IsLocalDatabase
		{
			get
			{
				// Without a SQL Server connection the database is reported as not local.
				SqlConnection conn = this.Connection as SqlConnection;

				if (conn == null)
				{
					return false;
				}

				string dataSource = conn.DataSource;
				// A "server\instance" source is cut to the server part, for example
				// "(local)\SQLEXPRESS" becomes "(local)". A leading backslash (index 0) keeps the
				// whole string.
				int indexOfBackslash = dataSource.IndexOf('\\');
				string computerName = dataSource;
				if (indexOfBackslash > 0) 
				{
					computerName = dataSource.Substring(0, indexOfBackslash);
				}
				// These local aliases are replaced by the machine name so that one comparison
				// covers them all. A source with a protocol prefix or a port does not match and
				// counts as remote.
				if ((string.Compare(computerName, ".", StringComparison.OrdinalIgnoreCase) == 0) ||
					 (string.Compare(computerName, "(local)", StringComparison.OrdinalIgnoreCase) == 0) ||
					 (string.Compare(computerName, "localhost", StringComparison.OrdinalIgnoreCase) == 0))
				{
					computerName = System.Environment.MachineName;
				}
				
				if (string.Compare(computerName, System.Environment.MachineName, StringComparison.OrdinalIgnoreCase) == 0) 
				{
					return true;
				}
				else 
				{
					return false;
				}
			}
		}	

		/// <summary>
		/// if this engine is a database server (Eg. SQLServer, Oracle)
		/// </summary>
		public override bool IsServerDbms 
		{ 
			get 
			{
				return true;
			}
		}

		/// <summary>
		/// Compact a database (Release unused resources).
		/// </summary>
		/// <param name="counters">Result: collection of (counter,new_value) pairs</param>
		public override void CompactDatabase(System.Collections.Generic.LinkedList<KeyValuePair<string, string>> counters) 
		{
		}

		/// <summary>
		/// Get the Schema
		/// </summary>
		public string Schema
		{
			get{return(m_schema);}
		}

		/// <summary>
		/// Compact a database (Release unused resources).
		/// </summary>
		/// <param name="dbname">Database name.</param>
		internal void CompactDatabase(string dbname, System.Collections.Generic.LinkedList<KeyValuePair<string, string>> counters)
		{
		}

        /// <summary>
        /// Backup a database (and its schema)
        /// </summary>
        public override void BackupDatabase()
        {
            /*
             * Do nothing
             */
        }

        /// <summary>
        /// Start a transaction. There can be only one transaction open at a time for a given engine.
        /// Specifying a transaction locks the database until the transaction is completed.  In a commit,
        /// changes are committed to the database.  In an abort, no changes are made.
        /// </summary>
        public override void StartTransaction()
        {
            // Databases created by this engine use row versions for read committed readers, so
            // this default level does not block on writers there.
            StartTransaction(IsolationLevel.ReadCommitted);
        }
		
		/// <summary>
		/// Create a select command.
		/// The select command is used to fetch rows from a single table.
		/// Use the FilterBlock interface on the select command to specify the filter condition.
		/// </summary>
		/// <param name="tabname">Name of table in the database to query</param>
		/// <param name="condition">where condition</param>
		/// <param name="sellist">Specify the list of columns to be fetched (a subset of all
		/// columns).  Specify a null to get all columns.
		/// </param>
		/// <param name="bDistinct">Specify true to obtain only distinct rows.</param>
		/// <param name="orderBy">The sort order</param>
		/// <returns>A select command</returns>
		public override PnPDbSelectCommand CreateSelectCommand(string tabname, string condition, StringCollection sellist, bool bDistinct, List<PnPSortItem> orderBy)
		{
			// The select command receives this engine and formats its own statement.
			return new PnPMsSQLSelectCommand(this, tabname, condition, sellist, bDistinct, orderBy);
		}

        /// <summary>
        /// Test if the table has any rows.
        /// </summary>
        /// <param name="tabname"></param>
        /// <returns>true if table has any rows. </returns>
        public override bool TableHasRows(string tabname)
        {
            StringBuilder sqlstr = new StringBuilder(16000);
            //
            //Check engine.
            //
            CheckEngine();

            try
            {
                //
                //Construct SQLCommand.
                //
                sqlstr.Append(String.Format(CultureInfo.InvariantCulture, "select count (*) from [{0}].", m_schema));
                sqlstr.Append(ToIdentifier(tabname));
                using (SqlCommand command = new SqlCommand(sqlstr.ToString(), (SqlConnection)this.Connection))            // Construct sqlcommand
                {
                    command.Transaction = (SqlTransaction)this.Transaction;
                    command.CommandTimeout = CommandTimeout;
                    command.Prepare();
                    object result = command.ExecuteScalar();

                    if (result != null && !Convert.IsDBNull(result))
                    {
                        return Convert.ToInt32(result) > 0;
                    }
                }
            }
            catch (SqlException sqlexc)
            {
                //
                //Set Errors.
                //
                HandleException(sqlexc);
            }
            catch (Exception exc)
            {
                //
                //Set Errors.
                //
                HandleException(exc);
            }
            // Reached when the count was null or a handled error did not rethrow.
            return false;
        }

        /// <summary>
        /// Get a datareader.
        /// </summary>
        /// <param name="tabname">Table name to use</param>
        /// <param name="pkname">Primary key name in the table</param>
        /// <param name="rowids">array of rowid. Use null for no restriction.</param>
        /// <param name="filter">A select filter.  Use null for no filter.</param>
        /// <param name="sellist">Select list (StringCollection). Use null for all columns.</param>
        /// <param name="bDistinct"></param>
        /// <param name="orderBy">The sort order</param>
        /// <returns>A data reader</returns>
        public override IDataReader GetReader(string tabname,
                                              string pkname,
                                              LinkedList<int> rowids,
                                              PnPSelectFilter filter,
                                              StringCollection sellist,
                                              bool bDistinct,
                                              List<PnPSortItem> orderBy)
        {
            SqlCommand command = null;              // SQLCommand for reader.
            IDataReader dbreader = null;			// IDataReader for the method to return.
            StringBuilder sqlstr = new StringBuilder(16000);	// SQLCommand.

            //
            //Check engine.
            //
            CheckEngine();

            try
            {
                //
                //No rowids specified.
                //
                if (rowids != null && rowids.Count == 0)
                {
                    // An empty list returns null rather than an empty reader, while a null list
                    // means no restriction at all.
                    return null;
                }

                //
                //Construct SQLCommand.
                //
                sqlstr.Append("select ");
                if (bDistinct)
                {
                    sqlstr.Append("distinct ");
                }

                //
                //Setup a list of columns.
                //
                if (sellist == null || sellist.Count == 0)
                {
                    sqlstr.Append("*");
                }
                else
                {
                    // bFirst turns true after the first name is written, so commas go only between
                    // names.
                    bool bFirst = false;
                    foreach (string colname in sellist)
                    {
                        if (bFirst)
                        {
                            sqlstr.Append(",");
                        }
                        sqlstr.Append(ToIdentifier(colname));
                        bFirst = true;
                    }
                }

                //
                //Construct from.
                //
                sqlstr.Append(string.Format(CultureInfo.InvariantCulture, " from [{0}].", m_schema));
                sqlstr.Append(ToIdentifier(tabname));

                //
                //Setup condition.
                //
                bool bCondition = false;
                // Row ids are ignored when no key name is given, and then every row matches unless
                // a filter applies.
                if (rowids != null && rowids.Count > 0 && String.IsNullOrEmpty(pkname) == false)
                {
                    sqlstr.Append(" where ");
                    AppendPkCondition(sqlstr, pkname, rowids);
                    bCondition = true;
                }

                if (filter != null && filter.Expression != null)
                {
                    string strFilter = null;
                    strFilter = filter.Expression.ToSQLString(m_sqlformatter);
                    if (bCondition == true)
                    {
                        sqlstr.Append(" and ");
                        sqlstr.Append(strFilter);
                    }
                    else
                    {
                        sqlstr.Append(" where ");
                        sqlstr.Append(strFilter);
                    }
                }

                //
                //Setup order by.
                //
                if (orderBy != null && orderBy.Count > 0)
                {
                    bool bFirst = false;
                    sqlstr.Append(" order by ");
                    foreach (PnPSortItem sitem in orderBy)
                    {
                        if (bFirst)
                        {
                            sqlstr.Append(",");
                        }
                        else
                            bFirst = true;
                        sqlstr.Append(ToIdentifier(sitem.SortColumn));
                        if (sitem.SortDirection == ListSortDirection.Descending)
                            sqlstr.Append(" desc");
                    }
                }

                command = new SqlCommand(sqlstr.ToString(), (SqlConnection)this.Connection);// Construct sqlcommand
                command.Transaction = (SqlTransaction)this.Transaction;
                command.CommandTimeout = CommandTimeout;
                command.Prepare();
                // The command is handed to the wrapper together with its reader and is not
                // disposed here.
                dbreader = new PnPDbDataReader(command, command.ExecuteReader());	// SQL Server data reader.
            }
            catch (SqlException sqlexc)
            {
                // The command is disposed only on failure; on success the reader holds it.
                if (command != null)
                {
                    command.Dispose();
                }

                //
                //Set Errors.
                //
                HandleException(sqlexc);
            }
            catch (Exception exc)
            {
                if (command != null)
                {
                    command.Dispose();
                }

                //
                //Set Errors.
                //
                HandleException(exc);
            }
            return (dbreader);
        }

		/// <summary>
		/// Get a view reader.
		/// </summary>
		/// <param name="tabname">Table name to use</param>
		/// <param name="pkname">Primary key name in the table</param>
		/// <param name="rowids">array of rowid. Use null for no restriction.</param>
		/// <param name="filter">A select filter.  Use null for no filter.</param>
		/// <param name="sellist">Select list (StringCollection). Use null for all columns.</param>
		/// <param name="bDistinct"></param>
		/// <param name="orderBy">The sort order</param>
		/// <returns>A data reader</returns>
		public override IDataReader GetViewReader(string tabname,
                                                  string pkname, 
                                                  LinkedList<int> rowids, 
                                                  PnPSelectFilter filter,
                                                  StringCollection sellist,
                                                  bool bDistinct,
                                                  List<PnPSortItem> orderBy)
		{
			// Reads go through the "_PNP" view, so inherited columns from base tables are
			// included.
			string viewName = MakeViewName(tabname);
			return GetReader(viewName, pkname, rowids, filter, sellist, bDistinct, orderBy);
		}
		
		/// <summary>
		/// Delete a rows.
		/// </summary>
		/// <param name="tabname">Table name to use</param>
		/// <param name="pkname">Primary key name in the table</param>
		/// <param name="rowids">array of rowid. Use null for no restriction</param>
		public override void DeleteRows(string tabname, string pkname, LinkedList<int> rowids)
		{
			StringBuilder sqlstr = new StringBuilder(16000);

			try
			{
				//
				//No rowids specified.
				//
				if (rowids != null && rowids.Count == 0)
				{
					return;
				}

				//
				//Construct SQLCommand.
				//
				sqlstr.Append(string.Format(CultureInfo.InvariantCulture, "delete from [{0}].", m_schema));
				sqlstr.Append(ToIdentifier(tabname));
				// With rowids null, or pkname empty, no where clause is added and every row of the
				// table is deleted.
				if (rowids != null && rowids.Count > 0 && String.IsNullOrEmpty(pkname) == false)
				{
					sqlstr.Append(" where ");
	                AppendPkCondition(sqlstr, pkname, rowids);
				}

				using (SqlCommand command = new SqlCommand(sqlstr.ToString(), (SqlConnection)this.Connection))	// Construct sqlcommand
				{
					command.Transaction = (SqlTransaction)this.Transaction;
					command.CommandTimeout = CommandTimeout;
					command.Prepare();
					command.ExecuteNonQuery();
				}
			}
			catch(SqlException sqlexc)
			{
				//
				//Set Errors.
				//
				HandleException(sqlexc);
			}
			catch(Exception exc)
			{
				//
				//Set Errors.
				//
				HandleException(exc);
			}
		}

        /// <summary>
		/// Update affected rowcount.
		/// </summary>
		internal void OnRowUpdated(object sender, SqlRowUpdatedEventArgs e)
		{
            // Listeners are notified before the status is adjusted below, so they see the status
            // the adapter reported.
            this.FireRowUpdated(e);
			if (e.Status == UpdateStatus.ErrorsOccurred)
			{
				DBConcurrencyException dbce = e.Errors as DBConcurrencyException;
				if (dbce != null)
				{
					// A concurrency error here means fewer rows were affected than sent. For a
					// single delete, insert or update statement the status is set to Continue, so
					// the adapter moves on to the remaining rows instead of throwing.
					if (e.RecordsAffected < e.RowCount)
					{
						StatementType stype = e.StatementType;
						switch (stype)
						{
							case StatementType.Delete:
							case StatementType.Insert:
							case StatementType.Update:						
								e.Status = UpdateStatus.Continue;
								break;

							case StatementType.Batch:
							{
								if (dbce.RowCount <= 0)
								{
									// There were no DBConcurrencyExceptions - so we can continue
									break;
								}

								// Get the reason for the record having failed
								DataRow[] failedRows = new DataRow[dbce.RowCount];
								dbce.CopyToRows(failedRows);
					
								// if there are any failed rows that weren't deleted, then error

								bool hasChanges = false;

								// In a batch, the error is cleared only when every failed row is
								// in the Deleted state, since a missing row cannot also be
								// deleted. Any other failed row keeps the ErrorsOccurred status.
								foreach (DataRow row in failedRows)
								{
									if (row.RowState != DataRowState.Deleted)
									{
										hasChanges = true;
										break;
									}
								}
								
								if (hasChanges == false)
								{
									// There are no changes - so we can continue
									e.Status = UpdateStatus.Continue;
								}

								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Called when rows being updated.
		/// </summary>
		internal void OnRowUpdating(object sender, SqlRowUpdatingEventArgs e)
		{
		}

		/// <summary>
        /// Create a DBAdapter for the given table.
        /// </summary>
        /// <param name="tab"></param>
        /// <returns>The data adapter</returns>
        protected override DbDataAdapter CreatePnPGenericAdapter(DataTable tab) 
		{
			SqlDataAdapter dbadapter = new SqlDataAdapter();
            // The batch size comes from the base engine. With values above 1 the update and insert
            // commands run batched, which is why UpdatedRowSource is None on each.
            dbadapter.UpdateBatchSize = UpdateBatchSize;
			dbadapter.RowUpdating += new SqlRowUpdatingEventHandler(OnRowUpdating);
			dbadapter.RowUpdated += new SqlRowUpdatedEventHandler(OnRowUpdated);
			string cmdstr = string.Empty;
			
			SqlCommand command;

			//
			//Setup select command.
			//
			command = new SqlCommand(
                    string.Format(CultureInfo.InvariantCulture, "select * from [{0}].{1}", m_schema, ToIdentifier(tab.TableName)),
                    (SqlConnection)this.Connection);
			// The transaction current at creation time is captured in each command. An adapter
			// built outside a transaction keeps a null transaction afterwards.
			command.Transaction = (SqlTransaction)this.Transaction;
			// No values are read back into the rows after each statement. SqlDataAdapter accepts
			// batched updates only with None or OutputParameters here.
			command.UpdatedRowSource = UpdateRowSource.None;
			command.CommandTimeout = CommandTimeout;
			dbadapter.SelectCommand = command;

			//
			// Update command.
			//
	
			// Create update query.
			cmdstr = string.Format(CultureInfo.InvariantCulture, "update [{0}].{1} set ", m_schema, ToIdentifier(tab.TableName));
			bool bFirst = false;
			for (int i=0;i<tab.Columns.Count ;++i)
			{
				//
				// Don't write counters or timestamps
				//
				if (tab.Columns[i].DataType == typeof(RowVersion))
				{
					continue;
				}

				// Key columns are matched in the where clause and never assigned in the set list.
				if (IsPrimaryKey(tab, tab.Columns[i]))
				{
					continue;
				}

				if (bFirst)
				{
					cmdstr += ",";
				}
				bFirst = true;
				cmdstr += ToIdentifier(tab.Columns[i].ColumnName);
				cmdstr += "=";
				// The number in "D" is the column's position in tab.Columns, not a running count.
				// Skipped columns leave gaps: with a key in column 0, the names are @D1, @D2 and
				// so on. The parameter loop below must skip exactly the same columns so the names
				// match.
				cmdstr += MakeParameterName("D" + i.ToString());
			}
	
			// Add condition.
			DataColumn[] pk = tab.PrimaryKey;
			if ((pk != null) && (pk.Length > 0))
			{
				cmdstr += " where ";
				for (int i=0;i<pk.Length ;++i)
				{
					if (i > 0)
					{
						cmdstr += " and ";
					}
					cmdstr += ToIdentifier(pk[i].ColumnName);
					cmdstr += "=";
					// The number in "K" is the position in the PrimaryKey array. Key parameters
					// are named like @K0Original and are bound from the Original row version, so a
					// row whose key was edited in memory still finds its stored row.
					cmdstr += MakeParameterName("K" + i.ToString()) + "Original";
				}
			}

			// Make command.
			command = new SqlCommand();
			command.Connection = (SqlConnection)this.Connection;
			command.Transaction = (SqlTransaction)this.Transaction;
			command.CommandText = cmdstr;
			command.CommandType = CommandType.Text;
			command.UpdatedRowSource = UpdateRowSource.None;

			command.CommandTimeout = CommandTimeout;
	
			for (int i=0;i<tab.Columns.Count ;++i)
			{
				DataColumn col;
				col = tab.Columns[i];
				if (col.DataType == typeof(RowVersion))
				{
					continue;
				}
				if (IsPrimaryKey(tab, col))
				{
					continue;
				}

				command.Parameters.Add(
				new SqlParameter(
                    /*parameterName*/ MakeParameterName("D" + i.ToString()), 
                    /*dbType*/ TypeToSqlDbType(col), 
                    /*size*/ 0, 
					/*direction*/ ParameterDirection.Input, 
                    /*precision*/ 0, 
                    /*scale*/ 0,
                    /*srcColumn*/ col.ColumnName,
                    /*sourceVersion*/ DataRowVersion.Current, 
                    /*sourceColumnNullMapping*/ false,
                    /*value*/ null,
                    /*xmlSchemaCollectionDatabase*/ String.Empty,
                    /*xmlSchemaCollectionOwningSchema*/ String.Empty,
                    /*xmlSchemaCollectionName*/ String.Empty));
			}
			// This loop must produce the same names, in the same key order, as the where clause
			// above. DataTable.PrimaryKey yields an empty array when there is no key, so this loop
			// then adds nothing.
			for (int i=0;i<pk.Length ;++i)
			{
				DataColumn col;
				col = pk[i];
                command.Parameters.Add(
                new SqlParameter(
                    /*parameterName*/ MakeParameterName("K" + i.ToString()) + "Original", 
                    /*dbType*/ TypeToSqlDbType(col), 
                    /*size*/ 0, 
                    /*direction*/ ParameterDirection.Input,
                    /*precision*/ 0, 
                    /*scale*/ 0,
                    /*srcColumn*/ col.ColumnName,
                    /*sourceVersion*/ DataRowVersion.Original, 
                    /*sourceColumnNullMapping*/ false,
                    /*value*/ null,
                    /*xmlSchemaCollectionDatabase*/ String.Empty,
                    /*xmlSchemaCollectionOwningSchema*/ String.Empty,
                    /*xmlSchemaCollectionName*/ String.Empty));
			}
			dbadapter.UpdateCommand = command;

			//
			//Insert command.
			//
			bFirst = false;
			// Unlike the update, the insert lists key columns too, so callers supply key values
			// themselves.
			cmdstr = string.Format(CultureInfo.InvariantCulture, "insert into [{0}].{1} (", m_schema, ToIdentifier(tab.TableName));
			//
			//Create comma seperated column list.
			//
			for (int i=0;i<tab.Columns.Count ;++i)
			{
				//
				// Don't write counters or timestamps
				//
				if (tab.Columns[i].DataType == typeof(RowVersion))
				{
					continue;
				}
				if (bFirst == true)
				{
					cmdstr += ",";
				}
				bFirst = true;
				cmdstr += ToIdentifier(tab.Columns[i].ColumnName);
			}
			bFirst = false;
			cmdstr += ") values (";
			for (int i=0;i<tab.Columns.Count ;++i)
			{
				//
				// Don't write counters or timestamps
				//
				if (tab.Columns[i].DataType == typeof(RowVersion))
				{
					continue;
				}
				if (bFirst == true)
				{
					cmdstr += ",";
				}
				bFirst = true;
				// These names match the update's data parameters, but each command has its own
				// parameter collection, so they do not clash.
				cmdstr += MakeParameterName("D" + i.ToString());
			}
			cmdstr += ")";

			command = new SqlCommand();
			command.Connection = (SqlConnection)this.Connection;
			command.Transaction = (SqlTransaction)this.Transaction;
			command.CommandText = cmdstr;
			command.CommandType = CommandType.Text;
			command.UpdatedRowSource = UpdateRowSource.None;
            command.CommandTimeout = CommandTimeout;

			for (int i=0;i<tab.Columns.Count ;++i)
			{
				DataColumn col;
				col = tab.Columns[i];
				if (col.DataType == typeof(RowVersion))
				{
					continue;
				}
				command.Parameters.Add(
				new SqlParameter(
                    /*parameterName*/ MakeParameterName("D" + i.ToString()),
                    /*dbType*/ TypeToSqlDbType(col),
                    /*size*/ 0,
                    /*direction*/ ParameterDirection.Input,
                    /*precision*/ 0,
                    /*scale*/ 0,
                    /*srcColumn*/ col.ColumnName,
                    /*sourceVersion*/ DataRowVersion.Current,
                    /*sourceColumnNullMapping*/ false,
                    /*value*/ null,
                    /*xmlSchemaCollectionDatabase*/ String.Empty,
                    /*xmlSchemaCollectionOwningSchema*/ String.Empty,
                    /*xmlSchemaCollectionName*/ String.Empty));
			}
			dbadapter.InsertCommand = command;

			// Delete command.
			cmdstr = string.Format(CultureInfo.InvariantCulture, "delete from [{0}].{1}", m_schema, ToIdentifier(tab.TableName));
	
			// Add condition.
			cmdstr += " where ";
			// The delete is keyed only on the Original key values, bound in the same "K" order as
			// the update.
			pk = tab.PrimaryKey;
			for (int i=0;i<pk.Length ;++i)
			{
				if (i > 0)
				{
					cmdstr += " and ";
				}
				cmdstr += ToIdentifier(pk[i].ColumnName);
				cmdstr += "=";
				cmdstr += MakeParameterName("K" + i.ToString()) + "Original";
			}
	
			// Make command.
			command = new SqlCommand();
			command.Connection = (SqlConnection)this.Connection;
			command.Transaction = (SqlTransaction)this.Transaction;
			command.CommandText = cmdstr;
			command.CommandType = CommandType.Text;
			command.UpdatedRowSource = UpdateRowSource.None;
            command.CommandTimeout = CommandTimeout;

			for (int i=0;i<pk.Length ;++i)
			{
				DataColumn col;
				col = pk[i];
                command.Parameters.Add(
                new SqlParameter(
                    /*parameterName*/ MakeParameterName("K" + i.ToString()) + "Original",
                    /*dbType*/ TypeToSqlDbType(col),
                    /*size*/ 0,
                    /*direction*/ ParameterDirection.Input,
                    /*precision*/ 0,
                    /*scale*/ 0,
                    /*srcColumn*/ col.ColumnName,
                    /*sourceVersion*/ DataRowVersion.Original,
                    /*sourceColumnNullMapping*/ false,
                    /*value*/ null,
                    /*xmlSchemaCollectionDatabase*/ String.Empty,
                    /*xmlSchemaCollectionOwningSchema*/ String.Empty,
                    /*xmlSchemaCollectionName*/ String.Empty));
			}
			dbadapter.DeleteCommand = command;

			return dbadapter;
		}

		/// <summary>
		/// Create a table.
		/// </summary>
		/// <param name="tab">table definition in .NET</param>
		/// <param name="basetable">base table</param>
		public override void CreateTable(DataTable tab, DataTable basetable)
		{
			try
			{
                // The view step receives the columns just created, so it does not have to ask the
                // server whether each column exists.
                Dictionary<string, bool> physicalColumns = CreateTableInternal(tab, false);
                CreateViewDefinitionInternal(tab, basetable, physicalColumns);
			}
			catch(SqlException sqlexc)
			{
				//
				//Set Errors.
				//
				HandleException(sqlexc);
				// The SqlException is rethrown after HandleException, unless HandleException threw
				// its own exception first.
				throw;
			}
		}

		/// <summary>
		/// Create a table.
		/// </summary>
		/// <param name="tab">table definition in .NET</param>
        public override void CreateTable(DataTable tab)
        {
            // This overload creates the table only; no view is made.
            CreateTableInternal(tab, false);
        }

        /// <summary>
        /// Internal method to create table.
        /// </summary>
        /// <param name="tab"></param>
        /// <param name="bRefConstr">Create with references if true</param>
        /// <returns>Collection of created columns.</returns>
        internal Dictionary<string, bool> CreateTableInternal(DataTable tab, bool bRefConstr)
        {
            // The DataTable is renamed in place. Callers see the physical name in tab.TableName
            // afterwards, and every statement below uses it.
            tab.TableName = MakePhysicalTableName(tab.TableName);
            Dictionary<string, int> limitUniqueColumns = new Dictionary<string, int>();
            Dictionary<string, bool> createdColumns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

            //
            // Look for unique constraints that hold MaxLength columns
            // If found - limit String lengths of those constraints to 255
            //
            foreach (Constraint constr in tab.Constraints)
            {
                // A unique index cannot hold unlimited text, so string columns in a non-key unique
                // constraint are capped at 255 characters (510 bytes as NVarChar). Columns with
                // MaxLength of -1 are not above 255 and are left as they are.
                if (constr.GetType() == typeof(UniqueConstraint))
                {
                    UniqueConstraint uconstr = (UniqueConstraint)constr;
                    if (!uconstr.IsPrimaryKey)
                    {
                        DataColumn[] ucols = uconstr.Columns;
                        for (int i = 0; i < ucols.Length; ++i)
                        {
                            if (Type.GetTypeCode(ucols[i].DataType) == TypeCode.String &&
                                ucols[i].MaxLength > 255)
                            {
                                limitUniqueColumns[ucols[i].ColumnName] = 255;
                            }
                        }
                    }
                }
            }

            string sqlstr;
			sqlstr = String.Format(CultureInfo.InvariantCulture, "Create table [{0}].{1} (", m_schema, ToIdentifier(tab.TableName));
			
			for (int i=0;i<tab.Columns.Count ;++i)
			{
                DataColumn col = tab.Columns[i];

				if (i > 0) 
				{
					sqlstr += ",";
				}

                int limit;
                if (limitUniqueColumns.TryGetValue(col.ColumnName, out limit))
                {
                    // The cap is written back into the column's MaxLength, so the caller's
                    // DataTable reflects it.
                    col.MaxLength = limit;
                }

				sqlstr += ToIdentifier(col.ColumnName) + " " + TypeToSQLString(col);
                // Every column is recorded, rowversion columns included. The view step filters by
                // this set instead of querying the server.
                createdColumns[col.ColumnName] = true;
            }
			DataColumn[] pk = tab.PrimaryKey;

			// Check primary key and add to sql.
			if (pk.Length > 0) 
			{
				sqlstr += ",";
				sqlstr += "Primary key (";
				sqlstr += PkArrayToString(pk);
				sqlstr += ")";
			}

			// Add foreign key constraints.
			foreach (Constraint constr in tab.Constraints)
			{
                //
                // SQLServer and Oracle directly treats foreign key constraint within the table
                // definition (Not as alter constraint after all tables are created)
                //
                if (bRefConstr && constr.GetType() == typeof(ForeignKeyConstraint))
                {
                    ForeignKeyConstraint fkconstr = (ForeignKeyConstraint)constr;
                    sqlstr += ",";
                    sqlstr += "foreign key (";
                    sqlstr += PkArrayToString(fkconstr.Columns);
                    sqlstr += ") ";
                    sqlstr += "references ";
                    sqlstr += fkconstr.RelatedTable.TableName;
                    sqlstr += " (";
                    sqlstr += PkArrayToString(fkconstr.RelatedColumns);
                    sqlstr += ") ";
                    if (fkconstr.DeleteRule == Rule.Cascade)
                    {
                        sqlstr += "on delete cascade";
                    }
                }
			}

			sqlstr += ")";
			
			// Create table.
			using (SqlCommand command = new SqlCommand(sqlstr, (SqlConnection)this.Connection))
			{
			command.Transaction = (SqlTransaction)this.Transaction;
			command.ExecuteNonQuery();
			}

			//
			// Create counters
			//
			for (int i=0;i<tab.Columns.Count ;++i)
			{
				DataColumn col = tab.Columns[i];
                if (PnPHelpers.GetBoolXProperty(col,
                                                PnPInformationSchema.PROPERTIES_TABLE.ISCOUNTER,
                                                false))
                {
                    // Counters are created only after the table exists, because they are attached
                    // to it.
                    CreateCounter(tab.TableName, col.ColumnName);
                }
            }


			foreach (Constraint constr in tab.Constraints)
			{
				if (constr.GetType() == typeof(UniqueConstraint))
				{
					UniqueConstraint uconstr = (UniqueConstraint) constr;
					if (uconstr.IsPrimaryKey == false) 
					{
						DataColumn[] ucols = uconstr.Columns;
						// Unique constraints become unique indexes after the table exists. Their
						// names are made unique per table by MakePhysicalIndexName.
						sqlstr = String.Format(CultureInfo.InvariantCulture, "create unique index {0} on [{1}].{2} (", 
                            ToIdentifier(MakePhysicalIndexName(uconstr.ConstraintName, tab.TableName)), 
                            m_schema, 
                            ToIdentifier(tab.TableName));
						for (int i=0;i<ucols.Length ;++i)
						{
							if (i > 0)
							{
								sqlstr += ",";
							}
							sqlstr += ToIdentifier(ucols[i].ColumnName);
						}
						sqlstr += ")";					
						using (SqlCommand command = new SqlCommand(sqlstr, (SqlConnection)this.Connection))
						{
						  try
						  {
							command.Transaction = (SqlTransaction)this.Transaction;
							command.ExecuteNonQuery();
						  }
						  catch(Exception)
						  {
							throw;
						  }
						}
					}
				}
			}
            return createdColumns;
		}
		/// <summary>
		/// Create a view for the given table with the given base table.
		/// </summary>
		/// <param name="tab">table definition in .NET</param>
		/// <param name="basetable">base table</param>
		public override void CreateViewDefinition(DataTable tab, DataTable basetable)
		{
            CreateViewDefinitionInternal(tab, basetable, null); 
		}

		/// <summary>
		/// Create a view for the given table with the given base table.
		/// </summary>
		/// <param name="tab">table definition in .NET</param>
		/// <param name="basetable">base table</param>
        /// <param name="physicalColumns">columns for which tables exist.</param>
        internal void CreateViewDefinitionInternal(DataTable tab, DataTable basetable, Dictionary<string, bool> physicalColumns)
		{
			string viewName = MakeViewName(tab.TableName);
			string basetableViewName = null;

            DataColumn[] pk = tab.PrimaryKey;

			if (basetable != null)
			{
				basetableViewName = MakeViewName(basetable.TableName);
			}

			string sqlstr = string.Empty;
			// With base table B, table T and key Id, the result reads roughly "create view
			// [s].[T_PNP] as select [s].[B_PNP].*,[s].[T].[X] from [s].[T],[s].[B_PNP] where
			// [s].[B_PNP].[Id]=[s].[T].[Id]".
			sqlstr = String.Format(CultureInfo.InvariantCulture, "create view [{0}].{1} as select ", m_schema, ToIdentifier(viewName));
			bool addedColumns = false;
			if (basetable != null)
			{
				sqlstr += String.Format("[{0}].{1}.*", m_schema, ToIdentifier(basetableViewName));
                addedColumns = true;
            }
			for (int i=0;i<tab.Columns.Count ;++i)
			{
				DataColumn col = tab.Columns[i];
				//
				// Eliminate hidden columns and columns that already exist within the base tables from the new views.
				//
				if (col.DataType == typeof(RowVersion))
				{
					continue;
				}
				// The base view already supplies the key columns through "*", so repeating them
				// would give the view duplicate column names.
				if (IsPrimaryKey(tab, col) && basetable != null)
				{
					continue;
				}
                //
                // Only include columns that physically exist in the table.
                //
                if ((physicalColumns == null) && !ColumnExists(tab.TableName, col.ColumnName))
                {
                    continue;
                }
                if ((physicalColumns != null) && !physicalColumns.ContainsKey(col.ColumnName))
                {
                    continue;
                }
                if (addedColumns == true)
                {
                    sqlstr += ",";
                }
                sqlstr += String.Format("[{0}].{1}.{2}", m_schema, ToIdentifier(tab.TableName), ToIdentifier(col.ColumnName));
                addedColumns = true;
			}

            // If there are columns go ahead and make the view.
            //
            if (addedColumns == true)
            {
                // Generate the from clause.
                //
                sqlstr += String.Format(CultureInfo.InvariantCulture, " from [{0}].{1}", m_schema, ToIdentifier(tab.TableName));

                // Join with base tables if any.
                //
                if (basetable != null)
                {
                    // Enterprise tables are created in the order of the base tables
                    // first, followed by sub-tables derived from the current.  The
                    // view must be constructed in the opposite order for SQL Server
                    // to correctly bring across the inherited PK constraints.

                    sqlstr += String.Format(CultureInfo.InvariantCulture, ",[{0}].{1}", m_schema, ToIdentifier(basetableViewName));
                    sqlstr += " where ";
                    for (int i = 0; i < pk.Length; ++i)
                    {
                        if (i > 0)
                        {
                            sqlstr += " and ";
                        }
                        sqlstr += String.Format(CultureInfo.InvariantCulture, "[{0}].{1}.{2}=[{0}].{3}.{4}", m_schema, ToIdentifier(basetableViewName), ToIdentifier(pk[i].ColumnName),
                                                                                                              ToIdentifier(tab.TableName), ToIdentifier(pk[i].ColumnName));
                    }
                }

                // Table and base table exists.
                //
                if (TableExists(tab.TableName))
                {
                    // The view is created only when the table exists and, if there is a base
                    // table, its view exists too. TableExists also accepts views.
                    if (String.IsNullOrEmpty(basetableViewName) || TableExists(basetableViewName))
                    {
                        // An empty table name skips the existence check in AlterTableSQL.
                        AlterTableSQL(String.Empty, sqlstr);
                    }
                }
            }
		}
		
		/// <summary>
		/// Drop a view from the given table to its base table.
		/// </summary>
		/// <param name="tab">table definition in .NET</param>
		/// <param name="basetable">base table</param>
        public override void DropViewDefinition(DataTable tab, DataTable basetable)
		{
			string sqlstr;
	
			try
			{
				string viewName = MakeViewName(tab.TableName);
	
				sqlstr = String.Format(CultureInfo.InvariantCulture, "drop view [{0}].{1}", m_schema, ToIdentifier(viewName));
				AlterTableSQL(String.Empty, sqlstr);
			}
			catch 
			{
			}
		}

		/// <summary>
		/// Drop a table.
		/// </summary>
		/// <param name="tabname">Name of table</param>
		public override void DropTable(string tabname)
		{
            // A missing table is not an error; the call returns without touching the view either.
            if (!TableExists(tabname))
            {
                return;
            }

			//
			// Drop the table.
			//
			string sqlstr = String.Format(CultureInfo.InvariantCulture, "Drop table [{0}].{1}", m_schema, ToIdentifier(tabname));
            AlterTableSQL(tabname, sqlstr);

			//
			//  Drop extension view.
			//
            string viewName = MakeViewName(tabname);
            sqlstr = String.Format(CultureInfo.InvariantCulture, "drop view [{0}].{1}", m_schema, ToIdentifier(viewName));
            // AlterTableSQL checks the view name with TableExists, which also finds views, so a
            // missing view is skipped without error.
            AlterTableSQL(viewName, sqlstr);
        }

		/// <summary>
		/// Alter the table (add a column).
		/// </summary>
		/// <param name="tabname">Name of table</param>
		/// <param name="col">Column to be created</param>
		public override void AlterTable(string tabname, DataColumn col)
		{
			string sqlstr;

			// Alter table to add a column.
			sqlstr = String.Format(CultureInfo.InvariantCulture, "Alter table [{0}].{1}", m_schema, ToIdentifier(tabname));
			sqlstr += " add ";
                        sqlstr += ToIdentifier(col.ColumnName) + " " + TypeToSQLString(col);
			// AlterTableSQL does nothing when the table does not exist.
			AlterTableSQL(tabname, sqlstr);
		}

		/// <summary>
		/// Alter the table (remove a column).
		/// </summary>
		/// <param name="tabname">Name of table</param>
		/// <param name="colname">Name of column to be removed.</param>
		public override void AlterTable(string tabname, string colname)
		{
			string sqlstr;

			// Alter table to drop a column.
			sqlstr = String.Format(CultureInfo.InvariantCulture, "Alter table [{0}].{1} drop column {2}", m_schema, ToIdentifier(tabname), ToIdentifier(colname));
			AlterTableSQL(tabname, sqlstr);
		}

		/// <summary>
		/// Create an index.
		/// </summary>
		/// <param name="idxname">Name of index</param>
		/// <param name="tabname">Name of Table</param>
		/// <param name="cols">Column list</param>
        public override void CreateIndex(string idxname, string tabname, StringCollection cols)
		{
			string sqlstr;

			sqlstr = String.Format(CultureInfo.InvariantCulture, "create index {0} on [{1}].{2} (", ToIdentifier(idxname), m_schema, ToIdentifier(tabname));
			int i = 0;
			foreach (string colname in cols) 
			{
				if (i > 0) 
				{
					sqlstr += ",";
				}
				sqlstr += ToIdentifier(colname);
				++i;
			}
			sqlstr += ")";

			// Any failure, including an existing index of that name, is ignored.
			try
			{
				AlterTableSQL(String.Empty, sqlstr);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Drop an index
		/// </summary>
		/// <param name="tabname">Name of Table</param>
		/// <param name="idxname">Name of index</param>
        public override void DropIndex(string tabname, string idxname)
		{
			string sqlstr;
			// This uses the older "schema.table.index" form. There is no existence check, so a
			// missing index throws.
			sqlstr = String.Format(CultureInfo.InvariantCulture, "drop index [{0}].{1}.{2}", m_schema, ToIdentifier(tabname), ToIdentifier(idxname));
			AlterTableSQL(String.Empty, sqlstr);
		}

		/// <summary>
		/// Alter a table with the given SQL string.  Use Execute.
		/// </summary>
        /// <param name="tabname">Table to be altered.  If none (ie. create table), pass string empty</param>
		/// <param name="sql">sql alter command</param>
		internal void AlterTableSQL(string tabname, string sql)
		{
            // If the table doesn't exist already, silently fail, so that old queries succeed
            if (!String.IsNullOrEmpty(tabname) && TableExists(tabname) == false)
            {
                return;
            }
            
			try
			{
				using (SqlCommand command = new SqlCommand(sql, (SqlConnection)this.Connection))
				{
					command.Transaction = (SqlTransaction)this.Transaction;
					command.ExecuteNonQuery();
				}
			}
			catch(SqlException sqlexc)
			{
				// 
				// Set Error.
				//
				HandleException(sqlexc);
				// On failure the adapters and readers are not invalidated, since the table
				// definition did not change.
				throw;
			}
			//
			// Table definition has changed, existing adapters no longer work for this table
            // so invalidate.
			//
			InvalidateTableAdapter(tabname);
			// Invalidation runs only after the statement succeeded. Cached adapters hold insert
			// and update text built from the old column list.
			InvalidateRowReaders();
		}

		/// <summary>
		/// Create counter attributes for the given table.
		/// </summary>
		/// <param name="tabname">Table name</param>
		/// <param name="colname">Column to have counter</param>
		private void CreateCounter(string tabname, string colname)
		{
			// Create counter and counter attributes.
			PnPMsSQLCounter.Create(this, tabname, colname);						// Auto created.
		}

        /// <summary>
        /// Create a counter for the given table.colname.
        /// </summary>
        /// <param name="tabname">Table name</param>
        /// <param name="colname">Column name</param>
        /// <returns>The counter.</returns>
        protected override PnPCounter CreatePnPCounter(string tabname, string colname)
        {
            return new PnPMsSQLCounter(this, tabname, colname);
        }
        
        /// <summary>
        /// True if Bulk Copy is supported.
        /// </summary>
        public override bool SupportsBulkCopy
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Bulk Copies the data from the reader into the table.
        /// </summary>
        /// <param name="tab">the table definition</param>
        /// <param name="reader">the data source to copy from</param>
        public override void BulkCopy(DataTable tab, IDataReader reader)
        {
            SqlConnection sqlConn = (SqlConnection)Connection;
			// The copy joins the engine's current transaction, if any, so it commits or rolls back
			// with it.
			SqlTransaction sqlTxn = (SqlTransaction)Transaction;

            using (SqlBulkCopy bulkCopy = 
                   new SqlBulkCopy(sqlConn, 
                                   SqlBulkCopyOptions.KeepIdentity | SqlBulkCopyOptions.KeepNulls,
                                   sqlTxn))
            {
                try
                {
                    bulkCopy.BatchSize = 10000;
                    bulkCopy.DestinationTableName = String.Format(CultureInfo.InvariantCulture, "[{0}].{1}", m_schema, ToIdentifier(tab.TableName));
                    // BulkCopyTimeout is in seconds, so 60000 is about 16.7 hours.
                    bulkCopy.BulkCopyTimeout = 60000; // set to something larger than default		
   
                    System.Data.DataTable schemaTable = reader.GetSchemaTable();
                    // The comparer ignores case, so source columns match table columns regardless
                    // of case.
                    Dictionary<string, bool> rsColumns = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataRow row in schemaTable.Rows)
                    {
                        string colName = (string)row["ColumnName"];
                        rsColumns[colName] = false;
                    }

                    //
                    // Confirm sourceColumn in RS and don't include if it doesn't exist (would error).
                    //
                    foreach (DataColumn tabCol in tab.Columns)
                    {
                        // Only columns present in both the reader and the table are mapped, and by
                        // name. If none match, the mapping list stays empty and SqlBulkCopy falls
                        // back to mapping by ordinal.
                        if (rsColumns.ContainsKey(tabCol.ColumnName))
                        {
                            bulkCopy.ColumnMappings.Add(tabCol.ColumnName, tabCol.ColumnName);
                        }
                    }

                    bulkCopy.WriteToServer(reader);
                }
                catch(SqlException sqlexc)
                {
                    // Set Error.
                    HandleException(sqlexc);

                    throw;
                }
            }
        }

		/// <summary>
		/// Convert data type to SQLString.
		/// </summary>
		/// <param name="col">column type</param>
		/// <returns>sql equivalent</returns>
        public override string TypeToSQLString(DataColumn col)
		{
			Type type;
			type = col.DataType;
			switch (Type.GetTypeCode(type)) 
			{
				case TypeCode.Boolean: return("bit");
				case TypeCode.Byte: return("tinyint");
				case TypeCode.Char: case TypeCode.Int16: case TypeCode.UInt16: return("smallint");
                // Double and Decimal share one SQL type. TypeToSqlDbType maps both to Float, and
                // the two methods must stay in step.
                case TypeCode.Double: case TypeCode.Decimal: return("double precision");
				case TypeCode.Single: return("float");
				case TypeCode.String: 
                    // DataColumn.MaxLength defaults to -1. Above 4000 the result is NVarChar(max);
                    // -1 or 0 gives NVarChar (4000); a length of 100 gives NVarChar (100).
                    if (col.MaxLength > 4000)
                    {
                        return("NVarChar(max)");
                    }
                    else
                    {
                        return ("NVarChar (" + (col.MaxLength > 4000 || col.MaxLength <= 0 ? 4000 : col.MaxLength).ToString() + ")");
                    }
				case TypeCode.UInt32: case TypeCode.Int32: return("integer");
				case TypeCode.Int64: return("bigint");
                // Only RowVersion and Guid are accepted among object types. Every other type
                // throws BadColumnType.
                case TypeCode.Object:
                    {
                        if (type == typeof(RowVersion))
                        {
                            return ("rowversion");
                        }
                        else if (type == typeof(System.Guid))
                        {
                            return ("uniqueidentifier");
                        }
                        else
                        {
                            throw PnPException.Create(PnPCompletionStatus.BadColumnType);
                        }
                    }
				default:
					throw PnPException.Create(PnPCompletionStatus.BadColumnType);
			}
		}

		/// <summary>
		/// Convert data type to SqlDbType.
		/// </summary>
		/// <param name="col">column type</param>
		/// <returns>SQL equivalent</returns>
		private SqlDbType TypeToSqlDbType(DataColumn col)
		{
			return(TypeToSqlDbType(col.DataType));
		}
		
		/// <summary>
		/// Convert data type to SQLDbType.
		/// </summary>
		/// <param name="ptype">column type</param>
		/// <returns>equivalent SqlDbType column type</returns>
		internal SqlDbType TypeToSqlDbType(Type ptype)
		{
			// Must cover the same type codes as TypeToSQLString, so the adapter parameters agree
			// with the column types.
			switch (Type.GetTypeCode(ptype))
			{
				case TypeCode.Boolean: return(SqlDbType.Bit);
				case TypeCode.Byte: return(SqlDbType.TinyInt);
				case TypeCode.Char: case TypeCode.Int16: case TypeCode.UInt16: return(SqlDbType.SmallInt);
                case TypeCode.Double: case TypeCode.Decimal: return (SqlDbType.Float);
				case TypeCode.Single: return(SqlDbType.Real);
				case TypeCode.String: return(SqlDbType.NVarChar);
				case TypeCode.UInt32: case TypeCode.Int32: return(SqlDbType.Int);
				case TypeCode.Int64: return(SqlDbType.BigInt);

                case TypeCode.Object:
                    {
                        if (ptype == typeof(RowVersion))
                        {
                            // Timestamp is the SqlDbType counterpart of rowversion. These columns
                            // are left out of the adapter commands in any case.
                            return SqlDbType.Timestamp;
                        }
                        else if (ptype == typeof(System.Guid))
                        {
                            return SqlDbType.UniqueIdentifier;
                        }
                        else
                        {
                            throw PnPException.Create(PnPCompletionStatus.BadColumnType);
                        }
                    }

				default:
					throw PnPException.Create(PnPCompletionStatus.BadColumnType);
			}
		}

		/// <summary>
		/// Convert array of primary key to a comma separated string.
		/// </summary>
		private string PkArrayToString(DataColumn[] pk)
		{
			string sqlstr = string.Empty;
			for (int i=0;i<pk.Length ;++i)
			{
				if (i > 0) 
				{
					sqlstr += ",";
				}
				sqlstr += ToIdentifier(pk[i].ColumnName);
			}
			return sqlstr;
		}

		/// <summary>
		/// Check if table exists.  Check both tables and views.
		/// </summary>
		/// <param name="tabname">name of table to check</param>
		/// <returns>true if table exists</returns>
        public override bool TableExists(string tabname)
        {
            // A view counts as a table here, so a name taken by a view is also "existing".
            bool tableExists = TableObjectExists(tabname, "U");
            if (tableExists == false)
            {
                tableExists = TableObjectExists(tabname, "V");
            }
            return tableExists;
        }

        /// <summary>
        /// Check if a table/view object of the right type exists.
        /// </summary>
        /// <param name="tabname"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public bool TableObjectExists(string tabname, string type)
        {
            bool tableExists = false;

            try
            {
                // object_id returns NULL when no object of that name and type exists, and NULL
                // means false here.
                string sqlstr = "select object_id(@objname, @objtype)";
                using (SqlCommand command =	new SqlCommand(sqlstr, (SqlConnection)this.Connection))
                {
                    command.Transaction = (SqlTransaction)this.Transaction;
                    // The name is qualified with the engine's schema, so a table in another schema
                    // is not found.
                    command.Parameters.AddWithValue("@objname", String.Format(CultureInfo.InvariantCulture, "[{0}].[{1}]", m_schema, tabname));
                    command.Parameters.AddWithValue("@objtype", type ?? String.Empty);
                    object result = command.ExecuteScalar();
                    if (result != null && !Convert.IsDBNull(result))
                    {
                        return true;
                    }
                }
            }
            catch (SqlException sqlexc)
            {
                //
                // Set Error.
                //
                HandleException(sqlexc);
                throw;
            }

            return tableExists;
        }

		/// <summary>
		/// Check if a column exists.
		/// </summary>
		/// <param name="tabname">name of table</param>
		/// <param name="colname">name of column to check</param>
		/// <returns>true if column exists</returns>
		public override bool ColumnExists(string tabname, string colname)
		{
			bool columnExists = false;

			try
			{
				// Looks the column up in the catalog by the table's object id. An unknown table
				// gives no row and so false.
				string sqlstr = "select object_id from sys.columns where Name=@colname and object_id = object_id (@objname)";

				using (SqlCommand command = new SqlCommand(sqlstr, (SqlConnection) this.Connection))
				{
					command.Transaction = (SqlTransaction) this.Transaction;
					command.Parameters.AddWithValue("@colname", colname ?? String.Empty);
					command.Parameters.AddWithValue("@objname", String.Format(CultureInfo.InvariantCulture, "[{0}].[{1}]", m_schema, tabname));
					object result = command.ExecuteScalar();
					
                    if (result != null && !Convert.IsDBNull(result))
                    {
                        return true;
                    }
				}
			}
			catch (SqlException sqlexc)
			{
				//
				// Set Error.
				//
				HandleException(sqlexc);
				throw;
			}
			return columnExists;
		}

		/// <summary>
		/// Check if an index exists.
		/// </summary>
		/// <param name="idxname">name of index</param>
		/// <param name="tabname">Table name.</param>
		/// <returns>true if it exists</returns>
        public override bool IndexExists(string idxname, string tabname)
        {
            bool indexExists = false;

            try
            {
                string sqlstr = "SELECT 1 FROM sys.indexes WHERE name=@idxname and object_id=OBJECT_ID (@objname)";

                using (SqlCommand command = new SqlCommand(sqlstr, (SqlConnection)this.Connection))
                {
                    command.Transaction = (SqlTransaction)this.Transaction;
                    command.Parameters.AddWithValue("@idxname", idxname ?? String.Empty);
                    // Here the name is passed without brackets, unlike TableObjectExists and
                    // ColumnExists.
                    command.Parameters.AddWithValue("@objname", String.Format(CultureInfo.InvariantCulture, "{0}.{1}", m_schema, tabname));
                    using (SqlDataReader dr = command.ExecuteReader())
                    {
                        // Any row returned means the index exists.
                        indexExists = dr.Read();
                        dr.Close();
                    }
                }
            }
            catch (SqlException sqlexc)
            {
                //
                // Set Error.
                //
                HandleException(sqlexc);
                throw;
            }
            return indexExists;
        }

		/// <summary>
		/// Get the sql formatter.
		/// </summary>
		public override PnPSQLFormatter FilterFormatter
		{
			get
			{
				// Each call returns a new formatter. The formatter used by GetReader was built
				// once, with the other flag value.
				return(new PnPMsSQLFormatter(this, false));
			}
		}

		/// <summary>
		/// Create a new database command for this datbase.
		/// </summary>
		/// <param name = "commandText"></param>
		/// <returns></returns>
		public override DbCommand CreateCommand(string commandText)
		{
            // The command gets the engine's timeout but not the current transaction, so callers
            // must attach it themselves.
            return new SqlCommand(commandText, (SqlConnection)this.Connection) { CommandTimeout = CommandTimeout };
		}

        /// <summary>
        /// Gets the connection id for the current connection
        /// </summary>
        /// <returns></returns>
        public override object GetCurrentConnectionId()
        {
            Guid connectionId = Guid.Empty;

            // A closed or missing connection yields Guid.Empty without a query.
            if (Connection != null && Connection.State == ConnectionState.Open)
            {
                try
                {
                    using (SqlCommand getConnectionIdCmd = new SqlCommand("SELECT connection_id FROM sys.dm_exec_connections where session_id = @@spid", (SqlConnection)Connection))
                    {
                        using (SqlDataReader dr = getConnectionIdCmd.ExecuteReader())
                        {
                            // A missing row or a null id also leaves Guid.Empty.
                            if (dr.Read() && dr.IsDBNull(0) == false)
                            {
                                connectionId = dr.GetGuid(0);
                            }
                            dr.Close();
                        }
                    }
                }
                catch (SqlException sqlexc)
                {
                    //
                    // We should never get here - unless connections were broken
                    //
                    HandleException(sqlexc);
                    // HandleException throws first for a broken connection or a transport error.
                    // Every other SqlException is reported as BadConnectionParams.
                    throw PnPException.Create(PnPCompletionStatus.BadConnectionParams);
                }
            }
            return connectionId;
        }

        /// <summary>
        /// Gets the list of active connection ids for the current session
        /// </summary>
        /// <returns></returns>
        public override List<object> GetAllActiveConnectionIds()
        {
            List<object> activeConnectionIds = new List<object>();

            if (Connection != null && Connection.State == ConnectionState.Open)
            {
                try
                {
                    // The query has no filter, so it lists the connections of every session the
                    // login is allowed to see, not only this one.
                    using (SqlCommand getConnectionIdCmd = new SqlCommand("SELECT connection_id FROM sys.dm_exec_connections", (SqlConnection)Connection))
                    {
                        using (SqlDataReader dr = getConnectionIdCmd.ExecuteReader())
                        {
                            // Reading stops at the first null id; rows after it are not added.
                            while (dr.Read() && dr.IsDBNull(0) == false)
                            {
                                activeConnectionIds.Add(dr.GetGuid(0));
                            }
                            dr.Close();
                        }
                    }
                }
                catch (SqlException sqlexc)
                {
                    //
                    // We should never get here - unless connections were broken
                    //
                    HandleException(sqlexc);
                    throw PnPException.Create(PnPCompletionStatus.BadConnectionParams);
                }
            }
            return activeConnectionIds;
        }

		/// <summary>
		/// Convert a column name (physical table/view) into an escaped SQL identifier.
		/// </summary>
		/// <param name="colname">Column name to convert</param>
		/// <returns>escaped identifier</returns>
		public override string ToIdentifier(string colname)
		{
			// A closing bracket is doubled, so "a]b" becomes "[a]]b]". A null name gives "[]".
			return "[" + colname?.Replace("]", "]]") + "]";
		}

        /// <summary>
        /// Generate an unambiguous physical table name for the table.
        /// </summary>
        /// <param name="publicName">Table name</param>
        /// <returns>The physical table name</returns>
        internal string MakePhysicalTableName(string publicName)
        {
            string name = null;

            //
            // Make a name that avoids both reserved names and collisions
            //
            if (publicName.Length > MAXTABLENAME)
            {
                name = publicName.Substring(0, MAXTABLENAME);
            }
            else
            {
                name = publicName;
            }
            string physicalName = name;
            int index = 1;
            while (TableExists(physicalName))
            {
                physicalName = name + index.ToString();
                ++index;
            }
            return physicalName;
        }

        /// <summary>
        /// Generate an unambiguous physical index name for the table.
        /// </summary>
        /// <param name="publicName">Index name</param>
        /// <returns>The physical index name</returns>
        internal string MakePhysicalIndexName(string publicName, string tabname)
        {
            string name = null;

            //
            // Make a name that avoids both reserved names and collisions
            //
            if (publicName.Length > MAXTABLENAME)
            {
                name = publicName.Substring(0, MAXTABLENAME);
            }
            else
            {
                name = publicName;
            }
            string physicalName = name;
            int index = 1;
            // The suffix search is per table, because IndexExists looks only at indexes of
            // tabname.
            while (IndexExists(physicalName, tabname))
            {
                physicalName = name + index.ToString();
                ++index;
            }
            return physicalName;
        }

        /// <summary>
		/// Generate a view name from the table name.
		/// </summary>
		/// <param name="tabName">Table name</param>
		/// <returns>The view name</returns>
		public override string MakeViewName(string tabName)
		{
			// "Tab" becomes "Tab_PNP". GetViewReader and the view create and drop statements all
			// depend on this suffix.
			return tabName+"_PNP";
		}

		/// <summary>
		/// Make the parameter name.
		/// </summary>
		/// <param name="colname">Column name</param>
		/// <returns>generated parameter name</returns>
		public override string MakeParameterName(string colname)
		{
			// Only spaces are replaced, so "Col A" becomes "@Col_A". Other characters pass through
			// unchanged.
			colname = colname.Replace(' ', '_');		// Embedded spaces not allowed.
            return "@" + colname;
		}

		/// <summary>
		/// Create a new parameter for querying this engine.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="type"></param>
		/// <param name="len"></param>
		/// <returns></returns>
		public override DbParameter MakeParameter(string name, Type type, int len)
		{
			SqlParameter param = null;
			// A length of zero or less leaves the parameter size to the provider.
			if (len <= 0)
			{
				param = new SqlParameter(MakeParameterName(name), TypeToSqlDbType(type));
			}
			else
			{
				param = new SqlParameter(MakeParameterName(name), TypeToSqlDbType(type), len);
			}
			return param;
		}

		/// <summary>
		/// Append list of rowids to string builder.
		/// </summary>
		/// <param name="sqlstr">StringBuilder with existing where condition</param>
		/// <param name="pkname">Primary key name</param>
		/// <param name="rowids">array of rowids.</param>
		private void AppendPkCondition(StringBuilder sqlstr, string pkname, LinkedList<int> rowids)
		{
			// Callers check these conditions before calling. In a release build nothing here
			// enforces them.
			Debug.Assert(rowids != null && rowids.Count > 0 && String.IsNullOrEmpty(pkname) == false);
			
			sqlstr.Append(ToIdentifier(pkname));
			sqlstr.Append(" in (");
			bool bFirst = false;
			foreach (int rid in rowids) 
			{
				if (bFirst == true)
				{
					sqlstr.Append(",");
				}
				// Ids are written as integer literals, for example "[Id] in (1,2,3)". The whole
				// list goes into one statement.
				sqlstr.Append(rid);
				bFirst = true;
			}
			sqlstr.Append(")");
		}

		/// <summary>
		/// Set Error.
		/// </summary>
		/// <param name="ex">Exception</param>
        public override void HandleException(Exception ex)
        {
            //
            // Detect overall connection failure (could be server problem)
            //
            if (Connection != null && Connection.State == System.Data.ConnectionState.Broken)
            {
                throw PnPException.Create(PnPCompletionStatus.BrokenConnection, ex);
            }

            //
            //  Check for transport-level errors
            //
            for (SqlException sqlEx = ex as SqlException; sqlEx != null; sqlEx = sqlEx.InnerException as SqlException)
            {
                // Other errors fall through, and the method returns normally. Callers that do not
                // rethrow then carry on with their default result.
                switch (sqlEx.Number)
                {
                    //
                    // 2 - Explicitly provided hostname not found.
                    // -1 - Error establishing a connection.
                    // -2 - Timeout (includes overall timeout for all connections)
                    //
                    case 2:
                    case -1:
                    case -2:
                        throw PnPException.Create(PnPCompletionStatus.DBServerCommunicationFailure, ex);
                }
            }
        }
        
        /// <summary>
        /// Check engine - used after connect or create.
        /// </summary>
        public override void CheckEngine()
        {
            base.CheckEngine();
        }

        /// <summary>
        /// Ping the server.
        /// </summary>
        /// <returns>true if the engine is still connected after the ping.</returns>
        public override bool PingServer()
        {
            //
            // Ping the DB and see if there's a timeout. 
            //
            if (this.IsConnected == true)
            {
                // An error from the query is not caught here and reaches the caller.
                using (SqlCommand command = ((SqlConnection)this.Connection).CreateCommand())
                {
                    // Ping the server.
                    command.CommandText = "select current_timestamp";
                    command.ExecuteScalar();
                }
            }

            // The result is read after the query, so it reflects the state after the ping.
            return this.IsConnected;
        }

        /// <summary>
        /// Fully qualify the table name.
        /// </summary>
        /// <param name="tabname"></param>
        /// <returns></returns>
        public override string MakeQualifiedTableName(string tabname)
        {
            return string.Format(CultureInfo.InvariantCulture, "[{0}].{1}", m_schema, ToIdentifier(tabname));
        }

        /// <summary>
        /// Names longer than this are cut before a numeric suffix is added to make them unique.
        /// </summary>
        private const int MAXTABLENAME = 56;
		private const int DB_E_NOTABLE = unchecked((int)0x80131904);
    }
}
