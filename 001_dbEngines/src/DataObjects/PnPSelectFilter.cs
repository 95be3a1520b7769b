using System;
using System.IO;
using System.Xml.Serialization;
using System.Data;
using System.Data.Common;
using System.Collections;
using System.Collections.Generic;
using System.Security.Permissions;
using System.Collections.Specialized;

using Autodesk.ProcessPower.DataObjects.DbEngine;
using Autodesk.ProcessPower.DataObjects.Expression;

namespace Autodesk.ProcessPower.DataObjects
{	
	/// <summary>
	///  Stores a filter and its precomputed information.
	/// </summary>
	public class PnPSelectFilter : IDisposable
	{
		private String				    m_strFilter;
		private PnPTable			    m_table;
		private StringCollection	    m_selectList;
		
		
		// this variable stores the references to all columns in the select list and the filter expressions
		private Dictionary<String, bool>   m_refedColumns;
		private bool[]					m_selcols;
		private PnPFilterParametersCollection		m_params;

		// this variable is set when the filter expression is prepared
		private PnPQryNode			    m_filter;
		
		private List<PnPSortItem>	    m_orderBy;
		// ORDER BY clause compiled to PnPColumns instead of names 
		private List<PnPPreparedSortItem> m_prepOrderBy;
		
		private bool					m_bPrepared; // set whe the object is prepared

		// this field can contain an exception which occurred during execute expression columns
		private System.Exception		m_delayed_exception; 
		private bool					m_hasExpressionColumn;
		private bool					m_hasExtensionColumn;
		
		// stores the select command for performance
		private Object					m_cmd;
		private Object					m_execmd;
		private bool					m_bParamAdded;
		
		
		/// <summary>
		///  constructor
		/// </summary>
		internal PnPSelectFilter()
		{
			m_strFilter = String.Empty;
			m_table = null;
			m_filter = null;
			m_selectList = null;
			m_refedColumns = new Dictionary<String, bool>(StringComparer.OrdinalIgnoreCase);
			m_orderBy = null;
			m_prepOrderBy = null;
			m_bPrepared = false;
			m_params = new PnPFilterParametersCollection();
			m_hasExpressionColumn = false;
			m_hasExtensionColumn = false;
			m_cmd = null;
			m_execmd = null;
			m_bParamAdded = false;
		}	
		
		#region IDisposable implementation
		public void Dispose()
		{
			Dispose(true); 
		}
		
		protected virtual void Dispose(bool disposing)
		{
			// Both commands are nulled after disposal, so a second Dispose call does not dispose
			// them again.
			if (disposing)
			{
				if (m_cmd != null)
				{
					((PnPDbSelectCommand)m_cmd).Dispose();
				}
				m_cmd = null;

				if (m_execmd != null)
				{
					((PnPDbSelectCommand)m_execmd).Dispose();
				}
				m_execmd = null;
			}
		}
		#endregion IDisposable implementation

		//------------------------------ PnPSelectFilter ------------------------------

		/// <summary>
		/// Store the expression and reset all stored expressions which are specific 
		/// to the traversal. 
		/// </summary>
		public String Filter
		{
			get { return m_strFilter;  }
			internal set
			{ 
				m_strFilter = value;
				// Any change of filter text forces Prepare to parse again. The referenced columns
				// and parameters from the old expression are dropped with it.
				m_bPrepared = false;
				m_filter = null;
				m_refedColumns = new Dictionary<String, bool>(StringComparer.OrdinalIgnoreCase);
				m_params.Clear();
			}
		}
		
		/// <summary>
		/// The list of columns which should be retrieved in the result rows
		/// </summary>
		public StringCollection SelectList
		{
			get { return m_selectList; }
			internal set { m_selectList = value; }
		}
		
		/// <summary>
		/// The list of columns to be sorted. 
		/// </summary>
		public List<PnPSortItem> OrderBy
		{
			get { return m_orderBy; }
			internal set { m_orderBy = value; }
		}

