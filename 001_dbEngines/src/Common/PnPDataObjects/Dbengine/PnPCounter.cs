/*
 * Hands out long values for a table column from ranges: NextValue returns m_currcnt and advances
 * it, and calls GetNextSequence for a fresh range once m_currcnt reaches m_maxcnt. The base
 * members that fetch or seed values throw, so a derived class must supply them.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.DbEngine
{
public class PnPCounter : IDisposable
{
	protected PnPCounter(PnPDbEngine engine, String tabname, String colname)
	{
		m_dbengine = engine;
		m_tabname = tabname;
		m_colname = colname;
		m_maxcnt = -1;
		m_currcnt = 0;
	}

	virtual public String TableName
	{
		get { return (m_tabname); }
	}

	virtual public String ColumnName
	{
		get { return (m_colname); }
	}

	virtual public long NextValue
	{
		// Because the constructor sets m_maxcnt to -1, the first call always goes to
		// GetNextSequence; the value returned is the one before the post-increment.
		get { if (m_currcnt>=m_maxcnt) GetNextSequence(); return m_currcnt++; }
	}

	virtual public long CurrentValue
	{
		get { return (m_currcnt); }		
	}


	virtual public void Prepare()
	{
		throw (new NotImplementedException("Prepare"));
	}
	

	public static String CounterName(String tabname, String colname)
	{
		// For table Pipe and column Id this yields PnPSys_Pipe_Id.
		return ("PnPSys_"+tabname+"_"+colname);
	}

	public String CounterName()
	{	
		return( CounterName(m_tabname, m_colname) );
	}

	private void Reset()
	{
		m_maxcnt = -1;
		m_currcnt = 0;
	}

	virtual protected void GetNextSequence()
	{
		throw (new NotImplementedException("GetNextSequence"));
	}

	virtual public void Seed(int value)
	{
		throw (new NotImplementedException("Seed"));
	}

	virtual public void Allocate(int value)
	{
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	virtual protected void Dispose(bool bDisposing)
	{
		if (bDisposing)
			m_dbengine = null;
	}
	

	protected String m_tabname;
	protected String m_colname;

	protected PnPDbEngine m_dbengine;

	protected long m_maxcnt;
	protected long m_currcnt;

	static protected long s_increment = 100;
	
}
}
