/*
 * A factory that hands out the nodes of the expression tree, one make-method per node kind, each
 * returning a new plain node. An override can put in a subclass, for example an object reference
 * that reads from a row instead of returning DBNull, while the tree is built the same way. The
 * comparison and arithmetic makers return the abstract base types, so an override may return any
 * PnPQryCompare or PnPQryArithm subclass.
 */
using System;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	/// <summary>
	/// Makes the nodes of the expression tree for the parser (PnPQryParser.SetProduction).
	/// Override a make-method to put an own node class into the tree.
	/// </summary>
	public class PnPQryProduction
	{
		public PnPQryProduction()
		{
		}

		/// <summary>
		/// Every call creates a new node, so two places in a tree never share one.
		/// </summary>
		public virtual PnPQryLiteral makeLiteral() { return new PnPQryLiteral(); }
		public virtual PnPQryObjectName makeObjectName() { return new PnPQryObjectName(); }
		public virtual PnPQryObjectRef makeObjectRef() { return new PnPQryObjectRef(); }
		public virtual PnPQryFunction makeFunction() { return new PnPQryFunction(); }
		public virtual PnPQryParRef makeParRef() { return new PnPQryParRef(); }
		public virtual PnPQryValExprList makeValExprList() { return new PnPQryValExprList(); }
		public virtual PnPQryConcat makeConcat() { return new PnPQryConcat(); }
		public virtual PnPQryArithm makeAdd() { return new PnPQryAdd(); }
		public virtual PnPQryArithm makeSub() { return new PnPQrySub(); }
		public virtual PnPQryArithm makeMul() { return new PnPQryMul(); }
		public virtual PnPQryArithm makeDiv() { return new PnPQryDiv(); }
		public virtual PnPQryUMinus makeUMinus() { return new PnPQryUMinus(); }
		public virtual PnPQryCompare makeEq() { return new PnPQryEq(); }
		public virtual PnPQryCompare makeNeq() { return new PnPQryNeq(); }
		public virtual PnPQryCompare makeLss() { return new PnPQryLss(); }
		public virtual PnPQryCompare makeLeq() { return new PnPQryLeq(); }
		public virtual PnPQryCompare makeGtr() { return new PnPQryGtr(); }
		public virtual PnPQryCompare makeGeq() { return new PnPQryGeq(); }
		public virtual PnPQryAnd makeAnd() { return new PnPQryAnd(); }
		public virtual PnPQryOr makeOr() { return new PnPQryOr(); }
		public virtual PnPQryNot makeNot() { return new PnPQryNot(); }
		public virtual PnPQryIn makeIn() { return new PnPQryIn(); }
		public virtual PnPQryLike makeLike() { return new PnPQryLike(); }
		public virtual PnPQryIsNull makeIsNull() { return new PnPQryIsNull(); }
	}
}