		/// <summary>
		/// The table on which the filter should be executed. Reset all prepared information 
		/// if the table has been changed since assigning a new table
		/// invalidates the traversal query.
		/// </summary>
		public PnPTable Table
		{
			get { return m_table; }
			internal set
			{ 
				// A new table clears OrderBy as well, so OrderBy has to be assigned after Table,
				// not before.
				m_table = value;
				m_bPrepared = false;
				m_filter = null;
				m_orderBy = null;
				m_prepOrderBy = null;
				m_params.Clear();
				m_delayed_exception = null;
			}
		}
		
		/// <summary>
		/// The collection of associated parameters used in the editor or the stored filter.
		/// </summary>
		public PnPFilterParametersCollection Parameters { get { return m_params; } }

		/// <summary>
		/// The expression graph to be used for filtering the table
		/// </summary>
		public PnPQryNode Expression
		{
			get { return m_filter; }
		}
		
		/// <summary>
		///  returns an exception which has occured during Execute, if rows could be retrieved without an exception
		/// </summary>
		public System.Exception DelayedException
		{
			get { return m_delayed_exception; }
			set { m_delayed_exception = value; }
		}
		
		/// <summary>
		///  returns the flag whether the filter expression references expression columns
		/// </summary>
		public Boolean HasExpressionColumn
		{
			get  { return m_hasExpressionColumn; }
			internal set { m_hasExpressionColumn = value; }
		}
		
		/// <summary>
		///  returns the flag whether the filter expression references extension columns
		/// </summary>
		public Boolean HasExtensionColumn
		{
			get  { return m_hasExtensionColumn; }
			internal set { m_hasExtensionColumn = value; }
		}

		//------------------------------ PnPSelectFilter ------------------------------

		/// <summary>
		/// Prepare the filter: parse the filter expression and construct the expression graph
		/// </summary>
		public void Prepare()
		{
			// Preparation runs once. Only assigning Filter or Table clears m_bPrepared and makes
			// the next call redo it.
			if (!m_bPrepared)
			{
				// parse the query expression;
				if (!String.IsNullOrEmpty(m_strFilter))
				{
					TableProduction tabprod = new TableProduction(this);
					PnPQryParser qpars = new PnPQryParser();
					qpars.SetProduction(tabprod);
					m_filter = qpars.ParseCondition(m_strFilter);
                    // Parameters found by the parser are appended to m_params, which the Filter
                    // and Table setters clear first.
                    foreach (PnPFilterParameter param in qpars.Parameters)
                    {
                        m_params.Add(param);
                    }
                    if (m_filter != null)
					{
						m_filter.prepareBExpr(null);
					}
				}

				// expand the order by columns
				if (m_orderBy != null)
				{
					m_prepOrderBy = new List<PnPPreparedSortItem>();
					foreach (PnPSortItem sd in m_orderBy)
					{
						// Sort columns are resolved by name against all columns of the table, not
						// only those in the select list.
						PnPColumn col = Table.AllColumns[sd.SortColumn];
						m_prepOrderBy.Add(new PnPPreparedSortItem(col, sd.SortDirection));
						//-- remember the referenced column
						m_refedColumns[sd.SortColumn] = false;
					}					
				}
				
				// build a list of columns in the select list: the collection is bound to changes in the column
				// set of the table
				StringCollection columns = Table.SelectListColumns;
				// The flags follow Table.SelectListColumns as it is at preparation time. Its index
				// k matches column k of that collection.
				m_selcols = new bool[columns.Count];
				
				// take all in case the select list contains expressions
				if ((m_selectList != null) && !HasExpressionColumn && !HasExtensionColumn)
				{
					// the row id should always be added to the collection of columns to refresh
					m_refedColumns[PnPInformationSchema.PNPBASE_TABLE.PNPID] = true;
					
					//-- execute only if the select filter does not contain expressions
					StringEnumerator sel_it = m_selectList.GetEnumerator();
					while (sel_it.MoveNext())
					{
						// record the name columns
						m_refedColumns[sel_it.Current] = false; // to gather all db columns						
					}	
					
					// A column is flagged when any referenced name matches it, ignoring case. That
					// includes the select list, sort columns and the row id.
					for (int k = 0; k < columns.Count; k++)
						m_selcols[k] = m_refedColumns.ContainsKey(columns[k]);
				}
				else
				{
					// select list is null or there are expression columns
					for (int k = 0; k < m_selcols.Length; k++)
						m_selcols[k] = true;
				}

                // create select command and prepare it
                PnPDatabase db = m_table.Database;
                // Without a database engine, m_cmd stays null, and ExecuteReader2 and the
                // parameter calls skip it.
                PnPDbEngine dbeng = m_table.Database.DBEngine;
                if (dbeng != null)
                {
                    // the select command can be done on the table in the database (original or extended view)
                    StringCollection selcols = new StringCollection();
                    // This command reads only the identifying columns (id, class name, revision,
                    // timestamp). CommandToCheck exposes it.
                    selcols.Add(PnPDatabase.PnPID);
                    selcols.Add(PnPInformationSchema.PNPBASE_TABLE.CLASSNAME);
                    selcols.Add(PnPInformationSchema.PNPBASE_TABLE.REVISION);
                    selcols.Add(PnPInformationSchema.PNPBASE_TABLE.TIMESTAMP);
                    
                    // The raw filter text is handed to the engine as the condition, against the
                    // table's view name.
                    PnPDbSelectCommand cmd = dbeng.CreateSelectCommand(dbeng.MakeViewName(m_table.Name), m_strFilter, selcols, false, null);

                    cmd.Prepare();

                    // remember the select command
                    m_cmd = (object)cmd;
                }
                // The second command runs against the local persistent cache and reads every
                // select-list column. CommandToExecute exposes it.
                if (db.PersistentCache.CacheDbEngine != null)
                {
                    StringCollection selcols = m_table.SelectListColumns;
                    PnPDbSelectCommand cmd = db.PersistentCache.CreateSelectCommandLocalCache(m_table.Name, true, m_strFilter, selcols, false, null);

                    cmd.Prepare();

                    // remember the select command
                    m_execmd = (object)cmd;
                }
                // The commands built here are new and carry no parameters yet, so
                // SetParameterValues must add them again.
                m_bParamAdded = false;
                m_bPrepared = true;
            }
		}

