using System;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.DataObjects.Synchronization;
public delegate	void	PnPSyncProgressEventHandler( object sender, PnPSyncProgressEventArgs e );

/// <summary>
/// An enumeration of the types of synchronization operation to be performed.
/// </summary>
public enum			PnPSyncDirection
{
	/// <summary>
	/// Changes are to be exchanged between the client and server databases
	/// </summary>
	Bidirectional,
	
	/// <summary>
	/// Changes from the the server database are to be transfered only to the client database
	/// </summary>
	ToClientOnly,
	
	/// <summary>
	/// Changes from the client database are to be transfers only to the server database
	/// </summary>
	ToServerOnly
};

/// <summary>
/// An enumeration of change operations for a data column or table row
/// </summary>
public enum			PnPChangeDataOp
{
	/// <summary>
	/// The change operation is unknown
	/// </summary>
	Unknown,
	
	/// <summary>
	/// A row has been deleted
	/// </summary>
	Delete,
	
	/// <summary>
	/// A row has been inserted
	/// </summary>
	Insert,
	
	/// <summary>
	/// A row is in the process of being updated
	/// </summary>
	UpdatePre,
	
	/// <summary>
	/// A row has been updated
	/// </summary>
	UpdatePost,

	/// <summary>
	/// A new non-standard type.
	/// no change
	/// </summary>
	Unchaged=100
};

/// <summary>
/// An enumeration indicating how the detected conflicts will be automatically resolved by the generic conflict resolver.
/// </summary>
public enum 		PnPSyncConflictResolution
{
	/// <summary>
	/// The client wins the conflict because lack of knowledge of another way. 
	/// </summary>
	ClientWins,
	
	/// <summary>
	/// The server wins the conflict because lack of knowledge of another way. 
	/// </summary>
	ServerWins,
	
	/// <summary>
	/// The most recently changed one wins the conflict because lack of knowledge of another way. 
	/// </summary>
	RecentWins
};

/// <summary>
/// An enumeration declaring the types of conflict that need to be resolved during a synchronization.
/// </summary>
public enum			PnPSyncConflictType
{
	/// <summary>
	/// Not a conflict, but a change needs to take place
	/// </summary>
	NoChange,

	/// <summary>
	/// The client has inserted a new item an the server has concurrently done the same.
	/// </summary>
	ClientInsertServerInsert,
	
	/// <summary>
	/// The client has requested to delete an item, but the server has already deleted it.
	/// </summary>
	ClientDeleteServerDelete,
	
	/// <summary>
	/// The client has updated an item, and the server has made the same change
	/// </summary>
	ClientUpdateServerUpdate,
	
	/// <summary>
	/// The client has updated an item, but the server has deleted that item
	/// </summary>
	ClientUpdateServerDelete,
	
	/// <summary>
	/// The client has deleted an item, but the server has updated it.
	/// </summary>
	ClientDeleteServerUpdate,
	
	/// <summary>
	/// The client has requested a change for an object, but the object doesn't exist on the server.
	/// </summary>
	ClientItemNoServerItem,
	
	/// <summary>
	/// The server has a change for an object, but the object doesn't exist on the client.
	/// </summary>
	ServerItemNoClientItem,

	/// <summary>
	/// The client has updated an item that was not changed on the server
	/// </summary>
	ClientUpdate,
	
	/// <summary>
	/// The server has updated an item that was not changed on the client
	/// </summary>
	ServerUpdate,

	/// <summary>
	/// The client has deleted an item that the server has not changed
	/// </summary>
	ClientDelete,

	/// <summary>
	/// The server has deleted an item that the client has not changed
	/// </summary>
	ServerDelete,

	/// <summary>
	/// The client has inserted an item that does not exist on the server
	/// </summary>
	ClientInsert,

	/// <summary>
	/// The server has insered an item that does not exist on the client
	/// </summary>
	ServerInsert
};
/// <summary>
/// Enum of the type of object represented
/// </summary>
public	enum		PnPSyncObjectType
{
	/// <summary>
	/// The objec type is unknown - means that the DataObjectTable was probably not enough qualified
	/// </summary>
	 Unknown = 0,
	/// <summary>
	/// A database table object
	/// </summary>
	 Table = 1,
	/// <summary>
	/// A database correspondence relationship between the master, detail opbject sets
	/// </summary>
	 Relationship = 2,
	/// <summary>
	/// A database column object
	/// </summary>
	 Column = 3

};
/// <summary>
/// An enumeration declaring the types of conflict that need to be resolved during a synchronization.
/// </summary>
public enum			PnPSyncMetadataConflictType
{
	/// <summary>
	/// Add new table scenario
	/// </summary>
	TableAdd,
	/// <summary>
	/// Remove structural change
	/// </summary>
	TableRemove,
	/// <summary>
	/// Modifications to tables.  Primarily limited to table level security changes
	/// </summary>
	TableUpdate,
	/// <summary>
	/// New Column added scenario
	/// </summary>
	ColumnAdd,
	/// <summary>
	/// Removal of column structural change
	/// </summary>
	ColumnRemove,
	/// <summary>
	/// Changes to the content of column, For instance, cascading column or converting from freeform text to list
	/// </summary>
	ColumnUpdate,
	/// <summary>
	/// new permissions/validation or content added to a column
	/// </summary>
	ColumnAttributeAdd,
	/// <summary>
	/// removal of permissions/validation or content from a column
	/// </summary>
	ColumnAttributeRemove,
	/// <summary>
	/// changes to the contents of the permissions/validation or content from a column
	/// </summary>
	ColumnAttributeUpdate,
	/// <summary>
	/// new permissions or content added to a table
	/// </summary>
	TableAttributeAdd,
	/// <summary>
	/// removal of permissions or content from a table
	/// </summary>
	TableAttributeRemove,
	/// <summary>
	/// changes to the contents of the permissions or content from a table
	/// </summary>
	TableAttributeUpdate,
	/// <summary>
	/// new Relationship type table scenario
	/// </summary>
	RelationshipTypeAdd,
	/// <summary>
	/// remove Relationship type
	/// </summary>
	RelationshipTypeRemove
	    
};
