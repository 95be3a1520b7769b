/*
 * Evaluates a named built-in function inside an expression over table rows. prepareSExpr looks the
 * function up by its qualifier name, prepares each argument node to learn its type, checks those
 * types with VerifyArgs and stores the function in m_func. executeSExpr then evaluates every
 * argument against the row into m_parVals and calls the function with them.
 */
using System;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Expression;
using System.Collections;


internal class RowColFunction : PnPQryFunction {
	public PnPTable m_tab;
	public string m_name;
	public object[] m_parVals;
	public FunctionDescription m_func;
	public RowColFunction (RowColFunction other):base() {
		bool success = false;
		try {
			// do base copy
			base.CopyFrom (other);
			// do derived copy
			m_tab = other.m_tab;
			success = true;
		}
		finally {
			if (!success) {
				base.Dispose (true);
			}
		}
	}

	public RowColFunction (PnPTable tab):base() {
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

	public void CopyFrom (RowColFunction other) {
		// do base copy
		base.CopyFrom (other);
		// do derived copy
		m_tab = other.m_tab;
	}
	public override object Clone () {
		return new RowColFunction (this);
	}
	public override void prepareSExpr (ref Type t, object o) {
		int i, sz;
		FunctionDescription f;
		PnPQryNode qnObj;
		Type[] vSrc;
		Type lRet;
		lRet = null;
		t = null;
		// 1. get the name from the qualifier
		PnPIdent ident = m_Qualifier.Name as PnPIdent;
		m_name = ident.Body;
		f = BuildInFunctions.FindFunction (m_name);
		// 5. Check if the function exists
		if (f == null) {
			// NO - throw an exception 
			throw new PnPExpressionException (EQryError.eQrySynErFunctionNotExists);
		}
		t = f.ReturnType;
		// 3. preparse each of the Arguments
		// 4. create a vector of the Argument return types
		sz = 0;
		// A missing argument list counts as zero arguments, giving empty type and value arrays.
		if (m_args != null) {
			sz = m_args.Count;
		}
		vSrc = new Type[sz];
		// The array is sized once here so executeSExpr can refill it for each row; with 3
		// arguments it holds slots 0 to 2.
		m_parVals = new object[sz];
		if (sz != 0) {
			i = 0;
			while (i < sz) {
				qnObj = m_args[i] as PnPQryNode;
				// Every argument must be an expression node; anything else aborts preparation.
				if (qnObj == null) {
					throw new System.Exception ();
				}
				lRet = null;
				qnObj.prepareSExpr (ref lRet, o);
				vSrc[i] = lRet;
				i = i + 1;
			}
		}
		// 6. Check the number of arguments in the qualifier
		f.VerifyArgs (vSrc);
		m_func = f;
	}

	public override object executeSExpr (object o) {
		int i;
		IEnumerator argEnum;
		if (m_args != null) {
			i = 0;
			argEnum = m_args.GetEnumerator();
			try {
			while (argEnum.MoveNext()) {
				object qnObj = ((PnPQryNode) argEnum.Current).executeSExpr (o);
				// Argument values overwrite the previous row's values in place, in argument order.
				m_parVals[i] = qnObj;
				i = i + 1;
			}
			}
			finally {
				System.IDisposable disposable = argEnum as System.IDisposable; 
				if (disposable != null) disposable.Dispose();
			}
		}
		// Without a prepared function the result is DBNull.Value.
		if (m_func != null) {
		    object res = m_func.Execute (m_parVals);
			GC.KeepAlive (this);
            return res;
        }
        GC.KeepAlive(this);
		return System.DBNull.Value;
	}
}