		/// <summary>
		/// Execute the filter and retrieve only the rows to be displayed.
		/// </summary>
		public PnPRow[] Execute()
		{
			return Execute(null); // select all current rows
		}
		
		/// <summary>
		/// Execute the filter on a specified set of rows.
		/// </summary>
		/// <param name="rowids">The rows to be filtered. This set is NOT transient and is not modified. 
		/// Filtering the set is performed on the retrieved rows.</param>
		/// <returns>An array of rows.</returns>
		public PnPRow[] Execute(PnPRowIdArray rowids)
		{
			return Execute(rowids, true);
		}
		
		/// <summary>
		/// Execute the filter on a specified set of rows.
		/// </summary>
		/// <param name="rowids">The rows to be filtered. This set is NOT transient and is not modified. 
		/// Filtering the set is performed on the retrieved rows.</param>
		/// <param name="bCache">Flag whether or not the received rows shall be added to the WorkingSet</param>
		/// <returns>An array of rows.</returns>
		public PnPRow[] Execute(PnPRowIdArray rowids, bool bCache)
		{
			return Execute(rowids, bCache, true);
		}		
		
		/// <summary>
		/// Execute the filter on a specified set of rows.
		/// </summary>
		/// <param name="rowids">The rows to be filtered. This set is NOT transient and is not modified. 
		/// Filtering the set is performed on the retrieved rows.</param>
		/// <param name="bCache">Flag whether or not the received rows shall be added to the WorkingSet</param>
		/// <param name="bLoadRelations">Flag whether or not to load relations of tables in filter parameters</param>
		/// <returns>An array of rows.</returns>
		public PnPRow[] Execute(PnPRowIdArray rowids, bool bCache, bool bLoadRelations)
		{
			return Execute(rowids, bCache, bLoadRelations, true);
		}
		
