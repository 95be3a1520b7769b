using System;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	/// <summary>
	/// Turns an expression tree into SQL text. Database engines override the two methods;
	/// a null result of ToSQLString(PnPQryNode) makes the node write its default text.
	/// </summary>
	public class PnPSQLFormatter
	{
		public PnPSQLFormatter()
		{
		}

		/// <summary>
		/// Returning null tells the node to write its own default SQL. An engine overrides this
		/// only for the nodes it renders differently.
		/// </summary>
		public virtual string ToSQLString(PnPQryNode node)
		{
			return null;
		}

		public virtual string ToSQLString(PnPIdent ident)
		{
			// Delimited identifiers are quoted through PnPDatabase.ToSQLIdentifier. Others are
			// written out exactly as stored.
			return ident.Delimited ? PnPDatabase.ToSQLIdentifier(ident.Body) : ident.Body;
		}
	}
}
