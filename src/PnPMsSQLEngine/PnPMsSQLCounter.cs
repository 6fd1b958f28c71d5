using System;
using PnPDataObjects;
using Microsoft.Data.SqlClient;
using System.Data.Common;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
    /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLCounter"]/Class/*' />
    public class PnPMsSQLCounter : PnPCounter
    {
        /// <parm name="engine">description of engine.</parm>
        /// <parm name="tabname">description of tabname.</parm>
        /// <parm name="colname">description of colname.</parm>
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLCounterEngine"]/Constructor/*' />
        internal PnPMsSQLCounter(PnPDbEngine engine, string tabname, string colname)
            : base(engine, tabname, colname)
        {            
        }

        /// <summary>
        /// Get the next available counter from the server
        /// </summary>
        /// 
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLDbEngine"]/NextValue/*' />
        public override long NextValue
        {
            get
            {
                // Each server round trip reserves a block of s_increment values, and this hands
                // them out locally until the block is used up. If s_increment is 100 and the fetch
                // returns 201, calls return 201 to 300, and the next call fetches again.
                if (m_currcnt >= m_maxcnt)
                {
                    GetNextSequence();
                }
                // The post-increment returns the current value and then advances, so the value
                // equal to m_maxcnt is never returned from this block.
                return m_currcnt++;
            }
        }

        /// <summary>
        /// Gets the current value.
        /// </summary>
        /// <value>The current value.</value>
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLDbEngine"]/NextValue/*' />
        public override long CurrentValue
        {
            get
            {
                //
                // The counters in SQL Server are always increasing and we do not track the end of each
                // counter range since that can be easily queried from the table, like this:
                //
                // CurrentSequence == GetMax(seq) / s_increment
                //
                // However, even that is really not necessary since on-demand allocation mechanism makes
                // code very robust:
                //   There can be gaps in the number generated but they are always unique and they are
                //   always monotonically increasing.
                return m_currcnt;
            }
        }

        /// <summary>
        /// Prepares the counter to be used by making sure its table exists and
        /// getting the next sequence.
        /// </summary>
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLDbEngine"]/Prepare/*' />        
        public override void Prepare()
        {
            //
            // Double check that the counter has been created as the engine may or may not know
            // about the counter until it is requested..
            //
            Create((PnPMsSQLDbEngine)m_dbengine, m_tabname, m_colname);
            // This always fetches a new block and drops whatever remains of the current one. Gaps
            // are accepted, but values stay unique and increasing.
            GetNextSequence();
        }

        /// <summary>
        /// Gets the max sequence allocated so far.
        /// </summary>                
        protected void GetCurrentSequence()
        {
            //
            // Run the query to retrieve the max allocated value
            //
            using (SqlCommand dbcomm = new SqlCommand())
            {
                PnPMsSQLDbEngine engine = (PnPMsSQLDbEngine)m_dbengine;
                // SqlClient requires the command to carry the connection's pending transaction.
                // The counter reads and writes then commit or roll back with the engine's work.
                dbcomm.Transaction = (SqlTransaction)m_dbengine.Transaction;
                dbcomm.Connection = (SqlConnection)m_dbengine.Connection;
                dbcomm.CommandText = string.Format(
                                                   "select max (cnt) from [{0}].{1}",
                                                   engine.Schema,
                                                   m_dbengine.ToIdentifier(CounterName()));

                object val = dbcomm.ExecuteScalar();
                //
                // object should be non-null
                //
                m_currcnt = Convert.ToInt64(val);
                //
                // m_maxcnt needs to updated to the max that has been allocated so far. This is done
                // becaseu the caller may query the counter at the begining of processing and then
                // cache it in the local variable. So. net new ids should start from this values..
                //
                m_maxcnt = m_currcnt;
            }
        }

        /// <summary>
        /// Gets the next sequence.
        /// </summary>
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLDbEngine"]/NextSequence/*' />
        protected override void GetNextSequence()
        {
            //
            // Run the query to retrieve the next identity value
            //
            using (SqlCommand dbcomm = new SqlCommand())
            {
                PnPMsSQLDbEngine engine = (PnPMsSQLDbEngine)m_dbengine;
                dbcomm.Transaction = (SqlTransaction)m_dbengine.Transaction;
                dbcomm.Connection = (SqlConnection)m_dbengine.Connection;
                string cname = CounterName();
                //
                // use delete/insert-values syntax to force the commit of the identity field added..
                //
                dbcomm.CommandText =
                    string.Format("delete from [{0}].[{1}];insert into [{0}].[{1}] (d) values (NULL);select max (cnt) from [{0}].[{1}]", engine.Schema, cname);
                //
                // Next identity field that will be assigned..
                //
                object val = dbcomm.ExecuteScalar();
                //
                // object should be non-null
                //
                m_currcnt = Convert.ToInt64(val);
                //
                // Increment by a predefined value and reseed
                //                
                m_maxcnt = (m_currcnt + s_increment);
            }
        }

        /// <summary>
        /// Seeds the counter 
        /// </summary>
        /// <param name="value">The value.</param>
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLDbEngine"]/Seed/*' />         
        public override void Seed(int value)
        {
            //
            // Set the new sequence as given
            //
            using (SqlCommand dbcomm = new SqlCommand())
            {
                PnPMsSQLDbEngine engine = (PnPMsSQLDbEngine)m_dbengine;
                dbcomm.Transaction = (SqlTransaction)m_dbengine.Transaction;
                dbcomm.Connection = (SqlConnection)m_dbengine.Connection;

                dbcomm.CommandText = string.Format("dbcc checkident ('[{0}].[{1}]',RESEED,{2})", engine.Schema, CounterName(), value);      
                dbcomm.ExecuteNonQuery();
            }            
            // The cached block predates the reseed, so a fresh one is fetched to make later values
            // follow the new seed.
            GetNextSequence();
        }

        /// <summary>
        /// Allocates the specified amount of sequence to this instance.
        /// </summary>
        /// <param name="amount">The amount.</param>
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLDbEngine"]/Allocate/*' />         
        public override void Allocate(int amount)
        {
            using (SqlCommand dbcomm = new SqlCommand())
            {
                PnPMsSQLDbEngine engine = (PnPMsSQLDbEngine)m_dbengine;
                dbcomm.Transaction = (SqlTransaction)m_dbengine.Transaction;
                dbcomm.Connection = (SqlConnection)m_dbengine.Connection;                
                //
                // round to interval and increment by one interval
                //
                long newval = ((m_currcnt + amount) / s_increment) * s_increment + s_increment;

                dbcomm.CommandText = string.Format("dbcc checkident ('[{0}].[{1}]',RESEED,{2})", engine.Schema, CounterName(), newval);                
                // m_currcnt is left as it is. Only the local upper bound grows, so this instance
                // keeps handing out values up to newval without another round trip.
                dbcomm.ExecuteNonQuery();                
                //
                // update the max if needed..
                //
                m_maxcnt = Math.Max(newval, m_maxcnt);
            }            
        }

        /// <summary>
        /// Create a counter table (if it does not exist.
        /// </summary>
        /// <param name="dbengine">The dbengine.</param>
        /// <param name="tabname">The tabname.</param>
        /// <param name="colname">The colname.</param>
        /// <include file="PnPDataObjects.Xml.Doc" path='//Member[@name="PnPMsSQLDbEngine"]/Create/*' />        
        internal static void Create(PnPMsSQLDbEngine dbengine, string tabname, string colname)
        {            
            //
            // Create the table if not defined 
            //
            if (dbengine.TableExists(CounterName(tabname, colname)))
            {
                // An existing table is kept as is, including whatever identity step it was created
                // with.
                return;
            }       
            //
            // Build the create table statement
            //
            string sql = string.Empty;
            //
            // Using a single global sequence allows us to cross check acrosss various tables.
            //
            sql = string.Format("Create table [{0}].{1}", dbengine.Schema, dbengine.ToIdentifier(CounterName(tabname, colname)));
            // Identity starting at 1 and stepping by s_increment means block starts are 1, 1 +
            // s_increment, and so on.
            sql += "(cnt bigint identity (1," + s_increment.ToString() + "),d char (1))";
            //
            // Create the table..
            //
            using (SqlCommand comm = new SqlCommand())
            {                
                //
                // Sql Server protocol..
                //
                comm.CommandText = sql;
                comm.Connection = (SqlConnection)dbengine.Connection;
                // The table is created inside the engine's current transaction, so a rollback also
                // removes it.
                comm.Transaction = (SqlTransaction)dbengine.Transaction;              
                comm.ExecuteNonQuery();
            }
        }
    }
}
