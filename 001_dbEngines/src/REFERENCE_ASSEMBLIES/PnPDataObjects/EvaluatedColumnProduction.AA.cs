/*
 * Expression production tied to one PnPTable: column references become RowColReference and
 * function calls become RowColFunction, both sharing the table given to the constructor.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;


internal class EvaluatedColumnProduction : PnPQryProduction {
	protected PnPTable m_tab;
	public EvaluatedColumnProduction (PnPTable tab):base() {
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

	public override PnPQryObjectRef makeObjectRef () {
		return new RowColReference (m_tab);
	}

	public override PnPQryFunction makeFunction () {
		return new RowColFunction (m_tab);
	}
}
