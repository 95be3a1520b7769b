using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;

using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects.Synchronization;

/// <summary>
/// Provide table synchronization services between databases.
/// </summary>
public sealed class PnPSyncTableItemProvider : IPnPSyncItemProviderTable
{
	private PnPSyncProviderTable m_syncProvider;

	internal PnPSyncTableItemProvider(PnPSyncProviderTable syncProvider)
	{
		m_syncProvider = syncProvider;
	}

	/// <summary>
	/// Called to have the class initialize itself before a synchronization process starts.
	/// </summary>
	public void BeginSession()
	{

	}

	/// <summary>
	/// Called when a synchronization process has completed so the class
	/// can clean itself.
	/// </summary>
	public void EndSession()
	{

	}

	// - - - - - - - - - - - - - - -

	private PnPRow GetPnPRow(Guid guid)
	{
		PnPRow row = GetPnPRow(PnPInformationSchema.PNPBASE, guid);
		if (row != null)
		{
			var table = (string)row[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME];
			row = GetPnPRow(table, guid);
		}
		return row;
	}

	private PnPRow GetPnPRow(String strTable, Guid guid)
	{
		string filter = null;
		filter = string.Format("{0}={1}",
			//column name
			PnPDatabase.ToSQLIdentifier(PnPInformationSchema.PNPBASE_TABLE.PNPGUID),
			//column value
			PnPDatabase.ToSQLLiteral(guid)
		);

		PnPRow[] rows = m_syncProvider.Database.Tables[strTable].Select(filter);
		PnPRow row = null;
		if (rows.Length != 0)
		{
			row = rows[0];
		}
		return row;
	}

	// - - - - - - - - - - - - - - -

	/// <summary>
	/// Insert an item into the database.
	/// </summary>
	/// <param name="item">The item to insert.</param>
	/// <returns>The local id of the new item in the database. The ID Space of 
	/// this ID is the same as the one parameter in a get.</returns>
	public PnPSyncId InsertItem(IPnPSyncItem item)
	{
		return (InsertItem(item, false));
	}

	/// <summary>
	/// Insert an item into the database and a new GUID is specified.
	/// </summary>
	/// <param name="item"></param>
	/// <param name="bNewGuid"></param>
	/// <returns></returns>
	public PnPSyncId InsertItem(IPnPSyncItem item, Boolean bNewGuid)
	{
		return (InsertItem(item, null, bNewGuid));
	}

	/// <summary>
	/// Insert the item into the database.
	/// </summary>
	/// <param name="item">The item to insert.</param>
	/// <param name="overrides">Collection of column value override.</param>
	/// <param name="bNewGuid">Wether to spin a new guid.</param>
	/// <returns>The local ID of the new item in the database. The ID space of 
	/// this ID is the same as the one parameter in a get.</returns>
	public PnPSyncId InsertItem(IPnPSyncItem item, Dictionary<string, Object> overrides, Boolean bNewGuid)
	{
		return (m_syncProvider.Insert((PnPSyncTableItem)item, overrides, bNewGuid));
	}

	/// <summary>
	/// Gets an item in the database given the identifier.
	/// </summary>
	/// <param name="syncId">The item id of the item to find.</param>
	/// <param name="bForeign">Specifies whether the ID is intended to be
	/// interpreted in the local ID space or foreign ID space.</param>
	/// <returns>The item found or null if not found.</returns>
	public IPnPSyncItem GetItem(PnPSyncId syncId, Boolean bForeign)
	{
		var syncDbId = syncId as PnPSyncDbId;
		if (!bForeign && syncDbId != null && syncDbId.RowId > 0)
		{
			return m_syncProvider.Find(syncDbId, bForeign);
		}
		else
		{
			return m_syncProvider.FindByGuid(syncId);
		}
	}

	/// <summary>
	/// Delete a item form the database.
	/// </summary>
	/// <param name="syncId">The id to block form the item to delete</param>
	/// <param name="bForeign">Specifies whether the ID is intended to be
	/// interpreted in the local ID space or foreign ID space.</param>
	public void DeleteItem(PnPSyncId syncId, Boolean bForeign)
	{
		m_syncProvider.Delete((PnPSyncDbId)syncId, bForeign);
	}

	/// <summary>
	/// Mark an id as unchanged and set it's new timestamp to the database time.
	/// </summary>
	/// <param name="src">The source id.</param>
	/// <param name="dst">The destination id.</param>
	public void UnchangedItemId(PnPSyncId src, PnPSyncId dst)
	{
		m_syncProvider.Unchanged(src, dst);
	}

	/// <summary>
	/// Mark an object unchanged and set it's new timestamp to the database time.
	/// </summary>
	/// <param name="item">The source object to be updated.</param>
	/// <param name="dst">The destination object to update with.</param>
	public void UnchangedItem(IPnPSyncItem item, IPnPSyncItem dst)
	{
		m_syncProvider.Update((PnPSyncTableItem)item, (PnPSyncTableItem)dst);
	}

	/// <summary>
	/// Update a row in the database with new information.
	/// </summary>
	/// <param name="item">The info to update in the database.</param>
	/// <param name="dst">The object to be updated.</param>
	public void UpdateItem(IPnPSyncItem item, IPnPSyncItem dst)
	{
		m_syncProvider.Update((PnPSyncTableItem)item, (PnPSyncTableItem)dst);
	}

