using System;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects.Synchronization;

/// <summary>
/// Specifies a table in the database.
/// </summary>
public sealed class PnPSyncTable
{
	private String m_strTable;

	/// <summary>
	/// Creates a new instance of this class.
	/// </summary>
	public PnPSyncTable()
	{
		m_strTable = String.Empty;
	}

	/// <summary>
	/// Creates a new instance of this class.
	/// </summary>
	/// <param name="strTable"></param>
	public PnPSyncTable(String strTable)
	{
		m_strTable = strTable;
	}

	/// <summary>
	/// The name of the table.
	/// </summary>
	public string Name
	{
		get
		{
			return m_strTable;
		}
		set
		{
			m_strTable = value;
		}
	}
}

/// <summary>
/// A collection of PnPSyncTable objects.
/// </summary>
public sealed class PnPSyncTables : List<PnPSyncTable>
{
	/// <summary>
	/// Creates a new instance of this class
	/// </summary>
	public PnPSyncTables()
	{
	}
}
