/*
 * Keeps the in-memory list of relationship types for one database and keeps it in step with the
 * schema's relationship-type table. Initialize builds or refreshes entries from the schema rows,
 * reusing an existing entry when its name matches. Add and Remove change the database schema first
 * and then the list, while RemoveItem touches only the list. Name lookups scan the list in order
 * using the database's identifier comparison. Dispose disposes each entry and sets the list to
 * null, so it must be the last call on the collection.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Collections;
using System.Xml.Serialization;

namespace Autodesk.ProcessPower.DataObjects
{
#region PnPRelationshipTypes implementation

	//=====================================================

	public sealed class PnPRelationshipTypes : PnPIndexedCollection<PnPRelationshipType>, ICollection<PnPRelationshipType>, IEnumerable<PnPRelationshipType>, IEnumerable, IDisposable
	{
		// Back pointer to the database object
		private PnPDatabase			m_db;

		// The array of Table objects
		private ArrayList			m_relationshiptypes;

		// The constructor does nothing basically
		//
		internal PnPRelationshipTypes(PnPDatabase db)
		{
			m_db = db;
			m_relationshiptypes = new ArrayList();
		}

		public void Dispose()
		{
			if (m_relationshiptypes != null)
			{
				foreach (object obj in m_relationshiptypes)
				{
					PnPRelationshipType	tab= (PnPRelationshipType)obj;
					tab.Dispose();
				}
				m_relationshiptypes = null;
			}

			// GC Optimization.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Each schema row gives a relationship type's name and its physical table. A type already
		/// present is re-initialized in place, so existing references to it stay valid; otherwise a
		/// new entry is appended. With bClear the list is emptied first, so every row creates a new
		/// entry. Schema-changed events fire only for new entries, and only when bSynching is set
		/// and Database is non-null.
		/// </summary>
		internal void Initialize(bool bClear, bool bSynching)
		{
			if (bClear)
				m_relationshiptypes.Clear();

			DataTable	dt = m_db.GetDataTable(PnPInformationSchema.RELATIONSHIPTYPES);
			foreach (DataRow row in dt.Rows)
			{
				DataTable newdt = m_db.GetDataTable((string)row[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.PHYSICALNAME]);
				string tablename = (string)row[PnPInformationSchema.RELATIONSHIPTYPES_TABLE.RELATIONSHIPTYPENAME];

				PnPRelationshipType	tab = null;
				if (Contains(tablename))
				{
					tab = this[tablename];
					tab.InitializeFromDataSet(newdt, row);
				}
				else
				{
					tab = new PnPRelationshipType(m_db, newdt, row);
					m_relationshiptypes.Add(tab);

					if (bSynching && Database != null)
						Database.OnSchemaChanged(new PnPSchemaChangedEventArgs(PnPDatabaseAction.RelationshipTypeAdded, tab));
				}
			}
		}

		//--------------------------------
		// ICollection implementation
		//

		public bool IsReadOnly			{ get { return false; } }

		public int  Count				{ get { return m_relationshiptypes.Count; } }

		//--------------------------------------------------
		// Database operations
		//

		public void		Add(PnPRelationshipType item)
		{
			// The database is asked to create the type before the item joins the list, so if that
			// call throws, the list is unchanged.
			Database.CreateRelationshipType(item);
			m_relationshiptypes.Add(item);
		}

		public void		Clear()
		{
			throw new NotSupportedException("Not supported by the RelationshipTypes collection");
		}

		public bool		Contains(PnPRelationshipType item)
		{
			return m_relationshiptypes.Contains(item);
		}

		public bool      Contains(string name)
		{
			foreach (PnPRelationshipType tab in m_relationshiptypes)
			{
				if (PnPDatabase.CompareIdentifiers(tab.Name, name) == 0)
				{
					return true;
				}
			}
			return false;
		}

		public void	 CopyTo(PnPRelationshipType[] arr, int startAt)
		{
			if (arr == null)
				throw new ArgumentNullException();

			if (startAt < 0)
				throw new ArgumentOutOfRangeException();

			// Example: with 3 entries and an array of length 5, startAt 2 fills slots 2 to 4,
			// while startAt 3 throws because 3 + 3 > 5.
			if (arr.Rank != 1 || startAt >= arr.Length || Count + startAt > arr.Length)
				throw new ArgumentException();

			for (int i = 0; i < Count; i++)
				arr[startAt + i] = this[i];
		}

		/// <summary>
		/// The type is dropped from the database before it leaves the list. The result is always
		/// true.
		/// </summary>
		public bool		Remove(PnPRelationshipType item)
		{
			// Remove the underlying database table
			//
			Database.DropRelationshipType(item, false);
			
			RemoveItem(item);
			return true;
		}

		public bool      Remove(string name)
		{
			// Find the type first
			//
			PnPRelationshipType	type = this[name];
			// The string indexer throws RelationshipTypeDoesNotExist for an unknown name, so this
			// overload never returns false for a missing name.
			return Remove(type);
		}

		/// <summary>
		/// Changes only the in-memory list and leaves the database untouched.
		/// </summary>
		internal void	RemoveItem(PnPRelationshipType item)
		{
			m_relationshiptypes.Remove(item);
		}


		#region IEnumerable

		public IEnumerator<PnPRelationshipType>	GetEnumerator()
		{
			return new PnPEnumerator<PnPRelationshipType, PnPRelationshipTypes>(this);
		}

		#endregion

		//--------------------------------
		// PnPRelationshipTypes implementation
		//

		public PnPDatabase		Database
		{
			get
			{
				return m_db;
			}
		}

		public PnPRelationshipType	this[int idx]
		{
			get
			{
				if (idx < 0 || idx >= m_relationshiptypes.Count)
					throw new IndexOutOfRangeException();

				return (PnPRelationshipType)m_relationshiptypes[idx];
			}
		}

		public PnPRelationshipType	this[string name]
		{
			get
			{
				foreach (PnPRelationshipType table in m_relationshiptypes)
				{
					if (PnPDatabase.CompareIdentifiers(name, table.Name) == 0)
						return table;
				}
				// A failed lookup throws rather than returning null, which is why Initialize
				// checks Contains(string) before using the indexer.
				throw PnPException.Create(PnPCompletionStatus.RelationshipTypeDoesNotExist, name, string.Empty);
			}
		}

		#region IEnumerable implementation

				System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
				{
					return this.GetEnumerator();
				}
		#endregion


		internal void Disconnecting()
		{
			// Passes the disconnect notice to each entry in list order, enumerating through
			// PnPEnumerator.
			foreach (PnPRelationshipType type in this)
				type.Disconnecting();
		}
	}

	
#endregion

}