		/// <summary>
		/// Execute the filter on a specified set of rows.
		/// </summary>
		/// <param name="rowids">The rows to be filtered. This set is NOT transient and is not modified. 
		/// Filtering the set is performed on the retrieved rows.</param>
		/// <param name="bCache">Flag whether or not the received rows shall be added to the WorkingSet</param>
		/// <param name="bLoadRelations">Flag whether or not to load relations of tables in filter parameters</param>
		/// <param name="bSynchCache">Flag whether or not we need to syncronize with the persistent cache</param>
		/// <returns>An array of rows.</returns>
		public PnPRow[] Execute(PnPRowIdArray rowids, bool bCache, bool bLoadRelations, bool bSynchCache)
		{
			// Cleared first so that an exception from an earlier run is not reported for this one.
			m_delayed_exception = null;
			
			// if we have an expression filter, but no expression graph, generate the expression graph here
			Prepare();
			// Parameter binding must follow Prepare, because Prepare creates the commands that
			// receive the parameters.
			SetParameterValues();
			
			return Table.SelectInternal(this /*filter*/, rowids, true /*bRetrieve*/, m_prepOrderBy, ref m_delayed_exception, bCache, bLoadRelations, bSynchCache);
		}
		
		/// <summary>
		/// Execute the expression AND parameter sets for an individual row.
		/// </summary>
		/// <param name="row"></param>
		/// <returns>true if the expression and parameter sets evaluates to true for the specified row,
		///			false otherwise</returns>
		internal Boolean ExecuteExpression(PnPRow row)
        {
            // Without a parsed expression, every row passes.
            Boolean ret = ((m_filter != null) ? m_filter.executeBExpr(row) : true);

            return (ret);
        }

		internal void SetParameterValues()
        {
            // A filter without parameters needs no binding on either command.
            if (Parameters.Count == 0)
                return;

            // Add the parameters first
            if (!m_bParamAdded)
            {
                // Parameters are declared once per prepared command pair. Their values are set
                // again on every execute so current Value settings are used.
                AddParameters(m_cmd);
                AddParameters(m_execmd);
                m_bParamAdded = true;
            }
            SetParameterValues(m_cmd);
            SetParameterValues(m_execmd);
        }

		internal void AddParameters(Object c)
		{
			PnPDbSelectCommand cmd = c as PnPDbSelectCommand;
            if (cmd == null)
                return;

			// then add parameter now that the table has prepared the command
			foreach (PnPFilterParameter param in Parameters)
			{
				// Every parameter is checked before any is added, so a missing type throws without
				// leaving the command with only some of its parameters.
				if (param.ParamType == null)
				{
					throw PnPException.Create(PnPCompletionStatus.ParameterNotDefined);
				}
			}

			foreach (PnPFilterParameter param in Parameters)
			{
				cmd.AddParameter(param.ParamName.Body, param.ParamType, param.Length);
			}
		}
		
		internal void SetParameterValues(Object c)
		{
			PnPDbSelectCommand cmd = c as PnPDbSelectCommand;
            if (cmd == null)
                return;

            foreach (PnPFilterParameter param in Parameters)
			{
				cmd.SetParameterValue(param.ParamName.Body, param.Value);
			}
		}

		internal Object CommandToExecute { get { return m_execmd; } }
		
		internal Object CommandToCheck { get { return m_cmd; } }

		internal IDataReader ExecuteReader2()
		{
			// this may only be executed when the select filter expressions do not specify expression columns or extended ones!!!!!
			
			PnPDbSelectCommand sq = m_cmd as PnPDbSelectCommand;
            // Null when no database engine existed at preparation time or Prepare has not yet run.
            if (sq == null)
                return null;

			// Prepare is called by preceding execute query, becauses
			// preparation can fail due to licensing issues (existence of expression columns)
			return sq.Execute();
		}
		
		
		internal Dictionary<String, bool> ReferencedColumns { get	{ return m_refedColumns; } }
		internal bool[] SelectColumnsIndexes { get { return m_selcols; } }
	}
}
