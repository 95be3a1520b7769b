using System;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	/// <summary>
	/// An identifier of an expression: its text and whether it was written in double quotes.
	/// A value type: the lexer hands out the same identifier again and again.
	/// </summary>
	public struct PnPIdent
	{
		private string	m_body;
		private bool	m_delimited;

		public PnPIdent(string body)
		{
			m_body = body;
			m_delimited = false;
		}

		public string Body
		{
			get { return m_body; }
			set { m_body = value; }
		}

		public bool Delimited
		{
			get { return m_delimited; }
			set { m_delimited = value; }
		}

		public override bool Equals(object obj)
		{
			// Bodies compare case-insensitively and Delimited is ignored, so quoted "Abc" equals
			// unquoted abc. GetHashCode uses the same comparer so the two stay consistent.
			return obj is PnPIdent && string.Equals(m_body, ((PnPIdent)obj).m_body, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			return m_body == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(m_body);
		}

		public override string ToString()
		{
			return m_body;
		}
	}
}
