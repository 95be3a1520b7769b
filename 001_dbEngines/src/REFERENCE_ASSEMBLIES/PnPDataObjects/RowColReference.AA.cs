/*
 * Resolves a column name in an expression against one PnPTable and reads it from rows.
 * prepareSExpr finds the column by name in the table's AllColumns, hands back its ColumnType and
 * keeps the name in m_name. executeSExpr reads that name from each PnPAbstractRow, returning
 * DBNull.Value for null cells.
 */
using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;


internal class RowColReference : PnPQryObjectRef {
	protected PnPTable m_tab;
	protected string m_name;
	public RowColReference (RowColReference other):base() {
		bool success = false;
		try {
			base.CopyFrom (other);
			// apply copy constructor
			m_tab = other.m_tab;
			success = true;
		}
		finally {
			if (!success) {
				base.Dispose (true);
			}
		}
	}

	public RowColReference (PnPTable tab):base() {
		bool success = false;
		try {
			m_tab = tab;
			success = true;
		}
		finally {
			if (!success) {
				base.Dispose (true);
			}
		}
	}

	public void CopyFrom (RowColReference other) {
		// do base class copy
		base.CopyFrom (other);
		// do derived copy
		m_tab = other.m_tab;
	}

	public override object Clone () {
		return new RowColReference (this);
	}

	public override void prepareSExpr (ref Type t, object o) {
		PnPColumn c = null;
		PnPExpressionException notFound, syntaxError;
		notFound = null;
		try {
		    m_name = (m_Name.Name as PnPIdent).Body;
			c = m_tab.AllColumns[m_name];
			// A missing column is reported with both the column name and the table name.
			if (c == null) {
				notFound = new PnPExpressionException (EQryError.eQrySynErColumnNotFound);
				notFound.Parameters[PnPException.PARAM_COLUMNNAME] = m_name;
				notFound.Parameters[PnPException.PARAM_TABLENAME] = m_tab.Name;
				throw notFound;
			}
			t = c.ColumnType;
		}
		catch (System.Exception) {
			// convert the long ColumnNotFound to Syntax error
			syntaxError = new PnPExpressionException (EQryError.eQrySynErColumnNotFound);
			syntaxError.Parameters[PnPException.PARAM_COLUMNNAME] = m_name;
			syntaxError.Parameters[PnPException.PARAM_TABLENAME] = m_tab.Name;
			throw syntaxError;
		}
		// Keeps this object reachable until preparation has finished.
		GC.KeepAlive (this);
	}

	public override object executeSExpr (object o) {
		PnPAbstractRow row = (PnPAbstractRow) o;
		if (row.IsNull (m_name)) {
            GC.KeepAlive (this);
			return System.DBNull.Value;
        }
		object oo = row[m_name];
		GC.KeepAlive (this);
		return oo;
	}
}
