/*
 * Expression production tied to one PnPDataView: each object reference it makes is a
 * DataViewColReference bound to that view, so column names resolve against it.
 */
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;


internal class DataViewProduction : PnPQryProduction {
	protected PnPDataView m_tabView;
	public DataViewProduction (PnPDataView tabview):base() {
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

	public override PnPQryObjectRef makeObjectRef () {
		return new DataViewColReference (m_tabView);
	}
	// no functions
}
