/*
 * Wraps table rows, query result rows and relationship instances behind one abstract row type that
 * data binding can inspect through ICustomTypeDescriptor and edit through IEditableObject. The
 * base class holds the owning PnPDataView, and column metadata and the class name come from that
 * view. Table and query views look up their PnPRow on each access through BaseRow or
 * BaseCachedRow, so a row that is gone reads as deleted instead of being dereferenced. For table
 * rows, EndEdit commits and then adds a new detached row to the table, while CancelEdit first
 * removes an uncommitted view from the data view and then cancels. Relationship views map column
 * names onto the id, guid, timestamp, role values and property values.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Collections.Generic;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
	public abstract class PnPRowView:
        ICustomTypeDescriptor,
        IEditableObject,
        IDisposable
	{

		/// <summary>
		/// Shared by every subclass and set to null by Detach, after which the descriptor methods
		/// throw RowHasBeenDeleted.
		/// </summary>
		protected PnPDataView m_view;

		/// Methods 
        public abstract void BeginEdit();
        public abstract void CancelEdit();
        public abstract void EndEdit();

        public abstract object this[int idx] { get; set; }
        public abstract object this[string name] { get; set; }
        public abstract void Delete();
        public abstract bool IsNull(int colindex);
        public abstract bool IsNull(string colname);
        public abstract int RowId { get; }
        public abstract string ClassName { get; }
        public abstract bool IsEqual(PnPRowView other);
        public abstract bool IsPersistent();

		/// Auxiliary methods
		protected PnPRowView(PnPDataView view)
		{
			m_view = view;
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			// Finalization is skipped for this object once Dispose(true) has run.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Internal Dispose method called by PnPRowView.Dispose()
		/// </summary>
		/// <param name="disposing">
		/// True if PnPRowView.Dispose() was called normally.
		/// </param>
		protected virtual void Dispose(bool disposing)
		{
		}


		// CustomTypeDescriptor interface
		public virtual System.ComponentModel.AttributeCollection GetAttributes()
		{
			return new AttributeCollection(null);
		}

		public virtual string GetClassName()
		{
			if (m_view == null)
				throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);
			// The class name is the view's list name, asked for with null property accessors.
			return m_view.GetListName(null);
		}
		
		public virtual string GetComponentName()
		{
			return string.Empty;
		}

		public virtual TypeConverter GetConverter()
		{
			return null;
		}

		public virtual EventDescriptor GetDefaultEvent()
		{
			return null;
		}

		public virtual PropertyDescriptor GetDefaultProperty()
		{
			return null;
		}

		public virtual object GetEditor(Type editorBaseType)
		{
			return null;
		}

		public virtual EventDescriptorCollection GetEvents()
		{
			return new EventDescriptorCollection(null);
		}

		public virtual EventDescriptorCollection GetEvents(Attribute[] attributes)
		{
			return new EventDescriptorCollection(null);
		}

		public virtual PropertyDescriptorCollection GetProperties()
		{
			if (m_view == null)
				throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);
			// Both overloads ignore any attribute filter and return the view's full descriptor
			// collection, so bound controls see every column of the row source.
			return m_view.GetPropertyDescriptorCollection();
		}

		public virtual PropertyDescriptorCollection GetProperties(Attribute[] attributes)
		{
			if (m_view == null)
				throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);
			return m_view.GetPropertyDescriptorCollection();
		}

		public virtual object GetPropertyOwner(PropertyDescriptor pd)
		{
			// Property descriptors read and write their values against this row view.
			return this;
		}

		public PnPDataView DataView
		{
			get {return m_view;}
		}
			
		// This method detaches our pointer to the current view.
		public void Detach()
		{
			// After this, GetClassName and GetProperties throw, and BaseRow on a table view
			// returns null unless it still holds an uncommitted new row.
			m_view = null;
		}

	}


    // !\cond INTERNAL
    public abstract class PnPRowViewTableBase: PnPRowView
	{
        public abstract PnPRow BaseRow { get; }
        public abstract PnPRow BaseCachedRow { get; }
        public abstract void AddRowToTable();
        public abstract void RemoveRowFromTable();

        internal PnPRowViewTableBase(PnPDataView view): base(view)
		{
		}
		protected override void  Dispose(bool disposing)
		{
			if(disposing)
			{
				// Disposing cancels any pending edit, which for an uncommitted new table row also
				// takes it out of the data view.
				this.CancelEdit();
			}
			base.Dispose(disposing);
		}

		public override void BeginEdit()
		{
            PnPRow r = this.BaseRow;
			// With no resolvable row, BeginEdit does nothing, and RowHasBeenDeleted from the row
			// is swallowed while any other error is rethrown.
			if (r == null)
				return;
			try
			{
				r.BeginEdit();
			}
			catch (PnPException e)
			{
				if (e.ErrorCode != PnPCompletionStatus.RowHasBeenDeleted)
					throw e;
				e = null;
			}
		}

        // Called upon commit of the row.

		public override void EndEdit()
		{
            // The cached row is used because a new or deleted row may not be in the row source's
            // select map. Values are committed before AddRowToTable puts a new row into the table.
            PnPRow r = this.BaseCachedRow; 
			if (r == null)
				return;
			r.EndEdit();
			AddRowToTable();
		}
        // Called implicitly upon delete

		public override void CancelEdit()
		{
			PnPRow r = this.BaseCachedRow; 
			// Removal from the data view runs first and happens even when no cached row is found.
			RemoveRowFromTable();
			try
			{
				if (r != null)
					r.CancelEdit();
			}	
			catch (PnPException x)
			{
				if (x.ErrorCode != PnPCompletionStatus.RowHasBeenDeleted)
					throw x;
				x = null;
			}
		}

		public override object this[int index]
		{
			get 
			{
                PnPRow r = this.BaseRow;
				// The getter treats Deleted and Detached rows as missing and throws, while the
				// setter only needs a row to exist, so a detached new row can still be filled.
				if (r == null ||
					r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
					throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted); 
				return r[index]; 
			}
			set 
			{
                PnPRow r = this.BaseRow;
				if (r == null)
					throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted); 
				r[index] = value; 
			}
		}

		public override object this[string colname]
		{
			get 
			{
                PnPRow r = this.BaseRow;
				// Unlike the index getter, a missing or deleted row reads as DBNull here instead
				// of throwing.
				if (r == null || 
					r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
					return System.DBNull.Value;
                return r[colname];
			}
			set 
			{
                PnPRow r = this.BaseRow;
				if (r == null)
					throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted); 
                r[colname] = value;
			}
		}

		public override void Delete()
		{
            // very important to do obtain BaseRow, which can attach a new row if required.
            PnPRow r = this.BaseRow;
			if (r == null)
				throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);
			r.Delete();
		}

		public override bool IsNull(int colindex)
		{
			PnPRow r = this.BaseRow;
			// A missing row throws here, whereas the string overload below returns true.
			if (r == null)
				throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted); 
			if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
				return true;
            return r.IsNull(colindex);
		}

		public override bool IsNull(string colname)
		{
			PnPRow r = this.BaseRow;
			if (r == null)
				return true; 
			if (r.RowState == DataRowState.Deleted || r.RowState == DataRowState.Detached)
				return true;
			return r.IsNull(colname);
		}

		public override bool IsPersistent()
		{
			PnPRow r = this.BaseRow;
			// A new row not yet added to the table is Detached, so it reports false until EndEdit
			// adds it.
			return (r != null && r.RowState != DataRowState.Detached);
		}
	}


    // !\endcond

    // This class provides an object-oriented interface to rows of data that form part of a PnPTable.
    public class PnPRowTableView: PnPRowViewTableBase
	{
		/// <summary>
		/// Row id used to find the row again through the row source; it is -1 when the view was
		/// created without a row.
		/// </summary>
		protected int m_rowid;
		/// <summary>
		/// Non-null only for an uncommitted new row; while set, it takes precedence over any lookup
		/// by id.
		/// </summary>
		protected PnPRow m_newrow;

		internal PnPRowTableView(int rowid, PnPDataView view): base(view)
		{
			m_newrow = null;
			m_rowid = rowid;
		}

		internal PnPRowTableView(PnPRow newrow, PnPDataView view): base(view)
		{
			m_newrow = newrow;
			// The id is read before the row is added; AddRowToTable reads it again afterwards.
			m_rowid = newrow.RowId;
		}

		public override PnPRow BaseRow
		{
			get 
			{
				if (m_newrow != null)
					return m_newrow;
				if (this.DataView == null)
					return null;
				PnPTableRowSource trs = (PnPTableRowSource) this.DataView.RowSource;
				if (trs == null)
					return null;
				// Find only sees rows returned by the row source's last Select or reported as new
				// rows since then.
				PnPRow result = trs.Find(m_rowid);
				return result;
			}
		}

		/// This gets a row even if it is deleted or uncommitted
		public override PnPRow BaseCachedRow
		{
			get 
			{
				if (m_newrow != null)
					return m_newrow;
				if (this.DataView == null)
					return null;
				PnPTableRowSource trs = (PnPTableRowSource) this.DataView.RowSource;
				if (trs == null)
					return null;
				// FindCached asks the table's row collection, so deleted or uncommitted rows are
				// still found.
				PnPRow result = trs.FindCached(m_rowid);	
				return result;
			}
		}

		public override int RowId
		{
			get {return m_rowid;}
		}

		public override string ClassName
		{
			get 
			{
				PnPRow r = this.BaseRow;
				if (r == null)
					return null;
				return r.ClassName;
			}
		}
		public override void AddRowToTable()
		{
			// When we commit we need to add the row if this is a new row
			if (m_newrow != null && m_newrow.RowState == System.Data.DataRowState.Detached && DataView != null)
			{
				// Only a detached new row with a live view is added. Afterwards the id is
				// refreshed and m_newrow cleared, so later access goes through Find.
				PnPRow rTemp = m_newrow;
				((PnPTableRowSource)DataView.RowSource).AddRow(rTemp);
				m_rowid = rTemp.RowId;
				m_newrow = null;
			}
		}
		public override void RemoveRowFromTable()
		{
			if (m_view == null)
				return;
			// A view holding a new row is removed by reference; a view created with id -1 makes
			// the data view drop its last entry instead.
			if (m_newrow != null)
				m_view.Remove(this);
			else if(m_rowid == -1)
				m_view.RemoveLast();
		}
		public override bool IsEqual(PnPRowView other)
		{
			// The exact runtime type must match, so a derived type never compares equal. Rows are
			// compared by reference after both are resolved.
			if (other.GetType() != typeof(PnPRowTableView))
				return false;
			return this.BaseRow == ((PnPRowTableView) other).BaseRow;
		}
	}



    // This class provides an object-oriented interface to query results 
    public class PnPRowQueryView: PnPRowViewTableBase
	{
		/// <summary>
		/// The row is held directly and never looked up again, so BaseRow and BaseCachedRow are the
		/// same object.
		/// </summary>
		protected PnPRow  m_row; // Don't own this
		protected int  m_rowId;

		internal PnPRowQueryView(PnPRow row, PnPDataView view): base(view)
		{
			m_row = row;
            // The constructor dereferences row, so row must not be null.
            m_rowId = m_row.RowId;
		}


		public override PnPRow BaseRow
		{
			get {return m_row;}
		}

		public override PnPRow BaseCachedRow
		{
			get {return m_row;}
		}

		public override int RowId
		{
			get { return m_rowId; }
		}

		public override string ClassName
		{
			get 
			{
				PnPRow r = this.BaseRow;
				if (r == null)
					return null;
				return r.ClassName;
			}
		}
		/// <summary>
		/// Query results are never inserted into or removed from a table by the view, so both hooks
		/// do nothing.
		/// </summary>
		public override void AddRowToTable()
		{
		}
		public override void RemoveRowFromTable()
		{
		}
		public override bool IsEqual(PnPRowView other)
		{
			if (other.GetType() != typeof(PnPRowQueryView))
				return false;
			return this.BaseRow == ((PnPRowQueryView) other).BaseRow;
		}
	}

    ////////////////////////////////////////////////////////////////////////////////

    // This class provides an object-oriented interface to relationship instance data 
    public class PnPRowRelationshipView: PnPRowView
	{
		protected PnPRelationship  m_rel;

		internal PnPRowRelationshipView(PnPRelationship rel, PnPDataView view):
			base(view)
		{
			m_rel = rel;
		}

		public PnPRelationship BaseRelationship
		{
			get {return m_rel;}
		}

		public PnPRelationshipType RelationshipType
		{
			// The data view's row source is cast to a relationship type row source to reach the
			// type.
			get { return ((PnPRelationshipTypeRowSource)this.DataView.RowSource).RelationshipType; }
		}

		public override int RowId
		{
			get {return m_rel.RelationshipId;}
		}

		public override string ClassName
		{
			get {return this.RelationshipType.Name;}
		}

		public override bool IsEqual(PnPRowView other)
		{
			if (other.GetType() != typeof(PnPRowRelationshipView))
				return false;
			// Relationship views are equal when their relationship ids match.
			return this.RowId == other.RowId;
		}

		// We support some of the IEditableObject methods as we are a PnPRelationship...

		public override void BeginEdit()
		{
			PnPRelationship rel = this.BaseRelationship;
			if (rel != null)
				rel.BeginEdit();
		}

		public override void CancelEdit()
		{
			PnPRelationship rel = this.BaseRelationship;
			if (rel != null)
				rel.CancelEdit();
		}

		public override void EndEdit()
		{
			PnPRelationship rel = this.BaseRelationship;
			if (rel != null)
				rel.EndEdit();
		}

		public override object this[int idx]
		{
			get 
			{
				if (this.BaseRelationship == null)
					return System.DBNull.Value;
				return null;
				}
			set 
			{
				return;
			}
		}

		public override object this[string name]
		{
			get 
			{
				if (this.BaseRelationship == null)
					return System.DBNull.Value;
				// Names are checked in order: row id, guid, timestamp, role names, then property
				// values. A CompareIdentifiers result of zero means the names match.
				if (PnPDatabase.CompareIdentifiers(name, PnPDatabase.PnPID) == 0)
					return this.RowId;
				if (PnPDatabase.CompareIdentifiers(name, PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID) == 0)
					return this.BaseRelationship.RelationshipGuid;
				if (PnPDatabase.CompareIdentifiers(name, PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP) == 0)
					return this.BaseRelationship.Timestamp;
				if (this.RelationshipType.RoleTypes.Contains(name))
					return this.BaseRelationship[name];
				return this.BaseRelationship.PropertyValues[name];
			}
			set 
			{
				if (this.BaseRelationship == null)
					return;
				// Writes to the row id or a role name are ignored; guid and timestamp names fall
				// through to the property values.
				if (PnPDatabase.CompareIdentifiers(name, PnPDatabase.PnPID) == 0 ||
						this.RelationshipType.RoleTypes.Contains(name))
					return;
				this.BaseRelationship.PropertyValues[name] = value;
			}
		}

		public override void Delete()
		{
			if (this.BaseRelationship == null)
				throw PnPException.Create(PnPCompletionStatus.RowHasBeenDeleted);
			this.BaseRelationship.Delete();
		}

		public override bool IsNull(int colindex)
		{
			// We don't return null values for relationships
			return false;
		}

		public override bool IsNull(string name)
		{
			if (this.BaseRelationship == null)
				return true;
			// Row id, guid, timestamp and role columns never read as null; only property values
			// can.
			if (PnPDatabase.CompareIdentifiers(name, PnPDatabase.PnPID) == 0 ||
				PnPDatabase.CompareIdentifiers(name, PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID) == 0 ||
				PnPDatabase.CompareIdentifiers(name, PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP) == 0)
				return false;
			if (this.RelationshipType.RoleTypes.Contains(name))
				return false;
			return this.BaseRelationship.PropertyValues.IsNull(name);
		}

		public override bool IsPersistent()
		{
			// A relationship view counts as persistent whenever it holds a relationship.
			return this.BaseRelationship != null;
		}

	}


}
