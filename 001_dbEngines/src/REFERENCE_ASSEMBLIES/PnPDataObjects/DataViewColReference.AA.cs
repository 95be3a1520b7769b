/*
 * Resolves a column name from an expression against a PnPDataView and reads that column from rows.
 * prepareSExpr must run first: it looks the name up among the view's property descriptors, sets
 * the caller's type to that property's type and keeps the name in m_name. executeSExpr then uses
 * m_name to read each PnPRowView, returning DBNull.Value for null cells.
 */
using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;
using System.ComponentModel;


internal class DataViewColReference : PnPQryObjectRef {
	protected PnPDataView m_tabView;
	protected string m_name;
	// Copy ctor
	public DataViewColReference (DataViewColReference other):base() {
		// If anything before success is set throws, the finally block disposes the base part so a
		// half-built object releases it.
		bool success = false;
		try {
			// apply copy constructor
			base.CopyFrom (other);
			m_tabView = other.m_tabView;
			m_tabView = other.m_tabView;
			success = true;
		}
		finally {
			if (!success) {
				base.Dispose (true);
			}
		}
	}

	public DataViewColReference (PnPDataView tabview):base() {
		bool success = false;
		try {
			m_tabView = tabview;
			success = true;
		}
		finally {
			if (!success) {
				base.Dispose (true);
			}
		}
	}

	public void CopyFrom (DataViewColReference other) {
		// do base copy
		base.CopyFrom (other);
		// do derived copy
		m_tabView = other.m_tabView;
	}
	public override object Clone () {
		return new DataViewColReference (this);
	}
	public override void prepareSExpr (ref Type t, object o) {
		PropertyDescriptorCollection qDesc = null;
		System.Collections.IEnumerator descEnum = null;
		PnPPropertyDescriptor pPdesc = null;
		PnPExpressionException notFound;
		try {
			qDesc = m_tabView.GetPropertyDescriptorCollection();
		    m_name = (m_Name.Name as PnPIdent).Body;
			t = null;
			descEnum = qDesc.GetEnumerator();
			try {
			while (descEnum.MoveNext()) {
				pPdesc = (PnPPropertyDescriptor) descEnum.Current;
				// The match ignores case, so a column written "tag" in the expression resolves to
				// a descriptor named "Tag".
				if (string.Compare (pPdesc.Name, m_name, true) == 0) {
					// this our guy
					t = pPdesc.PropertyType;
					break;
				}
			}
			}
			finally {
			System.IDisposable disposable2 = descEnum as System.IDisposable; 
			if (disposable2 != null) disposable2.Dispose();
			}
			// A missing column and any exception from the lookup both fall through to the single
			// ColumnNotFound error below.
			if (t != null) {
				return;
			}
		}
		catch (System.Exception) {
		}
		//convert the long ColumnNotFound to Syntax error
		notFound = new PnPExpressionException (EQryError.eQrySynErColumnNotFound);
		notFound.Parameters[PnPException.PARAM_COLUMNNAME] = m_name;
		if (m_tabView.RowSource != null) {
			notFound.Parameters[PnPException.PARAM_TABLENAME] = m_tabView.RowSource.Name.Name.ToString();
		}
		throw notFound;
	}
	public override object executeSExpr (object o) {
		PnPRowView row = (PnPRowView) o;
		if (row.IsNull (m_name)) {
            GC.KeepAlive (this);
			return System.DBNull.Value;
        }
		object oo = row[m_name];
		GC.KeepAlive (this);
		return oo;
	}
}
