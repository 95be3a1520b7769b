/*
 * Commits, persists or rolls back pending in-memory row and relationship changes for a chosen set
 * of row ids, writing to the persistent cache engine through its adapters.
 * PreprocessRowIdsForAccept turns the caller's ids into a set of ids, a set of ids to process and
 * the affected class table names with all their base tables. SaveDataTable, SaveRelationships and
 * SaveRowRelationChanges then write only the changes tied to those ids, bumping revision numbers
 * and keeping tombstones, and the Accept methods commit the same rows in memory. RejectChanges
 * runs the reverse path: it restores rows, relationships and row-relation entries, then accepts
 * the restored state.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.IO;

namespace Autodesk.ProcessPower.DataObjects {
  /// <summary>
  /// A PnPDatabase object.
  /// </summary>
  public partial class PnPDatabase : IDisposable{

    #region PnPDatabase private methods

    /// <summary>
    /// Fills three dictionaries used as sets, with the int values as flags. Ids whose cached
    /// principal base row is Added or Modified go into rowidstoprocess, and their class table chain
    /// goes into classnames. Ids with no cached row are handed to CollectDeletedRowIds. For
    /// example, with rowids {5,5,9}, row 5 modified and 9 neither cached nor in the deleted-row
    /// cache, the result is rowidsset {5}, rowidstoprocess {5}, and classnames holds 5's class and
    /// its bases.
    /// </summary>
    internal void PreprocessRowIdsForAccept(PnPRowIdArray rowids, out Dictionary<int,int> rowidsset, out Dictionary<int,int> rowidstoprocess, out Dictionary<string,int> classnames) {

      rowidsset = new Dictionary<int,int>();
      rowidstoprocess = new Dictionary<int,int>();
      // Class names are matched without regard to case, so tables that differ only in case share
      // one entry.
      classnames = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
      PnPRowIdArray deletedrowids = new PnPRowIdArray();

      PnPTable pnptable = Tables[PnPInformationSchema.PNPBASE];

      // build the distinct row ids collection.
      foreach(int rowid in rowids) {
        // Duplicate ids in the input collapse to a single entry here.
        if(!rowidsset.ContainsKey(rowid))
          rowidsset.Add(rowid,0);
      }

      // Handlers receive the deduplicated set before any row lookup or removal takes place.
      OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(
                                PnPDatabasePersistAction.Accepting,
                                rowidsset,this));

      // The keys are copied to an array because the loop below removes entries from rowidsset, and
      // changing a dictionary while enumerating it throws InvalidOperationException.
      int[] rowidarray = new int[rowidsset.Count];
      rowidsset.Keys.CopyTo(rowidarray,0);
      foreach(int rowid in rowidarray) {
        PnPRow pnprow = pnptable.Rows.FindCached(rowid);
        if(pnprow != null) {
          if(pnprow.RowState == DataRowState.Added ||
            pnprow.RowState == DataRowState.Modified) {
            // Unchanged rows stay in rowidsset but add no table names and are not marked for
            // processing.
            CollectTableNames(pnprow.ClassName,ref classnames);
            if(!rowidstoprocess.ContainsKey(rowid))
              rowidstoprocess.Add(rowid,0);
          }
          if(!rowidsset.ContainsKey(rowid))
            rowidsset.Add(rowid,0);
        }
        else {
          // An id with no cached row leaves the set here. CollectDeletedRowIds adds it back with
          // flag 1 only if it is in the deleted-row cache, so ids unknown to both are dropped.
          if(rowidsset.ContainsKey(rowid))
            rowidsset.Remove(rowid);
          deletedrowids.AddLast(rowid);
        }
      }
      CollectDeletedRowIds(deletedrowids,ref classnames,ref rowidsset,ref rowidstoprocess);
    }

    /// <summary>
    /// Walks from the class table up through BaseTable and stops at the first name already present.
    /// Names only enter through this walk, so a present name means its ancestors are already
    /// listed. An unknown class name gives a null table and adds nothing.
    /// </summary>
    internal void CollectTableNames(string classname,ref Dictionary<string,int> classnames) {
      PnPTable pnptab = Tables[classname];
      while(pnptab != null) {
        if(classnames.ContainsKey(pnptab.Name))
          break;
        classnames.Add(pnptab.Name,0);
        pnptab = pnptab.BaseTable;
      }
    }

    /// <summary>
    /// Handles ids that are not in the live table. Only ids found in m_deletedRows are used. For
    /// each one, its class name is resolved up the hierarchy so the right tables are saved, and the
    /// id is added with flag 1 to both sets even when no defined class is found.
    /// </summary>
    internal void CollectDeletedRowIds(PnPRowIdArray rowids, ref Dictionary<string,int> classnames, ref Dictionary<int,int> rowidsset, ref Dictionary<int,int> rowidssettoprocess) {
      // ensure the table data is loaded.
      DataTable baseacceptedrows = Tables[PnPInformationSchema.PNPBASE].AsDataTable();

      foreach(int rowid in rowids) {
        int prow_id = rowid;
        PnPTableRow prow = null;
        // get the cached delete row.
        if(m_deletedRows.TryGetValue(rowid,out prow)) {
          // The Original version is read because a deleted DataRow throws if its current version
          // is accessed.
          string classname = (string)prow[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME,DataRowVersion.Original];
          // now move up the class hierarchy till you find a class defined on the current
          // dictionary or it is missing from the current dictionary.
          while(!string.IsNullOrEmpty(classname)) {

            // A class still defined in the current dictionary ends the climb, and its whole table
            // chain is collected.
            if(Tables.Contains(classname)) {
              CollectTableNames(classname,ref classnames);
              break;
            }

            // The Deleted row-state filter matches only table definitions removed from the tables
            // metadata during this session. Their original BASETABLE value gives the next class to
            // try.
            DataRow[] trows = GetDataTable(PnPInformationSchema.TABLES).Select(
                         string.Format("{0}='{1}'",
                           PnPInformationSchema.TABLES_TABLE.TABLENAME,
                           classname),
                         null,
                         DataViewRowState.Deleted);
            // No deleted definition means the class cannot be resolved. The climb stops without
            // adding table names, but the id is still kept below.
            if(trows == null || trows.Length == 0)
              break;
            classname = (string)trows[0][PnPInformationSchema.TABLES_TABLE.BASETABLE,DataRowVersion.Original];
          }

          if(!rowidsset.ContainsKey(prow_id))
            rowidsset.Add(prow_id,1);
          if(!rowidssettoprocess.ContainsKey(prow_id))
            rowidssettoprocess.Add(prow_id,1);
        }
      }
    }

    /// <summary>
    /// Writes one class table's pending changes for the selected ids, then recurses into its
    /// derived tables. A null classnames means every table is saved. With one id, a one-row copy is
    /// built and given that row's state. With more ids, the full change set is taken and rows
    /// outside the set are rolled back in the copy. On the principal base table, revisions are
    /// bumped and tombstones are added or removed.
    /// </summary>
    internal void SaveDataTable(PnPTable pnptab, Dictionary<int,int> rowidset, Dictionary<string,int> classnames) {
      if(!m_dbCache.HasEngine)
        return;

      if(classnames != null && !classnames.ContainsKey(pnptab.Name))
        return;

      bool isprincipalbase = pnptab.IsPrincipalBase;

      PnPRowIdArray modifiedrows = null;
      DataTable changes = null;
      bool changestosaveflag = false;

      if(rowidset.Count == 1) { // Save only one row.
        DataTable dt = pnptab.AsDataTable();
        // Clone copies only the schema, so the copy starts empty and the adapter sees at most this
        // one row.
        changes = dt.Clone();
        foreach(KeyValuePair<int,int> pair in rowidset) {
          DataRow copyrow = null;
          DataRow row = dt.Rows.Find(pair.Key);
          DataRowState rowstate = DataRowState.Unchanged;
          if(row != null) {
            rowstate = row.RowState;
            copyrow = changes.NewRow();
            // The values are copied into a detached row, and its RowState is rebuilt below.
            copyrow.ItemArray = row.ItemArray;
          }
          else if(IsRowDeleted(pair.Key)) { // add deleted rows.
            rowstate = DataRowState.Deleted;
            copyrow = changes.NewRow();
            copyrow[PnPID] = pair.Key;
            if(isprincipalbase) {
              // add guid and class name for tombstones.
              PnPTableRow deletedrow = GetDeletedRow(pair.Key);
              if(deletedrow != null) {
                copyrow[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID] = deletedrow[PnPInformationSchema.PNPBASE_TABLE.PNPGUID,DataRowVersion.Original];
                copyrow[PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME] = deletedrow[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME,DataRowVersion.Original];
                copyrow[PnPInformationSchema.PNPBASE_TABLE.REVISION] = deletedrow[PnPInformationSchema.PNPBASE_TABLE.REVISION,DataRowVersion.Original];
              }
            }
          }
          if(copyrow != null) {
            changes.Rows.Add(copyrow);
            // Rows.Add marks the copy Added. For any other source state, AcceptChanges makes it
            // Unchanged, and Delete or SetModified then gives it the source's exact state. An
            // Unchanged source therefore stays Unchanged and produces no command.
            if(rowstate != DataRowState.Added) {
              // note that in this way we can update only one row.... changes to be
              // saved will be only on this row. This way is much faster than calling
              // changes = dt.GetChanges() having loads of rows to deal with.
              copyrow.AcceptChanges();
              if(rowstate == DataRowState.Deleted)
                copyrow.Delete();
              else if(rowstate == DataRowState.Modified)
                copyrow.SetModified();
              if(isprincipalbase) {
                // we will increment the rev # for modified rows.
                if(modifiedrows == null)
                  modifiedrows = new PnPRowIdArray();
                modifiedrows.AddLast(pair.Key);
              }
            }
          }
        }
        // The copy already holds only the wanted row, so the filtering pass below is skipped.
        changestosaveflag = true;
      }
      else {
        // GetChanges returns a copy of all Added, Modified and Deleted rows, or null when there
        // are none, which skips all writing for this table.
        changes = pnptab.AsDataTable().GetChanges();
      }

      DataTable tombstonetable = GetDataTable(PnPInformationSchema.TOMBSTONE);
      bool tombstonesadded = false;

      if(changes != null) {

        if(!changestosaveflag && rowidset != null) {
          // Select with no arguments leaves out deleted rows. Those are handled in a second pass
          // using their Original id, since their current version cannot be read.
          DataRow[] changedrows = changes.Select();

          foreach(DataRow changedrow in changedrows) {
            int pnpid = System.Convert.ToInt32(changedrow[PnPID]);
            if(!rowidset.ContainsKey(pnpid)) {
              // Rejecting in the copy undoes an Added row or restores a Modified one to Unchanged,
              // so the adapter skips it. The in-memory table keeps its pending change.
              changedrow.RejectChanges();
            }
            else {
              if(isprincipalbase) {
                // we will increment the rev # for modified rows.
                if(changedrow.RowState == DataRowState.Modified) {
                  if(modifiedrows == null)
                    modifiedrows = new PnPRowIdArray();
                  modifiedrows.AddLast(pnpid);
                }
              }
            }
          }
          changedrows = changes.Select(String.Empty,String.Empty,DataViewRowState.Deleted);
          foreach(DataRow changedrow in changedrows) {
            int original_pnpid = System.Convert.ToInt32(changedrow[PnPID,DataRowVersion.Original]);
            if(!rowidset.ContainsKey(original_pnpid)) {
              changedrow.RejectChanges();
            }
            else {
              if(modifiedrows == null)
                modifiedrows = new PnPRowIdArray();
              // Deleted ids are collected as well, so their stored revision can be checked below.
              modifiedrows.AddLast(original_pnpid);
            }
          }
        }

        if(isprincipalbase) { // increment the revision number.

          // collect the revision numbers for the modified rows into an array.
          Dictionary<int,short> rowrevs = new Dictionary<int,short>();
          if(modifiedrows != null)
            CollectRowRevisions(modifiedrows,rowrevs);

          // changes.Rows includes deleted rows, so modified, deleted and added rows are all
          // handled in this one loop.
          foreach(DataRow changedrow in changes.Rows) {
            if(changedrow.RowState == DataRowState.Modified) {
              int rowid_modified                  = System.Convert.ToInt32 (changedrow[PnPID]);
              short modified_rev                  = System.Convert.ToInt16 (changedrow[PnPInformationSchema.PNPBASE_TABLE.REVISION]);
              // verify revision in db - we may have overlapping
              // transactions and the small timestamp will trigger
              // a false positive check for conflicts.
              short orig_rev = 0;
              // make sure it is not an overlapping transaction.
              if(rowrevs.TryGetValue(rowid_modified,out orig_rev)) {
                // The new revision is one more than the larger of the stored and in-memory values.
                // For example, stored 7 and in-memory 5 gives 8, and in-memory 9 with stored 7
                // gives 10.
                if(orig_rev > modified_rev)
                  modified_rev = orig_rev;
              }
              else {
                // this row has been accepted - so revno actually starts at 0.
                rowidset[rowid_modified] = 1;
              }  
                
              // The revision wraps from Int16.MaxValue (32767) to 0 instead of overflowing.
              if(modified_rev == Int16.MaxValue)
                modified_rev = 0;
              else
                modified_rev = (short)(modified_rev+1);

              changedrow[PnPInformationSchema.PNPBASE_TABLE.REVISION]  = modified_rev;

              // make sure the table in the dataset as well.
              PnPTableRow pnptrow = (PnPTableRow)(pnptab.Rows.Find(Convert.ToInt32(changedrow[PnPID])));
              if(pnptrow != null) {
                pnptrow.RevisionNumber  = modified_rev;
              }
            }

            else if (changedrow.RowState == DataRowState.Deleted) {

              int original_pnpid = System.Convert.ToInt32 (changedrow[PnPID,DataRowVersion.Original]);
              short orig_rev = 0;
              // A deleted id with no stored revision is flagged 2 in rowidset.
              if(!rowrevs.TryGetValue(original_pnpid,out orig_rev))
                rowidset[original_pnpid] = 2;


              if(CreatingTombstones) {
                // insert a new tombstone.
                string cn = (string)changedrow[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME,DataRowVersion.Original];
                // Tombstones are only written when tombstone creation is on and this class is
                // tracked. They record the original guid and class name with a UTC tick timestamp.
                if(TrackingTableTombstone(cn)) {
                  DataRow tsrow = tombstonetable.NewRow();
                  tsrow[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID] = changedrow[PnPInformationSchema.PNPBASE_TABLE.PNPGUID,DataRowVersion.Original];
                  tsrow[PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME] = cn;
                  tsrow[PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP] = DateTime.UtcNow.Ticks;
                  tombstonetable.Rows.Add(tsrow);
                  tombstonesadded = true;
                }
              }
            }

            // Delete any timestamp entry for an added row.
            else if (changedrow.RowState == DataRowState.Added && CreatingTombstones) {
              string cn =  (string)changedrow[PnPInformationSchema.PNPBASE_TABLE.CLASSNAME];
              if(TrackingTableTombstone(cn)) {
                Guid guid = (Guid)changedrow[PnPInformationSchema.PNPBASE_TABLE.PNPGUID];
                // A re-added object must not keep an old tombstone with the same guid. A
                // successful delete means the tombstone table has changes to write.
                if(DeleteTombstoneRow(tombstonetable,guid))
                  tombstonesadded = true;
              }
            }
          }
        }
        DataTable dt = pnptab.AsDataTable();
        // Derived tables pass their base table's schema to CreatePhysicalTable, while the
        // principal base passes none.
        DataTable basedt = pnptab.IsPrincipalBase ? null : pnptab.BaseTable.AsDataTable();
        // The physical table is created lazily. Indexes are built only when creation reports
        // success, but the flag is set either way, so creation is not tried again.
        if(!pnptab.PhysicalTableExists) {
          if(CreatePhysicalTable(pnptab.Name,dt,basedt,true)) {
            CreateTableIndexes(pnptab);
          }
          pnptab.PhysicalTableExists = true;
        }
        PnPPersistentCacheDataAdapter adapter = m_dbCache.GetAdapter(dt);

        // With a unique index, deletes, then updates, then inserts are written in separate
        // batches. This lets a removed or changed row free a unique value before an inserted row
        // takes it.
        if(pnptab.HasUniqueIndex()) {
          DataTable deletedrows = changes.GetChanges(DataRowState.Deleted);
          if(deletedrows != null) {
            adapter.UpdateTable(deletedrows);
          }
          DataTable modifiedtablerows = changes.GetChanges(DataRowState.Modified);
          if(modifiedtablerows != null) {
            adapter.UpdateTable(modifiedtablerows);
          }
          DataTable addedrows = changes.GetChanges(DataRowState.Added);
          if(addedrows != null) {
            adapter.UpdateTable(addedrows);
          }
        }
        else {
          adapter.UpdateTable(changes);
        }
        // Only the copy is disposed. The in-memory table keeps its pending state until
        // AcceptDataTableChanges commits it.
        changes.Dispose();

        // save the tombstones.
        if(tombstonesadded) {
          adapter = m_dbCache.GetAdapter(tombstonetable);
          adapter.UpdateTable(tombstonetable);
          // The tombstone rows are cleared once written, so the next save does not send them
          // again.
          tombstonetable.Rows.Clear();
        }
        if(pnptab.WasLastSyncDateTimeChanged) {
          pnptab.LastSyncDateTime = DateTime.UtcNow;
          pnptab.WasLastSyncDateTimeChanged = false;
        }
      }
      // Each recursive call checks classnames again and returns early for tables not selected.
      foreach(string classname in pnptab.DerivedTables) {
        PnPTable pnptd = Tables[classname];
        if(classnames == null || classnames.ContainsKey(classname))
          SaveDataTable(pnptd,rowidset,classnames);
      }
    }

    /// <summary>
    /// Splits the ids into batches of PnPPersistentCache.BatchSize for revision queries. For
    /// example, 1200 ids with a batch size of 500 give batches of 500, 500 and 200. The final call
    /// sends the remainder, and an empty remainder is ignored by the batch method.
    /// </summary>
    internal void CollectRowRevisions(PnPRowIdArray rowids, Dictionary<int,short> revs) {
      if(rowids != null) {
        PnPRowIdArray querychunk = new PnPRowIdArray();
        int count = 0;
        foreach(int rowid in rowids) {
          querychunk.AddLast(rowid);
          ++count;
          if(count == PnPPersistentCache.BatchSize) {
            CollectRowRevisionsBatch(querychunk,revs);
            count = 0;
            querychunk.Clear();
          }
        }
        CollectRowRevisionsBatch(querychunk,revs);
      }
    }

    internal void CollectRowRevisionsBatch(PnPRowIdArray rowids, Dictionary<int,short> revs) {
      if(rowids == null || rowids.Count == 0)
        return;

      // Column 0 is read as the row id and column 1 as its revision. A repeated id keeps the last
      // value read, and a null reader adds nothing.
      using(IDataReader reader = m_dbCache.SelectRevisions(rowids)) {
        while(reader != null && reader.Read()) {
            int rowid = Convert.ToInt32(reader[0]);
            short rev = Convert.ToInt16(reader[1]);
            revs[rowid] = rev;
        }
        if(reader != null)
          reader.Close();
      }
    }

    /// <summary>
    /// Commits in memory the selected rows of this table and of its derived tables, after
    /// SaveDataTable has written them. A null rowidset does nothing, and classnames limits which
    /// tables are touched, as in SaveDataTable.
    /// </summary>
    internal void AcceptDataTableChanges(PnPTable pnptab,Dictionary<int,int> rowidset, Dictionary<string,int> classnames) {
      if(rowidset == null)
        return;

      if(classnames != null && !classnames.ContainsKey(pnptab.Name))
        return;

      pnptab.AsDataTable();

      foreach(int rowid in rowidset.Keys) {
        PnPTableRow pnprow = (PnPTableRow)pnptab.Rows.FindCached(rowid);
        if(pnprow != null) {
          pnprow.AcceptDataRowChanges();
        }
        else {
          // For an id not in the live table, the cached deleted row is accepted only while it is
          // still Deleted. In ADO.NET that removes it from its table for good.
          PnPTableRow pnprowdel = GetDeletedRow(rowid);
          if(pnprowdel != null && pnprowdel.RowState == DataRowState.Deleted) {
            pnprowdel.AcceptChanges();
          }
        }
      }

      foreach(string classname in pnptab.DerivedTables) {
        PnPTable pnptd = Tables[classname];
        AcceptDataTableChanges(pnptd,rowidset,classnames);
      }

    }

    /// <summary>
    /// Restores deleted rows for the given ids. Each row returned by UndeleteRow is re-added to its
    /// whole table chain and accepted as Unchanged, and row constraint handlers are then run with
    /// an Add action.
    /// </summary>
    internal void RejectDeletedTableRows(Dictionary<int,int> rowidset) {
      foreach(int rowid in rowidset.Keys) {
        PnPTableRow pnprow = UndeleteRow(rowid);
        if(pnprow != null) {
          RejectDeletedTableRow(pnprow);
          pnprow.AcceptChanges();
        }

        // check row level constraints
        if(pnprow != null) {
          try {
            PnPRowConstraintsCheckEventArgs args = new PnPRowConstraintsCheckEventArgs(pnprow,PnPRowAction.Add);
            this.OnRowConstraintsCheck(args);
          }
          catch(Exception ) {
          }
        }

      }
    }

    /// <summary>
    /// Recurses to the base row first, so each base table holds the row before the derived level is
    /// added. Each level raises its own new-row event.
    /// </summary>
    internal void RejectDeletedTableRow(PnPTableRow pnprow) {
      PnPTableRow pnprowbase = pnprow.GetBaseRow();
      if(pnprowbase != null)
        RejectDeletedTableRow(pnprowbase);

      PnPTable pnptab = pnprow.Table;
      pnptab.Rows.AddItem(pnprow);
      pnptab.OnTableNewRow(new PnPTableNewRowEventArgs(pnprow));
    }

    /// <summary>
    /// Writes one relationship type's changes for the selected rows. Ids of kept new or modified
    /// relationships are stored in relidset with 0, and ids of kept deletions with 1. Every id in
    /// delrelids is marked 1, including any it held on entry.
    /// </summary>
    internal void SaveRelationships(PnPRelationshipType rtype,Dictionary<int,int> rowidset, Dictionary<int,int> relidset, ref PnPRowIdArray delrelids) {
      if(!m_dbCache.HasEngine)
        return;

      DataTable rts = rtype.AsDataTable();
      DataTable changes = rts.GetChanges();
      DataTable tombstonetable = GetDataTable(PnPInformationSchema.TOMBSTONE);
      bool tombstonesadded = false;

      if(changes != null) {
        if(rowidset != null) {

          // new rows.
          DataRow[] changedrows = null;
          changedrows = changes.Select();

          PnPRowIdArray actualnewrelids = new PnPRowIdArray();
          CollectNewModifiedRelationships(rtype,changedrows,rowidset,ref actualnewrelids);
          foreach(int actualnewrelid in actualnewrelids) {
            relidset[actualnewrelid] = 0;
          }

          // deleted rows
          changedrows = changes.Select(String.Empty,String.Empty,DataViewRowState.Deleted);
          CollectDeletedRelationships(rtype,changedrows,rowidset,ref delrelids);
          foreach(int delrelid in delrelids) {
            relidset[delrelid] = 1;
          }

        }

        // Calling GetChanges again on the filtered copy drops the rows rejected above, and returns
        // null when none remain, which skips the write.
        DataTable myrels = changes;
        changes = myrels.GetChanges();
        myrels.Dispose();
      }

      // find the relationship that are affected, and have been compared.
      if(changes != null) {
        // There is no existence flag here, so CreatePhysicalTable is called on every save that has
        // changes. Indexes are built only when it returns true.
        if(CreatePhysicalTable(rtype.Name,rts,null,false)) {
          CreateRelationshipIndexes(rtype);
        }
        foreach(DataRow row in changes.Rows) {
          if(row.RowState == DataRowState.Modified) {
            // A modified relationship gets the same UTC tick value in the copy being written and
            // in the in-memory relationship object.
            long ticks = DateTime.UtcNow.Ticks;
            // make sure the timestamp in the cached datatable is also in-sync.
            row[PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP] = ticks;
            // make sure the relationship in the dataset is the same
            PnPRelationship rel = rtype.Relationships.Find(Convert.ToInt32(row[PnPID]));
            if(rel != null)
              rel.Timestamp = ticks;
          } else if(row.RowState == DataRowState.Deleted) {
            if(CreatingTombstones && TrackingTableTombstone(rtype.Name)) {
              DataRow trow = tombstonetable.NewRow();
              trow[PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID] = row[PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID,DataRowVersion.Original];
              trow[PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME] = rtype.Name;
              trow[PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP] = DateTime.UtcNow.Ticks;
              tombstonetable.Rows.Add(trow);
              tombstonesadded = true;
            }
          }
          // Delete any timestamp entry for an added row.
          else if(row.RowState == DataRowState.Added && CreatingTombstones && TrackingTableTombstone(rtype.Name)) {
            Guid guid = PnPHelpers.GetGuid(row[PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID]);
            if(DeleteTombstoneRow(tombstonetable,guid))
              tombstonesadded = true;
          }
        } // for loop ends.
        m_dbCache.GetAdapter(rtype.AsDataTable()).UpdateTable(changes);
        changes.Dispose();

        // save the tombstones.
        if(tombstonesadded) {
          m_dbCache.GetAdapter(tombstonetable).UpdateTable(tombstonetable);
          tombstonetable.Rows.Clear();
        }

        if(rtype.WasLastSyncDateTimeChanged) {
          rtype.LastSyncDateTime = DateTime.UtcNow;
          rtype.WasLastSyncDateTimeChanged = false;
        }
      }
    }

    /// <summary>
    /// Keeps a changed relationship only if at least one role row id is in rowidset and no role
    /// points to an Added principal row outside the set. For example, with roles 10 and 20 and the
    /// set {10}, the row is kept if row 20 is unchanged and rejected if 20 was newly added. It is
    /// also rejected if neither id is in the set.
    /// </summary>
    internal void CollectNewModifiedRelationships(PnPRelationshipType rtype, DataRow[] rows, Dictionary<int,int> rowidset, ref PnPRowIdArray relids) {
      PnPTable pnptb = PrincipalBaseTable;
      foreach(DataRow row in rows) {
        bool commonremove = false;
        bool therolerowmodified = false;
        foreach(PnPRoleType roletype in rtype.RoleTypes) {
          int rowid = Convert.ToInt32(row[roletype.Name]);
          if(!rowidset.ContainsKey(rowid)) {
            PnPRow pnprow = pnptb.Rows.FindCached(rowid);
            if(pnprow != null && pnprow.RowState == DataRowState.Added) {
              commonremove = true;
              break;
            }
          }
          else {
            therolerowmodified = true;
          }
        }

        if(!commonremove && !therolerowmodified) {
          commonremove = true;
        }
        if(commonremove) {
          // The rejection applies to the copy passed in, not to the live relationship table.
          row.RejectChanges();
        }
        else {
          if(relids != null) {
            int relid = Convert.ToInt32(row[PnPID]);
            relids.AddLast(relid);
          }
        }
      }
    }

    /// <summary>
    /// Keeps a deleted relationship only when one of its role row ids, read from the Original
    /// version, is in rowidset.
    /// </summary>
    internal void CollectDeletedRelationships(PnPRelationshipType rtype, DataRow[] rows, Dictionary<int,int> rowidset, ref PnPRowIdArray relids) {
      foreach(DataRow row in rows) {
        // if none of the related rowids have been affected in this save operation, then reject it.
        bool ignore = true;
        foreach(PnPRoleType roletype in rtype.RoleTypes) {
          if(rowidset.ContainsKey(Convert.ToInt32(row[roletype.Name,DataRowVersion.Original]))) {
            ignore = false;
            break;
          }
        }
        if(ignore) {
          row.RejectChanges();
          continue;
        }

        if(relids != null) {
          int relid = Convert.ToInt32(row[PnPID, DataRowVersion.Original]);
          relids.AddLast(relid);
        }
      }
    }

    /// <summary>
    /// Decides by relidset, which SaveRelationships filled, and uses rowidset only as a guard.
    /// Deleted rows are matched by their Original id because their current values cannot be read.
    /// </summary>
    internal void AcceptRelationshipsChanges(PnPRelationshipType rtype,Dictionary<int,int> rowidset,Dictionary<int,int> relidset) {
      if(rowidset == null)
        return;

      DataTable reldt = rtype.AsDataTable();

      if(rowidset.Count > 0) {

        DataRow[] rows = reldt.Select();
        AcceptRelationships(rtype,rows,rowidset,relidset,DataRowVersion.Current);

        rows = reldt.Select(String.Empty,String.Empty,DataViewRowState.Deleted);
        AcceptRelationships(rtype,rows,rowidset,relidset,DataRowVersion.Original);
      }
    }

    /// <summary>
    /// Applies RejectRelationships to live rows and then to deleted rows, reading role ids from the
    /// Current and Original versions respectively.
    /// </summary>
    internal void RejectRelationshipsChanges(PnPRelationshipType rtype, Dictionary<int,int> rowidset) {
      if(rowidset == null)
        return;

      DataTable reldt = rtype.AsDataTable();
      if(rowidset.Count > 0) {
        DataRow[] rows = reldt.Select();
        RejectRelationships(rtype,rows,rowidset,DataRowVersion.Current);

        rows = reldt.Select(String.Empty,String.Empty,DataViewRowState.Deleted);
        RejectRelationships(rtype,rows,rowidset,DataRowVersion.Original);
      }
    }

    internal void AcceptRelationships(PnPRelationshipType rtype, DataRow[] rows, Dictionary<int,int> rowidset, Dictionary<int,int> relidset, DataRowVersion ver) {
      foreach(DataRow row in rows) {
        int relid = Convert.ToInt32(row[PnPID,ver]);
        if(relidset.ContainsKey(relid)) {
          row.AcceptChanges();
        }
      }
    }

    /// <summary>
    /// Rolls back relationships that touch any row in rowidset. An added one loses its role index
    /// entries and its relationship object, and its row is removed. A deleted one is restored,
    /// wrapped again as a PnPMemoryRelationship and taken off the deleted-relationship list.
    /// Modified rows are not changed by this method.
    /// </summary>
    internal void RejectRelationships(PnPRelationshipType rtype, DataRow[] rows, Dictionary<int,int> rowidset, DataRowVersion ver) {
      PnPTable basetable = Tables[PnPBase];
      foreach(DataRow row in rows) {
        // check if any of the related rows are modified - if yes reject the relationship.
        bool toreject = false;
        foreach(PnPRoleType roletype in rtype.RoleTypes) {
          int rowid = Convert.ToInt32(row[roletype.Name,ver]);
          if(rowidset.ContainsKey(rowid)) {
            toreject = true;
            break;
          }
        }
        if(toreject) {
          PnPRelationship pnprel;
          DataRowState state = row.RowState;
          // The id is read before RejectChanges runs, because rejecting changes the row's state
          // and which versions can be read.
          int relationid = Convert.ToInt32(row[PnPID, ver]);
          if(state == DataRowState.Added) {
            // Remove the association with any row if the relationship is newly added.
            foreach(PnPRoleType roletype in rtype.RoleTypes) {
              int rowid = Convert.ToInt32(row[roletype.Name,ver]);
              roletype.RemoveRowIdRelEntry(rowid,relationid);
            }
            pnprel = rtype.Relationships.Find(relationid);
            if(pnprel != null)
              rtype.Relationships.RemoveItem(pnprel,relationid);
            row.RejectChanges();
          }
          if(state == DataRowState.Deleted) {
            foreach(PnPRoleType roletype in rtype.RoleTypes) {
              int rowid = Convert.ToInt32(row[roletype.Name,ver]);
              basetable.Rows.Find(rowid);
            }
            row.RejectChanges();
            // Add back the relationship when its deletion is rejected.
            rtype.Relationships.AddItem(new PnPMemoryRelationship(rtype,row,relationid));
            RemoveDeletedRelationship(relationid);
          }
        }
      }
    }



    /// <summary>
    /// Filters the row-relations change set down to relation ids in relidsset and writes the rest
    /// through the adapter. It returns whether any entry was kept, or true when there is no engine.
    /// </summary>
    internal bool SaveRowRelationChanges(Dictionary<int,int> rowidsset, Dictionary<int,int> relidsset) {
      if(!m_dbCache.HasEngine)
        return true;

      bool rrtablewassaved = false;
      // Reject changes for those relations that don't need saving.
      DataTable rowrelationstable = GetRowRelationsTable();
      DataTable changes = rowrelationstable.GetChanges();
      if(changes != null) {
        foreach(DataRow refrow in changes.Select()) {
          int relid = Convert.ToInt32(refrow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID]);
          if(!relidsset.ContainsKey(relid))
            refrow.RejectChanges();
          else
            rrtablewassaved = true;
        }
        foreach(DataRow refrow in changes.Select(null,null,DataViewRowState.Deleted)) {
          int relid = Convert.ToInt32(refrow[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID,DataRowVersion.Original]);
          if(!relidsset.ContainsKey(relid))
            refrow.RejectChanges();
          else
            rrtablewassaved = true;
        }
        m_dbCache.GetAdapter(rowrelationstable).UpdateTable(changes);
        changes.Dispose();
      }
      return rrtablewassaved;
    }

    /// <summary>
    /// Accepts row-relation entries whose relation id was saved. Deleted entries are also cleared
    /// from the row's relation index, with the row id read first because the row is detached once
    /// accepted.
    /// </summary>
    internal void AcceptRowRelationChanges(Dictionary<int,int> rowidset, Dictionary<int,int> relidset) {
      if(rowidset == null || rowidset.Count == 0)
        return;

      DataTable rowrelationstable = GetRowRelationsTable();
      foreach(DataRow rref in rowrelationstable.Select()) {
        int relid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID]);
        if(relidset.ContainsKey(relid))
          rref.AcceptChanges();
      }

      foreach(DataRow rref in rowrelationstable.Select(null,null,DataViewRowState.Deleted)) {
        int relid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID,DataRowVersion.Original]);
        if(relidset.ContainsKey(relid)) {
          int rowid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID,DataRowVersion.Original]);
          rref.AcceptChanges();
          ClearRowRelationEntry(rowid,relid);
        }
      }
    }

    /// <summary>
    /// Works in two passes per state. It first collects the relation ids of entries whose row is in
    /// the set, then rolls back every entry with those relation ids, so both ends of a relationship
    /// are reverted. For example, if relation 7 links rows 10 and 20 and the set is {10}, both
    /// entries for relation 7 are rejected.
    /// </summary>
    internal void RejectRowRelationChanges(Dictionary<int,int> rowidset) {
      if(rowidset == null || rowidset.Count == 0)
        return;

      DataTable rowrelationstable = GetRowRelationsTable();
      Dictionary<int,int> relidset = new Dictionary<int,int>();
      DataRow[] rows = rowrelationstable.Select(null,null,DataViewRowState.Added);
      foreach(DataRow rref in rows)  {
        int rowid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID]);
        if(rowidset.ContainsKey(rowid))
          relidset[Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID])] = 0;
      }

      // The array was taken before any rejection, so entries removed by RejectChanges are still
      // visited, and their values are read before the call.
      foreach(DataRow rref in rows)  {
        int rowid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID]);
        int relid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID]);
        if(relidset.ContainsKey(relid)) {

          rref.RejectChanges();
          ClearRowRelationEntry(rowid,relid);
        }
      }
      // The set is cleared so it can be reused for the deleted entries.
      relidset.Clear();

      rows = rowrelationstable.Select(null,null,DataViewRowState.Deleted);
      foreach(DataRow rref in rows)  {
        int rowid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID,DataRowVersion.Original]);
        if(rowidset.ContainsKey(rowid))
          relidset[Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID,DataRowVersion.Original])] = 0;
      }
      
      foreach(DataRow rref in rows)  {
        int rowid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.ROWID,DataRowVersion.Original]);
        int relid = Convert.ToInt32(rref[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONID,DataRowVersion.Original]);

        if(rowidset.ContainsKey(rowid) || relidset.ContainsKey(relid)) {
          // give second chance reject to accepted relationship - this happens when it was accepted, but still we need to save the relationship table.
          string reltypename = Convert.ToString(rref[PnPInformationSchema.ROWRELATIONS_TABLE.RELATIONSHIPTYPENAME,DataRowVersion.Original]);
          // A deleted entry is restored only if its relationship still exists in its type. It is
          // then registered again against the row through AddRowRelation.
          if(RelationshipTypes[reltypename].Relationships.Find(relid) != null) {
            rref.RejectChanges();
            AddRowRelation(rowid,rref);
          }
        }
      }
    }
    #endregion

    #region PnPDatabase public methods

    /// <summary>
    /// Rejects the changes.
    /// </summary>
    public void RejectChanges() {
      // Passing null rolls back every changed row id in the database.
      RejectChanges(null);
    }

    /// <summary>
    /// Rejects the changes.
    /// </summary>
    /// <param name="rowids">The Row Ids</param>
    public void RejectChanges(PnPRowIdArray rowids) {
      if(m_dataSet == null)
        return;

      this.EndEdits();

      if(rowids == null) {
        rowids = GetChangedRowIds();
      }

      Dictionary<int,int> rowidsset = null;
      // An empty id list returns before any event is raised.
      if(rowids.Count == 0)
        return;
      rowidsset = new Dictionary<int,int>();
      foreach(int rowid in rowids) {
        if(!rowidsset.ContainsKey(rowid))
          rowidsset.Add(rowid,0);
      }

      OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(
                                PnPDatabasePersistAction.Rejecting,rowidsset,this));

      try {
        // reject extension table changes first.
        foreach(PnPTable pnptab in this.Tables)
          pnptab.RejectExtensionTableChanges(rowids);

        // Constraints are turned off while rows, relationships and row relations are restored step
        // by step. They are turned back on after success and also in the catch block.
        m_dataSet.EnforceConstraints = false;

        // Added rows are removed and modified rows restored here. Deleted rows are brought back in
        // the next step.
        foreach (int rowid in rowids)
        {
          RejectRowChanges(rowid);
        }

        RejectDeletedTableRows(rowidsset);

        foreach(PnPRelationshipType rtype in RelationshipTypes) {
          RejectRelationshipsChanges(rtype,rowidsset);
        }

        RejectRowRelationChanges(rowidsset);

        AcceptChanges(rowids);

        m_dataSet.EnforceConstraints = true;

        // The Rejected event is raised only after all the steps above have finished without an
        // exception.
        OnDatabasePersistAction(new PnPDatabasePersistActionEventArgs(
                                  PnPDatabasePersistAction.Rejected,rowidsset,this));
      }
      catch(Exception ex) {
        m_dataSet.EnforceConstraints = true;
        // Any failure is wrapped as FailedToRejectChanged, after constraints have been turned back
        // on.
        throw PnPException.Create(PnPCompletionStatus.FailedToRejectChanged, ex);
      }
    }

    /// <summary>
    /// Rolls back one cached row. An Added row is deleted, which in ADO.NET removes it outright. A
    /// Modified row gets its original values back, with row-changing and row-changed events raised
    /// around the rejection and constraint handlers run between them. Unchanged or uncached rows
    /// are left alone.
    /// </summary>
    internal void RejectRowChanges(int rowid) {
      PnPTableRow pnprow = GetCachedRow(rowid);
      if (pnprow == null)
        return;

      DataRowState state = pnprow.RowState;
      if (state == DataRowState.Unchanged)
        return;

      if(state == DataRowState.Added) {
        pnprow.Delete();
      }
      if(state == DataRowState.Modified) {
        PnPTable pnptab = pnprow.Table;
        pnptab.OnRowChanging(new PnPRowChangeEventArgs(PnPRowAction.Change,pnprow,pnptab.Name,pnprow.RowId));
        pnprow.RejectChanges();

        // Element reassignment is occuring during add row change, which is causing corruption
        // To fix this, we call the constraint checking event to validate that all rows are ok and
        // will not need the rejection to be rolled back.  As the row has already been changed in
        // the cache, the cache will reject the update, and cause havoc for us.
        try
        {
            PnPRowConstraintsCheckEventArgs args = new PnPRowConstraintsCheckEventArgs(pnprow, PnPRowAction.Change);
            this.OnRowConstraintsCheck(args);
        }
        catch (Exception)
        {

        }

        pnptab.OnRowChanged(new PnPRowChangeEventArgs(PnPRowAction.Change,pnprow,pnprow.Table.Name,pnprow.RowId));
      }
    }

    /// <summary>
    /// Rejects any changes to the attribute definitions.
    /// </summary>
    public void RejectAttributeChanges() {
      try {
        // Both attribute tables are rolled back inside one try block, so a failure in either is
        // reported as FailedToRejectChanged.
        GetDataTable(PnPInformationSchema.COLUMNATTRIBUTES).RejectChanges();
        GetDataTable(PnPInformationSchema.TABLEATTRIBUTES).RejectChanges();
      }
      catch(Exception ex) {
        throw PnPException.Create(PnPCompletionStatus.FailedToRejectChanged, ex);
      }
    }

    /// <summary>
    /// Determines if the database has any changes.
    /// </summary>
    /// <returns>True, if changes exist, false otherwise.</returns>
    public bool HasChanges() {
      if(m_dataSet == null)
        return false;
      // DataSet.HasChanges reports any Added, Modified or Deleted row in any table, whatever its
      // row id.
      return m_dataSet.HasChanges();
    }

    #endregion
  }
}
