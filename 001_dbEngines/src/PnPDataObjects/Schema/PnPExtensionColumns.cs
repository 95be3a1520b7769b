/*
 * Manages the columns that a table gains from a named cross-database reference. Adding, updating
 * and removing all pick the reference collection the same way, build PnPColumn objects from the
 * reference, and stamp each added column's DataColumn with an "XDbExtension" extended property
 * holding the reference name. Update and remove later find a reference's columns by comparing that
 * stamp case-insensitively. Each column added or dropped raises the table's definition-changed
 * event. The public Add and Clear throw, so columns enter this collection through the internal
 * extension methods.
 */
using System;
using System.Data;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

namespace Autodesk.ProcessPower.DataObjects
{
    internal class PnPExtensionColumns : PnPColumns
    {
        internal PnPExtensionColumns(PnPTable tab)
            :
            base(tab)
        {
        }

        internal void Initialize()
        {
        }

        /// <summary>
        /// Validation runs first, so a missing reference, a reference for another table or a failed
        /// validation throws before the reference's memory storage is set up.
        /// </summary>
        internal void AddExtension(string name)
        {
            ValidateExtension(name);

            PnPDatabase db = this.Table.Database;

            // The project reference's collection is the default; when IsNewXDb is false the
            // manager's own References collection is used instead.
            PnPXDbReferenceCollection col = db.XDbReferenceManager.ProjectReference.References;
            if (!db.XDbReferenceManager.IsNewXDb)
                col = db.XDbReferenceManager.References;

            PnPXDbReference reference = col[name];

            reference.InitializeMemoryStorage();           

            PnPColumn[] cols = reference.MakePnPColumnCollection();
            foreach (PnPColumn col1 in cols)
            {
                AddExtensionColumn(name, col1);
            }
        }

        internal void UpdateExtension(string name)
        {
            ValidateExtension(name);

            PnPDatabase db = this.Table.Database;
            PnPXDbReferenceCollection col = db.XDbReferenceManager.ProjectReference.References;
            if (!db.XDbReferenceManager.IsNewXDb)
                col = db.XDbReferenceManager.References;

               
            PnPColumn[] cols = col[name].MakePnPColumnCollection();

            // Additions and removals are gathered into lists first, so that this collection is not
            // changed while the loops below enumerate it.
            ArrayList addcollist = new ArrayList();
            ArrayList delcollist = new ArrayList();

            foreach (PnPColumn col1 in cols)
            {
                if (!this.Contains(col1.Name))
                {
                    addcollist.Add(col1);
                }
            }

            // A column counts as belonging to this reference only if its stamp matches the name
            // ignoring case; columns from other references are left alone.
            foreach (PnPColumn existcol in this)
            {
                if (String.Compare((string)existcol.AsDataColumn().ExtendedProperties["XDbExtension"], name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    bool found = false;

                    foreach (PnPColumn col1 in cols)
                    {
                        if (PnPDatabase.CompareIdentifiers(col1.Name, existcol.Name) == 0)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        delcollist.Add(existcol);
                    }
                }
            }

            // Stale columns are dropped before new ones are added, and columns present in both
            // sets are kept untouched.
            foreach (PnPColumn col1 in delcollist)
            {
                RemoveExtensionColumn(name, col1);
            }

            foreach (PnPColumn col1 in addcollist)
            {
                AddExtensionColumn(name, col1);
            }
        }

        /// <summary>
        /// No validation here, so a reference that now fails validation can still be removed; its
        /// memory storage is released only after its columns are dropped.
        /// </summary>
        internal void RemoveExtension(string name)
        {
            PnPDatabase db = this.Table.Database;
            PnPXDbReferenceCollection col = db.XDbReferenceManager.ProjectReference.References;
            if (!db.XDbReferenceManager.IsNewXDb)
                col = db.XDbReferenceManager.References;


            PnPXDbReference reference = col[name];

            ArrayList delcollist = new ArrayList();

            foreach (PnPColumn existcol in this)
            {
                if (String.Compare((string)existcol.AsDataColumn().ExtendedProperties["XDbExtension"], name, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    delcollist.Add(existcol);
                }
            }

            foreach (PnPColumn col1 in delcollist)
            {
                RemoveExtensionColumn(name, col1);
            }

            reference.ReleaseMemoryStorage();            
        }

        internal void ValidateExtension(string name)
        {
            PnPDatabase db = this.Table.Database;

            PnPXDbReferenceCollection col = db.XDbReferenceManager.ProjectReference.References;
            if (!db.XDbReferenceManager.IsNewXDb)
                col = db.XDbReferenceManager.References;

            if (!col.Contains(name))
                throw PnPException.Create(PnPCompletionStatus.XReferenceDoesNotExist);

            PnPXDbReference reference = col[name];


            // Identifier comparison ties the reference to this table; for example a reference
            // whose referencing table is another table throws WrongReferencingTableName.
            if (PnPDatabase.CompareIdentifiers(reference.Referencing.TableName, this.Table.Name) != 0)
            {
                throw PnPException.Create(PnPCompletionStatus.WrongReferencingTableName, reference.Referencing.TableName, (string)null);
            }

            PnPXDbValidationResult result = reference.Validate();
            // CannotConnect is accepted, so an unreachable external database still lets the
            // extension proceed; any other failure throws TableExtendingFailed.
            if (result == PnPXDbValidationResult.Success || result == PnPXDbValidationResult.CannotConnect)
            {
                return;
            }
            throw PnPException.Create(PnPCompletionStatus.TableExtendingFailed);
        }

        internal void AddExtensionColumn(string name, PnPColumn col)
        {
            // AllColumns is checked rather than this collection, so a clash with an ordinary table
            // column is rejected as well.
            if (this.Table.AllColumns.Contains(col.Name))
                throw PnPException.Create(PnPCompletionStatus.ColumnAlreadyExists, this.Table.Name, col.Name);
            AddItem(col);
            System.Data.DataColumn dataCol = col.AsDataColumn();
            // The stamp is what UpdateExtension and RemoveExtension match on;
            // PropertyCollection.Add throws if the column already carries one.
            dataCol.ExtendedProperties.Add("XDbExtension", name);
            col.Adopt(this.Table, dataCol, null);            
            Table.OnTableDefinitionChanged(new PnPTableDefinitionChangeEventArgs(col, PnPTableAction.ColumnAdded));
        }

        internal void RemoveExtensionColumn(string name, PnPColumn col)
        {
            RemoveItem(col);
            Table.OnTableDefinitionChanged(new PnPTableDefinitionChangeEventArgs(col, PnPTableAction.ColumnDropped));
        }

        #region IList Members

        /// <summary>
        /// Reports read-only to callers even though the Remove overloads below still drop columns.
        /// </summary>
        public override bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        public override void Add(PnPColumn item)
        {
            throw new NotSupportedException();
        }

        public override void Clear()
        {
            throw new NotSupportedException();
        }

        public override bool Remove(PnPColumn item)
        {
            RemoveItem(item);
            Table.OnTableDefinitionChanged(new PnPTableDefinitionChangeEventArgs(item, PnPTableAction.ColumnDropped));            
            return true;
        }

        /// <summary>
        /// Returns true whether or not the name was found; when found, the column is taken from
        /// AllColumns and passed to Remove(PnPColumn).
        /// </summary>
        public override bool Remove(string name)
        {
            if (this.Table.AllColumns.Contains(name))
            {
                PnPColumn col = this.Table.AllColumns[name];
                Remove(col);
            }
            return true;
        }
        #endregion

    }
}