	/// <summary>
	/// Update a row in the database with new information.
	/// </summary>
	/// <param name="item">The info to update in the database.</param>
	/// <param name="dstid">The id to the object to be updated.</param>
	public void UpdateItem(IPnPSyncItem item, PnPSyncId dstid)
	{
		m_syncProvider.Update((PnPSyncTableItem)item, dstid);
	}

	/// <summary>
	/// Get the changed items since a specified date.
	/// </summary>
	/// <param name="strTable">The table to get changed items from.</param>
	/// <param name="dt">The "Changed On" date to start looking at.</param>
	/// <returns>A collection of items changed.</returns>
	public PnPSyncItems GetChangedItems(String strTable, DateTime dt)
	{
		// look at all the rows that changed after this date (strictly greater than)
		String filter = null;
		filter = string.Format("{0}>{1}",
			//column name
			PnPDatabase.ToSQLIdentifier(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP),
			//column value
			PnPDatabase.ToSQLLiteral(dt.Ticks)
		);

		PnPRow[] rows = m_syncProvider.Database.Tables[strTable].Select(filter);
		PnPSyncItems changed = [];
		foreach (PnPRow row in rows)
		{
			changed.Add(new PnPSyncTableItem(row));
		}

		return changed;
	}

	/// <summary>
	/// Get the deleted items since a specified date.
	/// </summary>
	/// <param name="strTable">Table to check for deleted items.</param>
	/// <param name="dt">Tombstoned items newer than this date will be return by this method.</param>
	/// <returns>A collection of items changed.</returns>
	public PnPSyncItems GetDeletedItems(String strTable, DateTime dt)
	{
		// tombstone table
		var tbl = m_syncProvider.Database.GetDataTable(PnPInformationSchema.TOMBSTONE);

		// back to the data
		var cmd = m_syncProvider.GetDeletedSelectCmd();
		cmd.SetParameterValue("table", strTable);
		cmd.SetParameterValue("timestamp", dt.Ticks);

		PnPSyncItems deleted = [];
		var reader = cmd.Execute();
		while (reader.Read())
		{
			var row = tbl.NewRow();
			row[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID]     = (Guid)reader[0];
			row[PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME]   = (string)reader[1];
			row[PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP]   = Convert.ToInt64(reader[2]);
			deleted.Add(new DeletedSyncItem(row));
		}
		reader.Close();
		reader.Dispose();

		return deleted;
	}

	/// <summary>
	/// Check if the guid at the sync id is a deleted item.
	/// </summary>
	/// <param name="syncId">The item to check for deletion.</param>
	/// <returns>True if the guid at the sync id represents a deleted item, false otherwise.</returns>
	public bool IsItemDeleted(PnPSyncId syncId)
	{
		// tombstone table
		m_syncProvider.Database.GetDataTable(PnPInformationSchema.TOMBSTONE);

		string table = syncId.TableName;

		var cmd = m_syncProvider.GetCheckDeletedCmd();
		cmd.SetParameterValue("table", table);
		cmd.SetParameterValue("guid", syncId.RawGuid);

		bool deleted = false;
		var reader = cmd.Execute();
		try
		{
			deleted = reader.Read();
		}
		finally
		{
			reader.Close();
			reader.Dispose();
		}

		return deleted;
	}

	/// <summary>
	/// Gets the date of the last synchronization between datasources on this table.
	/// </summary>
	/// <param name="strTable">The name of the table to look in.</param>
	/// <returns>The sync date time if found, Minimum data time is not found.</returns>
	public DateTime GetLastSyncDateTime(string strTable)
	{
		return (m_syncProvider.Database.Tables[strTable].LastSyncDateTime);
	}

	/// <summary>
	/// Sets the last synchronization date.
	/// </summary>
	/// <param name="strTable">The name of the table which synchronization is complete.</param>
	/// <param name="dt"></param>
	public void SetLastSyncDateTime(string strTable, DateTime dt)
	{
		m_syncProvider.Database.Tables[strTable].LastSyncDateTime = dt;
	}

	/// <summary>
	/// The synchronization provider assigned to this item provider by the provider.
	/// </summary>
	public IPnPSyncProvider SyncProvider
	{
		get
		{
			return m_syncProvider;
		}
	}

	/// <summary>
	/// Returns all the synchronization data for the specified table.
	/// </summary>
	/// <param name="tabname">The table to get synchronization data from.</param>
	/// <returns>The synchronization data array found.</returns>
	public PnPSyncData[] GetSyncTableData(string tabname)
	{
		var cols = new System.Collections.Specialized.StringCollection(); 
		cols.Add(PnPInformationSchema.PNPBASE_TABLE.PNPGUID);
		cols.Add(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP);
		cols.Add(PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);
		List<PnPSortItem> sorting = [];
		sorting.Add(new PnPSortItem(PnPInformationSchema.PNPBASE_TABLE.PNPGUID, ListSortDirection.Ascending));
		PnPSelectFilter cmd = m_syncProvider.Database.Tables[tabname].PrepareFilter(null, cols, sorting);

		PnPRow[] rows = cmd.Execute(null, true, true, true);

		PnPSyncData[] syncData;
		if (rows != null)
		{
			syncData = new PnPSyncData[rows.Length];
			for (int i = 0; i < rows.Length; ++i)
			{
				PnPRow row = rows[i];
				syncData[i] = new PnPSyncData(new PnPSyncDbId(row.ClassName, PnPSyncObjectType.Table, row.RowGuid, row.RowId), new DateTime(row.Timestamp));
			}
		}
		else
		{
			syncData = new PnPSyncData[0];
		}

		return syncData;
	}
}
