// Stand-in for Plant 3D's PnPDataObjects library (the host): the base class of an engine's
// counter, which hands out unique ids for a table's column in ranges of s_increment.
using Autodesk.ProcessPower.DataObjects;

namespace PnPDataObjects
{
	/// <summary>
	/// Counter of tabname.colname.
	/// </summary>
	public abstract class PnPCounter
	{
		protected static int s_increment = 100;		// Size of the range a counter takes at a time.

		protected PnPDbEngine m_dbengine;
		protected string m_tabname;
		protected string m_colname;
		protected long m_currcnt;					// Next value to hand out.
		protected long m_maxcnt;					// End of the range taken.

		protected PnPCounter(PnPDbEngine engine, string tabname, string colname)
		{
			m_dbengine = engine;
			m_tabname = tabname;
			m_colname = colname;
		}

		public abstract long NextValue { get; }
		public abstract long CurrentValue { get; }
		public abstract void Prepare();
		protected abstract void GetNextSequence();
		public abstract void Seed(int value);
		public abstract void Allocate(int amount);

		/// <summary>
		/// Name of the counter's table.
		/// </summary>
		public string CounterName()
		{
			return CounterName(m_tabname, m_colname);
		}

		public static string CounterName(string tabname, string colname)
		{
			return tabname + "_" + colname + "_Counter";
		}
	}
}
