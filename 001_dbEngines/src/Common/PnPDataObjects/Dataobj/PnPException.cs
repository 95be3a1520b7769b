using System;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
/// <summary>
/// Exception raised by the data objects. ErrorCode tells what failed; Parameters name the
/// table, column, relationship type, role or version concerned.
/// </summary>
public class PnPException : Exception
{
	public const string PARAM_TABLENAME = "TableName";
	public const string PARAM_COLUMNNAME = "ColumnName";
	public const string PARAM_VERSION = "Version";
	public const string PARAM_RELATIONSHIPTYPE = "RelationshipType";
	public const string PARAM_ROLENAME = "RoleName";

	private PnPCompletionStatus m_status;
	private Dictionary<string, string> m_params = new Dictionary<string, string>();

	public PnPException(PnPCompletionStatus status, string message)
		: base(message)
	{
		m_status = status;
	}

	public PnPException(PnPCompletionStatus status, string message, Exception inner)
		: base(message, inner)
	{
		m_status = status;
	}

	/// <summary>
	/// The completion status of the failed operation.
	/// </summary>
	public PnPCompletionStatus ErrorCode
	{
		get { return m_status; }
	}

	/// <summary>
	/// Named parameters of the error (PARAM_... keys).
	/// </summary>
	public Dictionary<string, string> Parameters
	{
		get { return m_params; }
	}

	public override string Message
	{
		get
		{
			string msg = base.Message;
			if (string.IsNullOrEmpty(msg))
				msg = m_status.ToString();
			foreach (KeyValuePair<string, string> p in m_params)
				msg += string.Format(", {0} = {1}", p.Key, p.Value);
			return msg;
		}
	}

	public static PnPException Create(PnPCompletionStatus status)
	{
		return new PnPException(status, status.ToString());
	}

	public static PnPException Create(PnPCompletionStatus status, Exception ex)
	{
		return Create(status, ex, null, null);
	}

	public static PnPException Create(PnPCompletionStatus status, string tabname)
	{
		return Create(status, null, tabname, null);
	}

	public static PnPException Create(PnPCompletionStatus status, string tabname, string colname)
	{
		return Create(status, null, tabname, colname);
	}

	// colname is optional so that Create(status, null, name) binds to (status, string, string)
	public static PnPException Create(PnPCompletionStatus status, Exception ex, string tabname, string colname = null)
	{
		PnPException pex = new PnPException(status, status.ToString(), ex);
		if (tabname != null)
			pex.Parameters[PARAM_TABLENAME] = tabname;
		if (colname != null)
			pex.Parameters[PARAM_COLUMNNAME] = colname;
		return pex;
	}
}
}
