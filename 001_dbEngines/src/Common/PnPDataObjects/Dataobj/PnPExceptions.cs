using System;
using Autodesk.ProcessPower.DataObjects.Expression;
using Autodesk.ProcessPower.DataObjects.DataTypes;

namespace Autodesk.ProcessPower.DataObjects
{
/// <summary>
/// Exception raised while processing a query expression.
/// </summary>
public class PnPExpressionException : PnPException
{
	
	/// <summary>
	/// Constructor to be used if there is no syntax error - SyntaxErrorPosition will be 0.
	/// </summary>
	/// <param name="err">The PnPSQLError code</param>
	public PnPExpressionException(EQryError err)
		: base(PnPCompletionStatus.QueryProcessingError, string.Empty)
	{
		m_err = err;
		m_expression = null;
		m_position = 0;
	}

	/// <summary>
	/// Constructor to be used if there is a syntax error
	/// </summary>
	/// <param name="err">The PnPSQLError code</param>
	/// <param name="str">The expression string</param>
	/// <param name="position">The syntax error position</param>
	public PnPExpressionException(EQryError err, string str, int position)
		: base(PnPCompletionStatus.QueryProcessingError, string.Empty)
	{
		m_err = err;
		m_expression = str;
		m_position = position;
	}

	/// <summary>
	/// The error code
	/// </summary>
	public EQryError ExpressionErrorCode
	{
		get { return(m_err); }
	}


	/// <summary>
	/// The expression string
	/// </summary>
	public string ExpressionString
	{
		get { return (m_expression); }
	}

	/// <summary>
	/// Returns position in expression.
	/// </summary>
	public int SyntaxErrorPosition
	{
		get { return(m_position); }
	}

	public override string Message
	{
		get
		{
		    if (SyntaxErrorPosition == 0)
			return string.Format("{0} ({1})", m_err.ToString(), base.Message);
		    else // syntax error
			return string.Format("{0}, pos = {1}, err = {2}",
						ExpressionString, SyntaxErrorPosition, ExpressionErrorCode);
		}
	}

	private  EQryError	m_err;
	private string m_expression;
	private int m_position;
}
}
