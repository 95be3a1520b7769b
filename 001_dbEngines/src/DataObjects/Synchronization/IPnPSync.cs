using System.Collections.Generic;
using System.Collections.Specialized;
using System;
using System.Data.Common;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects.Synchronization;

/// <summary>
/// The interface for a class that knows how to distinguish a synchronization source.
/// </summary>
public interface IPnPSyncProvider
{
	/// <summary>
	/// Called to notify the synchronization provider that a synchronization should begin.
	/// </summary>
	void BeginSession();

	/// <summary>
	/// Called to notify the synchronization provider that a synchronization should end.
	/// </summary>
	/// <param name="couple">The other side's synchronization provider</param>
	void EndSession( IPnPSyncProvider couple );
}

/// <summary>
/// The interface for a class that knows about the items within a synchronizeable source.
/// </summary>
public interface IPnPSyncItemProvider
{
	/// <summary>
	/// Called to begin a synchronization session
	/// </summary>
	void BeginSession();

	/// <summary>
	/// Called to end a synchronization session
	/// </summary>
	void EndSession();

	/// <summary>
	/// Called to retrieve an indentified item from the providing table
	/// </summary>
	/// <param name="syncId">The provider specific ID for the item</param>
	/// <param name="bForeign">If true, syncId is a foreign ID, otherwise the ID is the local ID</param>
	/// <returns>An IPnPSyncItem implementation that represents the synchronized item</returns>
	IPnPSyncItem GetItem(PnPSyncId syncId, bool bForeign);

	/// <summary>
	/// Called to update an indentified item in the providing table
	/// </summary>
	/// <param name="src">An IPnPSyncItem implementation that represents the synchronized item</param>
	/// <param name="dst">An IPnPSyncItem implementation that idenifies the item to update</param>
	void UpdateItem(IPnPSyncItem src, IPnPSyncItem dst);

	/// <summary>
	/// Called to update an indentified item in the providing table
	/// </summary>
	/// <param name="src">An IPnPSyncItem implementation that represents the synchronized item</param>
	/// <param name="dstid">A IPnPSyncId that identifies the item to update</param>
	void UpdateItem(IPnPSyncItem src, PnPSyncId dstid);

	/// <summary>
	/// Called when an item is to be updated, but no scha change was needed. Allows the provider to update internal
	/// references to the items before any automated reference updated, thereby preventing cascading changes to happen.
	/// Allows provider to translate between item IDs
	/// </summary>
	/// <param name="src">The source item ID, from the caller</param>
	/// <param name="dst">The destination item's ID where the original item will/does reside</param>
	void UnchangedItemId(PnPSyncId src, PnPSyncId dst);

	/// <summary>
	/// Called when an item is to be updated, but no scha change was needed. Allows the provider to update internal
	/// references to the items before any automated reference updated, thereby preventing cascading changes to happen.
	/// Allows provider to translate between item IDs
	/// </summary>
	/// <param name="src">The source item ID, from the caller</param>
	/// <param name="dst">The destination item's ID where the original item will/does reside</param>
	void UnchangedItem(IPnPSyncItem src, IPnPSyncItem dst);

	/// <summary>
	/// Called to delete an indentified item in the providing table
	/// </summary>
	/// <param name="syncId">The provider specific ID for the item</param>
	/// <param name="bForeign">If true, syncId is a foreign ID, otherwise the ID is the local ID</param>
	void DeleteItem(PnPSyncId syncId, bool bForeign);

	/// <summary>
	/// Called to insert an item to the providing table
	/// </summary>
	/// <param name="src">The item to create</param>
	/// <returns>The Id of the item for the synchronizee</returns>
	PnPSyncId InsertItem(IPnPSyncItem src);

	/// <summary>
	/// Called to insert an item to the providing table
	/// </summary>
	/// <param name="src">The item to create</param>
	/// <param name="bNewGuid">The indications if the id column (and any parent columns of this system are to be parent columns of this system are to be copied as is 
	///or given a new guid</param>
	/// <returns>The Id of the item for the synchronizee</returns>
	PnPSyncId InsertItem( IPnPSyncItem src, bool bNewGuid );

	/// <summary>
	/// Called to insert an item to the providing table
	/// </summary>
	/// <param name="src">The item to create</param>
	/// <param name="propverrides">Properties to use when creating item, instead of values taken from src</param>
	/// <param name="bNewGuid">The indications if the id column (and any parent columns of this system are to be parent columns of this system are to be copied as is 
	///or given a new guid</param>
	/// <returns>The Id of the item for the synchronizee</returns>
	PnPSyncId InsertItem(IPnPSyncItem src, Dictionary<string,object> propverrides, bool bNewGuid);

