using System;
using System.Collections.Generic;
using Autodesk.ProcessPower.Common;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{
	// !\cond INTERNAL

	// This class represents the common functionality for table based row sources (PnPTable and PnPQuery)
	//
	internal abstract class PnPTableBaseRowSource: PnPRowSource
	{
		#region Instance Data
		#endregion
		#region Primary Methods
		// Wrap the given row in a row view (table specific implementation)
		protected abstract PnPRowView WrapPnPRow(PnPRow row);
		#endregion
		#region Constructors
		public PnPTableBaseRowSource()
		{
		}
		#endregion
		#region Event Handling Methods
		// Register for events on the source table.
		protected void AddTableEventHandlers(PnPTable tab)
		{
			tab.TableChanged += new PnPTableDefinitionChangeEventHandler(this.TableDefinitionChanged);
			tab.RowDeleting += new PnPRowChangeEventHandler(this.RowDeleting);
			tab.ColumnChanged += new PnPColumnChangeEventHandler(this.ColumnChanged);
			tab.TableNewRow += new PnPTableNewRowEventHandler(this.TableNewRow);
		}
		// Deregister for events on the source table.
		protected void RemoveTableEventHandlers(PnPTable tab)
		{
			tab.TableChanged -= new PnPTableDefinitionChangeEventHandler(this.TableDefinitionChanged);
			tab.RowDeleting -= new PnPRowChangeEventHandler(this.RowDeleting);
			tab.ColumnChanged -= new PnPColumnChangeEventHandler(this.ColumnChanged);
			tab.TableNewRow -= new PnPTableNewRowEventHandler(this.TableNewRow);
		}
		// Handle table changed events.
		protected void TableDefinitionChanged(object sender, PnPTableDefinitionChangeEventArgs e)
		{
			PnPRowSourceEventArgs rse = null;
			PnPViewPropertyDescriptor newProp = PnPViewPropertyDescriptor.Create(e.Column);
			if(e.Action == PnPTableAction.ColumnAdded)
			{
				rse = new PnPRowSourceEventArgs(PnPRowSourceAction.PropertyAdded, newProp, e);
			}
			else if(e.Action == PnPTableAction.ColumnDropped)
			{
				rse = new PnPRowSourceEventArgs(PnPRowSourceAction.PropertyRemoved, newProp, e);
			}
			// Propagate event on up to data view
			if(rse != null)
			{
				FireRowSourceEventOccurred(rse);
			}
		}
		// Handle row deleted event
		protected void RowDeleting(object sender, PnPRowChangeEventArgs e)
		{
			PnPRowSourceEventArgs rse = null;
			if(e.Action == PnPRowAction.Delete)
			{
				rse = new PnPRowSourceEventArgs(PnPRowSourceAction.RowDeleting, e.RowId, e);
			}
			// Propagate event on up to data view
			if(rse != null)
			{
				FireRowSourceEventOccurred(rse);
			}
		}

		// Handle row committed event
		protected void RowChanged(object sender, PnPRowChangeEventArgs e)
		{
			PnPRowSourceEventArgs rse = null;
			if(e.Action == PnPRowAction.Commit)
			{
				rse = new PnPRowSourceEventArgs(PnPRowSourceAction.RowChanged, e.RowId, e);
			}
			// Propagate event on up to data view
			if(rse != null)
			{
				FireRowSourceEventOccurred(rse);
			}
		}
		// Handle column changed event
		protected void ColumnChanged(object sender, PnPColumnChangeEventArgs e)
		{
			PnPRowSourceEventArgs rse = null;
			rse = new PnPRowSourceEventArgs(PnPRowSourceAction.ColumnChanged, e.Row.RowId, e);
			// Propagate event on up to data view
			FireRowSourceEventOccurred(rse);
		}

		// Handle new row event
		protected void TableNewRow(object sender, PnPTableNewRowEventArgs e)
		{
			PnPRowSourceEventArgs rse = null;
			PnPRow row = e.Row;
			PnPRowView rv = WrapPnPRow(row);
			if(rv != null)
			{
				rse = new PnPRowSourceEventArgs(PnPRowSourceAction.NewRow, rv, -1, e);
			}
			// Propagate event on up to data view
			if(rse != null)
			{
				this.NewRowAdded(row);
				FireRowSourceEventOccurred(rse);
			}
		}

		// This is a hook for derived class to do special processing when a new row is added.
		protected virtual void NewRowAdded(PnPRow row)
		{
		}
		#endregion
	}
	// !\endcond

	// This class represents the source of rows for a PnPTable.
	//
	// !\cond INTERNAL
	internal class PnPTableRowSource: PnPTableBaseRowSource
	{
		#region Instance Data
		private Dictionary<int, PnPRow> m_rowmap;
		private PnPTable m_table;
		#endregion
		#region Constructors/Desctructors
		public PnPTableRowSource(PnPTable tab)
		{
			m_table = tab;
			m_rowmap = new Dictionary<int,PnPRow>();
			BeginListen();
		}

		protected override void  Dispose(bool disposing)
		{
			if(disposing)
			{
				EndListen();
				m_table = null;
			}
			base.Dispose(disposing);
		}

		// Register for events on the source table.
		private void BeginListen()
		{
			if (m_table != null)
				this.AddTableEventHandlers(m_table);
		}

		// Deregister for events on the source table.
		private void EndListen()
		{
			if (m_table != null)
				this.RemoveTableEventHandlers(m_table);
		}
		#endregion
		#region Properties
		// Name of the row source.
		public override PnPQualifiedName Name
		{
			get {return new PnPQualifiedName(string.Empty, m_table.Name);}
		}

		// Row Insertion permitted?
		public override bool AllowNew
		{
			get {return !m_table.IsAbstract;}
		}

		// Row editing permitted?
		public override bool AllowEdit
		{
			get {return true;}
		}

		// Row deletion permitted?
		public override bool AllowRemove
		{
			get {return true;}
		}
		#endregion
		#region Abstract Method Overrides

		// Create a new, empty, row for this row source.
		public override PnPRowView NewRow()
		{
			return new PnPRowTableView(m_table.NewRow(), DataView);
		}

		// Wrap a PnPRow in a PnPRowView
		//
		protected override PnPRowView WrapPnPRow(PnPRow row)
		{
			return new PnPRowTableView(row.RowId, DataView);
		}

		// Select this row source
		public override PnPRowView[] Select(string filter, PnPRowIdArray rowids)
		{
			m_rowmap.Clear();
			PnPRow[] rows = m_table.Select(filter, rowids, false);
			if (rows == null)
				return null;
			PnPRowView[] result = new PnPRowView[rows.Length];
			for (int i=0; i<rows.Length; i++)
			{
				PnPRow row = rows[i];
				m_rowmap[row.RowId] = row;
				result[i] = new PnPRowTableView(row.RowId, DataView);
			}
			return result;
		}

		// Describe the columns we can give values for
		public override System.Collections.ArrayList DescribeColumns()
		{
			System.Collections.ArrayList l = new System.Collections.ArrayList();
			for (int i=0; i < m_table.AllColumns.Count; i++)
			{
				PnPColumn col = m_table.AllColumns[i];
				l.Add(PnPViewPropertyDescriptor.Create(col));
			}
			return l;
		}

		// Describe what we produce
		public override List<KeyValuePair<PnPTable, PnPColumn>> Describe()
		{
			List<KeyValuePair<PnPTable, PnPColumn>> l = new List<KeyValuePair<PnPTable,PnPColumn>>();
			for (int i = 0; i < m_table.AllColumns.Count; i++)
			{
				PnPColumn col = m_table.AllColumns[i];
				KeyValuePair<PnPTable, PnPColumn> p = new KeyValuePair<PnPTable, PnPColumn>(m_table, col);
				l.Add(p);
			}
			return l;
		}
		#endregion
		#region Auxiliary Methods

		// Return the table we're seeing rows in
		public PnPTable Table
		{
			get {return m_table;}
		}

		// Find a row given its id (potentially deleted or uncommitted)
		public PnPRow FindCached(int rowid)
		{
			if (m_table == null)
				return null;
			return m_table.Rows.FindCached(rowid); 
		}

		// Find a row given its id (must be in a select)
		public PnPRow Find(int rowid)
		{
			if (m_table == null)
				return null; 
			PnPRow result = null;
			m_rowmap.TryGetValue(rowid, out result);
			return result;
		}

		// Add a new row
		public void AddRow(PnPRow row)
		{
			if (m_table == null)
				return;
			m_table.Rows.Add(row);
		}
		#endregion
		#region Method Overrides

		// Handle new row event, table specific
		//
		protected override void NewRowAdded(PnPRow row)
		{
			m_rowmap[row.RowId] = row;
		}
		#endregion

	}
	// !\endcond

	// This class represents the source of rows for a PnPQuery.
	//
	// !\cond INTERNAL
	internal class PnPQueryRowSource: PnPTableBaseRowSource
	{
		#region Instance Data

		private PnPQuery m_query;
		#endregion
		#region Constructors/Destructors
		public PnPQueryRowSource(PnPQuery query)
		{
			m_query = query;
			BeginListen();
		}

		protected override void  Dispose(bool disposing)
		{
			if(disposing)
			{
				EndListen();
				if(m_query != null)
				{
					m_query.Dispose();
				}
				m_query = null;
			}
			base.Dispose(disposing);
		}

		// Register for events on the primary source table.
		private void BeginListen()
		{
			if (m_query == null)
            {
                return;
            }
            if (!m_query.IsPrepared)
            {
                try
                {
                    m_query.Prepare();
                }
                catch
                {
                    // do nothing
                    return;
                }
            }
			PnPTable tab = m_query.PrimaryTable;
			if (tab != null)
				this.AddTableEventHandlers(tab);
		}

		// Deregister for events on the primary source table.
		private void EndListen()
		{
			if(m_query == null  || !m_query.IsPrepared)
			{
				return;
			}
			PnPTable tab = m_query.PrimaryTable;
			if (tab != null)
				this.RemoveTableEventHandlers(tab);
		}
		#endregion
		#region Properties
		// Name of the row source.
		public override PnPQualifiedName Name
		{
			get {return m_query.QueryDefinition.PrimaryTableName;}
		}

		// Row Insertion permitted?
		public override bool AllowNew
		{
			get {return false;}
		}

		// Row editing permitted?
		public override bool AllowEdit
		{
			get {return true;}
		}

		// Row deletion permitted?
		public override bool AllowRemove
		{
			get {return false;}
		}
		#endregion
		#region Primary Methods
		// Create a new, empty, row for this row source.
		//
		public override PnPRowView NewRow()
		{
			throw new NotSupportedException("Cannot add row to the query results");
		}

		// Wrap a PnPRow in a PnPRowView
		//
		protected override PnPRowView WrapPnPRow(PnPRow row)
		{
			PnPRowIdArray rowids = new PnPRowIdArray();
			PnPRowView result = null;
			rowids.AddLast(row.RowId);

			PnPQueryResults qres = m_query.Execute(rowids);
			if (qres != null)
			{
				if (qres.Next())
				{
					result = new PnPRowQueryView(qres.CurrentRow, DataView);
				}
				qres.Close();
			}
			return result;
		}

		// Describe what is produced
		//
		public override List<KeyValuePair<PnPTable, PnPColumn>> Describe()
		{
			return m_query.DescribeResults();
		}

		public override PnPRowView[] Select(string s, PnPRowIdArray rowids)
		{
			m_query.Prepare();
			PnPQueryResults qres = m_query.Execute(rowids);
			List<PnPRowView> rv = new List<PnPRowView>();
			if (qres != null)
			{
				while (qres.Next())
				{
					rv.Add(new PnPRowQueryView(qres.CurrentRow, DataView));
				}
				qres.Close();
			}
			return rv.ToArray();
		}

		public override System.Collections.ArrayList DescribeColumns()
		{
			System.Collections.ArrayList l = new System.Collections.ArrayList();
			m_query.Prepare();
			foreach (KeyValuePair<PnPTable, PnPColumn> c in m_query.DescribeResults())
			{
				l.Add(PnPViewPropertyDescriptor.Create(c.Value));
			}
			return l;
		}
		#endregion
	}
	// !\endcond

	// This class represents the source of rows for a PnPRelationshipType
	//
	// !\cond INTERNAL
	internal class PnPRelationshipTypeRowSource: PnPRowSource
	{
		#region Instance Data
		private PnPRelationshipType m_reltype;
		#endregion

		#region Constructors/Destructors
		public PnPRelationshipTypeRowSource(PnPRelationshipType rtype)
		{
			m_reltype = rtype;
			if(m_reltype != null)
			{
				m_reltype.RelationshipDeleting += new PnPRelationshipChangeEventHandler(RelationshipDeleting);
				m_reltype.NewRelationship += new PnPNewRelationshipEventHandler(NewRelationship);
			}
		}
		protected override void  Dispose(bool disposing)
		{
			if(disposing)
			{
				if(m_reltype != null)
				{
					m_reltype.RelationshipDeleting -= new PnPRelationshipChangeEventHandler(RelationshipDeleting);
					m_reltype.NewRelationship -= new PnPNewRelationshipEventHandler(NewRelationship);
				}
				m_reltype = null;
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Properties

		// Name of the row source.
		public override PnPQualifiedName Name
		{
			get {return new PnPQualifiedName(string.Empty, m_reltype.Name);}
		}

		// Row Insertion permitted?
		public override bool AllowNew
		{
			get {return false;}
		}

		// Row editing permitted?
		public override bool AllowEdit
		{
			get {return true;}
		}
		
		// Row deletion permitted?
		public override bool AllowRemove
		{
			get {return true;}
		}
		#endregion

		#region Abstract Method Overrides

		// Create a new, empty, row for this row source.
		//
		public override PnPRowView NewRow()
		{
			throw new System.NotSupportedException("Cannot add row to the query results");
		}

		// Select this row source
		public override PnPRowView[] Select(string s, PnPRowIdArray rowids)
		{
			PnPRelationship[] rels = m_reltype.Select(rowids);
			if (rels == null)
				return null;
			PnPRowView[] result = new PnPRowView[rels.Length];
			for (int i=0; i<rels.Length; i++)
			{
				result[i] = new PnPRowRelationshipView(rels[i], DataView);
			}
			return result;
		}


		// Describe the columns we can give values for
		public override System.Collections.ArrayList DescribeColumns()
		{
			System.Collections.ArrayList l = new System.Collections.ArrayList();
			System.Data.DataTable schema = m_reltype.AsDataTable();
			l.Add(PnPRelationshipViewPropertyDescriptor.CreateID());
			if (schema.Columns.Contains(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID))
				l.Add(PnPRelationshipViewPropertyDescriptor.CreateGuid());
			if (schema.Columns.Contains(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP))
				l.Add(PnPRelationshipViewPropertyDescriptor.CreateTimestamp());
			for (int i=0; i < m_reltype.RoleTypes.Count; i++)
			{
				PnPRoleType role = m_reltype.RoleTypes[i];
				l.Add(PnPRelationshipViewPropertyDescriptor.Create(role));
			}
			for (int i=0; i < m_reltype.Properties.Count; i++)
			{
				PnPRelationshipProperty prop = m_reltype.Properties[i];
				l.Add(PnPRelationshipViewPropertyDescriptor.Create(prop));
			}
			return l;
		}

		// Describe what we produce
		//
		public override List<KeyValuePair<PnPTable, PnPColumn>> Describe()
		{
			return new List<KeyValuePair<PnPTable,PnPColumn>>();
		}
		#endregion
		#region Auxiliary Methods

		// Return the relationship type we're seeing rows in
		public PnPRelationshipType RelationshipType
		{
			get {return m_reltype;}
		}

		// This method is called when a relationship in our row source needs to be deleted.
		public virtual void RelationshipDeleting(object sender, PnPRelationshipChangeEventArgs e)
		{
			PnPRowSourceEventArgs rse = null;
			if(e.Action == PnPRelationshipAction.Delete)
			{
				rse = new PnPRowSourceEventArgs(PnPRowSourceAction.RowDeleting, e.RelId, e);
			}
			// Propagate event on up to data view
			if(rse != null)
			{
				FireRowSourceEventOccurred(rse);
			}
		}

		// This method is called when a new relationship is being created in our row source.
		public virtual void NewRelationship(object sender, PnPNewRelationshipEventArgs e)
		{
			PnPRowSourceEventArgs rse = null;
			PnPRowView rv = new PnPRowRelationshipView(e.Relationship, this.DataView);
			if(rv != null)
			{
				rse = new PnPRowSourceEventArgs(PnPRowSourceAction.NewRow, rv, -1, e);
			}
			// Propagate event on up to data view
			if(rse != null)
			{
				FireRowSourceEventOccurred(rse);
			}
		}
		#endregion

	}
	// !\endcond
}
