/*
 * Evaluates and writes rule variables against one plant data row. A variable can be a column of
 * the row itself, a column of related rows, a project or drawing property, or an object property
 * answered by project event handlers; column values are written back to the row. Table and
 * Database are derived lazily from Row, so a context built on a row needs nothing else, while
 * ValidateTable can switch Table to a named table. GetVariableValue does not throw for
 * unresolvable values: it reports them through OnGetVariableValueFailed with a status and returns
 * DBNull.Value. Rules such as PnPPropertyAcquisitionRule call ValidateTable, then validate their
 * operator and target against this context, then read and write through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataLinks;

namespace Autodesk.ProcessPower.ProjectManager
{
    public class PnPProjectExecutionContext : PnPExecuteContext
    {
        /// <summary>
        /// One shared instance with no row, table, database or project. Every caller of
        /// DefaultContext gets the same object, so values set on it are seen by all of them.
        /// </summary>
        private static PnPProjectExecutionContext s_ctx = new PnPProjectExecutionContext();
        private PnPRow m_row = null;
        private PnPTable m_table = null;
        private PnPDatabase m_db = null;
        private Project m_project = null;
        /// <summary>
        /// Holds the names of columns being written by SetVariableValue. A name is pushed before
        /// the row edit starts and popped after it ends, so it is on top of the stack for the whole
        /// edit; nested writes stack up in order.
        /// </summary>
        private Stack<string> m_modifiedcols = new Stack<string>();

        public static PnPProjectExecutionContext DefaultContext
        {
            get
            {
                return s_ctx;
            }
        }

        public PnPProjectExecutionContext()
        {
            m_row = null;
            m_table = null;
            m_db = null;
        }

        /// <summary>
        /// The project stays null here; ProjectObject must be set before object, project or drawing
        /// properties are resolved, since all three go through it.
        /// </summary>
        public PnPProjectExecutionContext(PnPRow row)
        {
            m_row = row;
            m_table = null;
            m_db = null;
        }

        public Project ProjectObject
        {
            get
            {
                return m_project;
            }
            set
            {
                m_project = value;
            }
        }

        public PnPRow Row 
        {
            get
            {
                return m_row;
            }
            set
            {
                m_row = value;
            }
        }

        public PnPTable Table
        {
            get
            {
                // Cached on first read from the row. Setting Row afterwards does not refresh a
                // table that is already cached.
                if (m_table == null && Row != null)
                {
                    m_table = Row.Table;
                }
                return m_table;
            }
            set
            {
                m_table = value;
            }
        }

        public PnPDatabase Database
        {
            get
            {
                // Cached on first read from Table, which may itself come from Row. A cached
                // database is not refreshed when Row or Table change later.
                if (m_db == null && Table != null)
                {
                    m_db = Table.Database;
                }
                return m_db;
            }
            set
            {
                m_db = value;
            }
        }

        public Stack<string> ModifiedColumns
        {
            get
            {
                return m_modifiedcols;
            }
        }

        public override object GetVariableValue(PnPVariable prop)
        {
            // Uses exact type checks, so a subclass of PnPTableColumn does not match this branch.
            // A null cell returns DBNull.Value and raises no failure event.
            if (prop.GetType() == typeof(PnPTableColumn))
            {
                PnPTableColumn col = (PnPTableColumn)prop;

                if (m_row.IsNull(col.ColumnName))
                {
                    return DBNull.Value;
                }
                else
                {
                    return m_row[col.ColumnName];
                }
            }

            if (prop.GetType() == typeof(PnPAnyRelatedTableColumn))
            {
                PnPAnyRelatedTableColumn lp = (PnPAnyRelatedTableColumn)prop;

                // Every relationship touching the current row is scanned, and the row at the other
                // end of each one is the candidate.
                PnPRelationship[] allrels = Database.SelectRowRelationships(m_row.RowId);

                bool hascolumn = false;
                bool multivalue = false;
                object prev = DBNull.Value;

                foreach (PnPRelationship rel in allrels)
                {
                    int _currentRowId = -1;

                    // if it's us as source, use targetId else use sourceid
                    if (rel[0] == m_row.RowId)
                    {
                        _currentRowId = rel[1];
                    }
                    else if (rel[1] == m_row.RowId)
                    {
                        _currentRowId = rel[0];
                    }
                    PnPRow r = null;
                    // A relationship whose two ends both differ from this row leaves the id at -1
                    // and is skipped.
                    if (_currentRowId != -1)
                    {
                        r = Database.GetRow(_currentRowId);
                    }
                    // Only rows whose table passes IsKindOf for the variable's table name take
                    // part.
                    if (r != null && r.Table.IsKindOf(lp.TableName))
                    {
                        // hascolumn becomes true once any matching row's table has the column,
                        // even if its value is null. It lets the code tell FailedNoSource apart
                        // from a plain missing value.
                        if (!hascolumn)
                        {
                            hascolumn = r.Table.AllColumns.Contains(lp.ColumnName);
                        }

                        if (r.Table.AllColumns.Contains(lp.ColumnName) && !r.IsNull(lp.ColumnName))
                        {
                            object currval = r[lp.ColumnName];
                            // Null cells and empty strings are ignored. The first remaining value
                            // is kept, and any later value that differs by Equals makes the result
                            // ambiguous. For example, values "6in", "", "6in" return "6in", while
                            // "6in" then "4in" stop the loop and report FailedUnresolvable.
                            if (!(currval is string) || !string.IsNullOrEmpty((string)currval))
                            {
                                if (prev != DBNull.Value)
                                {
                                    multivalue = !prev.Equals(currval);
                                }

                                prev = currval;
                            }
                        }
                    }

                    if (multivalue)
                    {
                        break;
                    }
                }

                if (multivalue)
                {
                    // multiple unequal values
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnresolvable
                        , prop));
                    return DBNull.Value;
                }

                // With no usable value, FailedUnassigned is raised. FailedNoSource is raised as
                // well when no matching related row even had the column, so handlers may see two
                // events for one lookup.
                if (prev == DBNull.Value)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned
                        , prop));
                    if (!hascolumn)
                    {
                        OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                            VariableOperationStatus.FailedNoSource
                            , prop));
                    }

                    return DBNull.Value;
                }

                return prev;
            }

            if (prop.GetType() == typeof(PnPRelatedTableColumn))
            {
                PnPRelatedTableColumn rp = (PnPRelatedTableColumn)prop;
                // An unknown relationship type, or roles that do not belong to it, are reported as
                // FailedUnassigned rather than thrown.
                if (!Database.RelationshipTypes.Contains(rp.RelationshipTypeName))
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned
                        , prop));
                    return DBNull.Value;
                }

                // get the relationship type
                PnPRelationshipType rt = Database.RelationshipTypes[rp.RelationshipTypeName];

                // the role types must belong to this relationship type
                if (rt.RoleTypes.Contains(rp.SourceRole) == false || rt.RoleTypes.Contains(rp.TargetRole) == false)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned
                        , prop));
                    return DBNull.Value;
                }

                // The current row id is passed together with TargetRole, and the rows filling
                // SourceRole come back. The same null, empty and multivalue filtering as for
                // any-related columns then applies to them.
                int[] rows = rt.FindRelatedRows(
                                    new KeyValuePair<string, int>(rp.TargetRole, m_row.RowId)
                                    , rp.SourceRole
                                    );

                bool hascolumn = false;
                bool multivalue = false;
                object prev = DBNull.Value;

                foreach (int rowid in rows)
                {
                    PnPRow r = Database.GetRow(rowid);
                    if (r != null && r.Table.IsKindOf(rp.TableName))
                    {
                        if (!hascolumn)
                        {
                            hascolumn = r.Table.AllColumns.Contains(rp.ColumnName);
                        }

                        if (r.Table.AllColumns.Contains(rp.ColumnName) && !r.IsNull(rp.ColumnName))
                        {
                            object currval = r[rp.ColumnName];
                            if (!(currval is string) || !string.IsNullOrEmpty((string)currval))
                            {
                                if (prev != DBNull.Value)
                                {
                                    multivalue = !prev.Equals(currval);
                                }

                                prev = currval;
                            }
                        }
                    }

                    if (multivalue)
                    {
                        break;
                    }
                }

                if (multivalue)
                {
                    // multiple unequal values
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnresolvable
                        , prop));
                    return DBNull.Value;
                }

                if (prev == DBNull.Value)
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned
                        , prop));
                    if (!hascolumn)
                    {
                        OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                            VariableOperationStatus.FailedNoSource
                            , prop));
                    }

                    return DBNull.Value;
                }

                return prev;
            }

            // Object properties are answered by event handlers on the project. If no handler marks
            // the args Processed, control skips the remaining branches and ends with a Failed
            // report and DBNull.Value.
            if (prop.GetType() == typeof(PnPObjectProperty))
            {
                // fire the event
                PnPObjectProperty pp = (PnPObjectProperty)prop;
                PnPObjectPropertyEventArgs ppa = new PnPObjectPropertyEventArgs(
                    ProjectObject, Row.RowId, pp.CategoryName, pp.PropertyName, PnPObjectPropertyEventType.GetValue);

                ProjectObject.FireObjectPropertyEvent(ppa);
                if (ppa.Processed)
                {
                    return ppa.Value;
                }
            }
            else if (prop is PnPProjectProperty)
            {
                PnPProjectProperty pp = (prop as PnPProjectProperty);
                // An empty or missing project property value is treated as unassigned.
                string val = ProjectObject.GetProjectPropertyValue(
                    new ProjectProperty(pp.CategoryName, pp.PropertyName));

                if (string.IsNullOrEmpty(val))
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned
                        , prop));
                    return DBNull.Value;
                }

                return val;
            }
            else if (prop is PnPDrawingProperty)
            {
                DataLinksManager dlm = ProjectObject.DataLinksManager ;
                // A row with no drawing links, or whose links yield no object ids, returns
                // DBNull.Value without any failure event.
                if (!dlm.HasLinks(Row.RowId))
                {
                    return DBNull.Value;
                }

                PpObjectIdArray ids = dlm.FindAcPpObjectIds(Row.RowId);
                if (ids == null || ids.Count == 0)
                {
                    return DBNull.Value;
                }

                string prev = string.Empty;
                bool multivalue = false;

                foreach (PpObjectId id in ids)
                {
                    // Objects whose drawing has no guid are skipped.
                    string guid = dlm.GetDrawingGuid(id.DwgId);
                    if (!string.IsNullOrEmpty(guid))
                    {
                        PnPDrawingProperty pp = prop as PnPDrawingProperty;
                        string val = string.Empty;
                        this.ProjectObject.GetDrawingPropertyValue(guid, pp.CategoryName, pp.PropertyName, out val);
                        // Values are compared as exact, case-sensitive strings, and empty ones are
                        // ignored, matching the filtering used for related columns.
                        if (!string.IsNullOrEmpty(val))
                        {
                            if (!string.IsNullOrEmpty(prev))
                            {
                                multivalue = !string.Equals(prev, val);
                            }

                            prev = val;
                        }
                    }

                    if (multivalue)
                    {
                        break;
                    }
                }

                if (multivalue)
                {
                    // multiple unequal values
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnresolvable
                        , prop));
                    return DBNull.Value;
                }

                if (string.IsNullOrEmpty(prev))
                {
                    OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                        VariableOperationStatus.FailedUnassigned
                        , prop));
                    return DBNull.Value;
                }

                return prev;
            }

            // Reached by any variable type not handled above, and by an object property that no
            // handler processed.
            OnGetVariableValueFailed(new VariableOperationFailedEventArgs(
                VariableOperationStatus.Failed
                , prop));

            return DBNull.Value;
        }

        public override void SetVariableValue(PnPVariable prop, object val)
        {
            if (prop.GetType() == typeof(PnPTableColumn))
            {
                PnPTableColumn col = (PnPTableColumn)prop;
                // No write and no row edit happen when the cell already equals the new value. A
                // DBNull cell matches only DBNull.Value.
                if (!m_row[col.ColumnName].Equals(val))
                {
                    // Pushed before BeginEdit so the column name stays visible through
                    // ModifiedColumns during the whole edit.
                    m_modifiedcols.Push(col.ColumnName);
                    m_row.BeginEdit();
                    try
                    {
                        m_row[col.ColumnName] = val;
                    }
                    catch (ArgumentException)
                    {
                        // A value the column rejects with an argument or cast error is replaced
                        // with DBNull.Value, so the column is cleared rather than keeping its old
                        // value.
                        m_row[col.ColumnName] = DBNull.Value;
                    }
                    catch (InvalidCastException)
                    {
                        m_row[col.ColumnName] = DBNull.Value;
                    }
                    m_row.EndEdit();
                    m_modifiedcols.Pop();
                }
            }
            else if (prop.GetType() == typeof(PnPObjectProperty))
            {
                // fire the event
                PnPObjectProperty pp = (PnPObjectProperty)prop;
                // Writes to object properties are handed to the project's handlers with the value
                // attached, and the Processed flag is not checked afterwards. Variable types other
                // than table columns and object properties are ignored here without any report.
                PnPObjectPropertyEventArgs ppa = new PnPObjectPropertyEventArgs(
                    ProjectObject
                    , Row.RowId
                    , pp.CategoryName
                    , pp.PropertyName
                    , PnPObjectPropertyEventType.SetValue
                    );

                ppa.Value = val;
                ProjectObject.FireObjectPropertyEvent(ppa);
            }
        }

        public override void ValidateVariable(PnPVariable prop)
        {
            if (prop.GetType() == typeof(PnPTableColumn))
            {
                PnPTableColumn col = (PnPTableColumn)prop;
                // Table may be null when there is no row and no ValidateTable call yet; in that
                // case any column name passes.
                PnPTable table = Table;
                if ( table != null && table.AllColumns.Contains(col.ColumnName) == false
                   )
                {
                    string msg = string.Format(LocalResources.IDS_ERR_COLUMN_NOT_EXISTS, col.ColumnName, table.Name);
                    throw new System.Exception(msg);
                }
            }
        }

        public override void ValidateTable(string tabname)
        {
            // Without a database the table name is not checked and Table stays unchanged.
            if (Database == null)
            {
                return;
            }

            if (Database.Tables.Contains(tabname) == false)
            {
                string msg = string.Format(LocalResources.IDS_ERR_TABLE_NOT_EXISTS, tabname);
                throw new System.Exception(msg);
            }

            // Switches Table to the validated table, so a later ValidateVariable checks columns
            // against this table instead of the row's own.
            Table = Database.Tables[tabname];
        }
    }
}