	/// <summary>
	/// A get accessor that provides the sync provider for the table providing this interface
	/// </summary>
	/// <value>An IPnPSyncProvider implementation for this table</value>
	IPnPSyncProvider SyncProvider {get;}
}

/// <summary>
/// An interface for a class that knows how to manage/resolve conflicts during a sysnchronization.
/// </summary>
public interface IPnPSyncConflictResolver
{
	/// <summary>
	/// Called when a conflict resolution is starting to occur. 
	/// </summary>
	/// <param name="conflicts">A collection of PnPSyncElements that identify conflicts to be resolved. This collection is expected to be modified
	/// to indicate the elements that are resolved and unresolved</param>
	/// <returns>return true, if conflict resolution proceeded, false otherwise</returns>
	bool StartResolving(PnPSyncConflicts conflicts );

	/// <summary>
	/// Called when a conflict resolution session has ended. This allows the resolver to cleanup any memeory/resources.
	/// </summary>
	/// <param name="conflicts">the set of conflicts that were being resolved</param>
	/// <param name="bCanceled">true if the conflict resolution was canceled</param>
	void DoneResolving(PnPSyncConflicts conflicts, bool bCanceled);

	/// <summary>
	/// Called to resolve a single conflict.
	/// </summary>
	/// <param name="conflict">The conflict to resolve. It is expected taht the Resolution property for the conflict will be set when
	/// complete. The Resolution of this item is expected to apply to all dependancies (which will be part of this conflict) in operations for all tables.</param>
	void Resolve(PnPSyncConflict	conflict);

	/// <summary>
	/// Called to resolve a collection of conflicts.
	/// </summary>
	/// <param name="conflicts">The conflicts to resolve. It is expected that the status of each PnPSyncElement will be changed
	/// to indicate whether the conflicts are resolved or not</param>
	void Resolve(PnPSyncConflicts	conflicts);

	/// <summary>
	/// Called to notify of an error.
	/// </summary>
	/// <param name="conflict">The conflict to resolve</param>
	/// <param name="error">The error condition</param>
	void OnError(PnPSyncConflict	conflict, Exception error);
}

public interface IPnPSyncXlateProvider
{
	bool IsApplicable(string strTable);
	StringCollection GetColumns(string strTable);
}

public interface IPnPSyncItemProviderTable : IPnPSyncItemProvider
{
	/// <summary>
	/// Called to obtain the items that have changed (added or updated) since the last synchronization.
	/// </summary>
	/// <param name="strTable">The name of the table being considered</param>
	/// <param name="dt">The last time-date that a synchronization was successfully completed</param>
	/// <returns>A collection of items that have been added or updated since the last synchroniation</returns>
	PnPSyncItems GetChangedItems(string strTable, DateTime dt);

	/// <summary>
	/// Called to obtain the items that have been deleted since the last synchronization.
	/// </summary>
	/// <param name="strTable">The name of the table being considered</param>
	/// <param name="dt">The last time-date that a synchronization was successfully completed</param>
	/// <returns>A collection of items that have been deleted since the last synchroniation</returns>
	PnPSyncItems GetDeletedItems(string strTable, DateTime dt);

	/// <summary>
	/// Called to obtain the last successful synchronization time-date for a given table.
	/// </summary>
	/// <param name="strTable">The name of the table being considered</param>
	/// <returns>The time-date of the last successful sncronization for the indicated table</returns>
	DateTime GetLastSyncDateTime(string strTable);

	/// <summary>
	/// Called immediately after a synchronization process is successful in order to update the last 
	/// successful synchronization time-date for a given table.
	/// </summary>
	/// <param name="strTable">The name of the table being considered</param>
	/// <param name="dt">The time-date to set the last successful sync time to.</param>
	void	SetLastSyncDateTime(string strTable, DateTime dt);

    PnPSyncData[] GetSyncTableData(string tabname);
}

public interface IPnPSyncItem
{
	/// <summary>
	/// A get accessor that provides the sync Id of this item.
	/// </summary>
	/// <value>A PnPSyncId that represents the idenity of this item within the providing table</value>
	PnPSyncId	SyncId {get;}

	/// <summary>
	/// A get accessor that provides access to the fields in this item.
	/// </summary>
	/// <param name="strColumn">The column for which the item value is to be retrieved.</param>
	/// <value>The value of the indicated column for this item</value>
	object this[string strColumn]{get;}
	
	/// <summary>
	/// A get accessor that provides the time-date when this item was last modified
	/// </summary>
	/// <value>A time-date representing the last time this element was modified</value>
	DateTime Timestamp{get;}

	string TableName{get;}
}
