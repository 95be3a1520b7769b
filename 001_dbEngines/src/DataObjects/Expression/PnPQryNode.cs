/*
 * Builds and runs the expression tree: each node is prepared with the object it reads from, to
 * settle value types, then executed for a value (prepareSExpr/executeSExpr) or a truth value
 * (prepareBExpr/executeBExpr). Composite nodes recurse into their children, and null and
 * DBNull.Value are treated alike throughout: comparisons, IN and LIKE give false on them, while
 * arithmetic and concatenation give DBNull. ToSQLString turns a tree back into SQL text, letting a
 * PnPSQLFormatter replace the text of any node before the node's own MakeSQLString is used. Clone
 * copies whole subtrees through the CopyFrom chain.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	/// <summary>
	/// A node of the expression tree the parser builds. Value expressions are prepared and evaluated
	/// with prepareSExpr/executeSExpr, conditions with prepareBExpr/executeBExpr; the object passed
	/// along is what the productions' references read from (a row, a part...).
	/// </summary>
	public abstract class PnPQryNode
	{
		/// <summary>
		/// Used whenever ToSQLString is given a null formatter; one instance serves every node.
		/// </summary>
		private static readonly PnPSQLFormatter s_formatter = new PnPSQLFormatter();
		private int m_position;

		public int Position
		{
			get { return m_position; }
			set { m_position = value; }
		}

		public abstract EQryNodeType Type();

		/// <summary>
		/// MemberwiseClone copies the child references too, so CopyFrom then replaces them with
		/// clones; without that step the copy would share subtrees with the original.
		/// </summary>
		public virtual object Clone()
		{
			PnPQryNode node = (PnPQryNode)MemberwiseClone();
			node.CopyFrom(this);
			return node;
		}

		/// <summary>
		/// Each override calls base.CopyFrom first and then copies its own fields; an argument of
		/// another node type is ignored at that level.
		/// </summary>
		public virtual void CopyFrom(object o)
		{
			PnPQryNode other = o as PnPQryNode;
			if (other != null)
				m_position = other.m_position;
		}

		/// <summary>
		/// The value defaults and the truth defaults call each other, so every concrete node must
		/// override prepareSExpr or prepareBExpr, and likewise one of the execute pair. A node that
		/// only answers truth values reports bool as its type.
		/// </summary>
		public virtual void prepareSExpr(ref Type t, object o)
		{
			prepareBExpr(o);
			t = typeof(bool);
		}

		public virtual object executeSExpr(object o)
		{
			return executeBExpr(o);
		}

		/// <summary>
		/// A value-only node is prepared as a condition by preparing it as a value and dropping the
		/// type.
		/// </summary>
		public virtual void prepareBExpr(object o)
		{
			Type t = null;
			prepareSExpr(ref t, o);
		}

		/// <summary>
		/// Only a boxed true counts as true: null, DBNull, numbers and strings all give false, so a
		/// column holding 1 used as a condition is false.
		/// </summary>
		public virtual bool executeBExpr(object o)
		{
			object v = executeSExpr(o);
			return v is bool && (bool)v;
		}

		/// <summary>
		/// SQL text of the node: the formatter's text if it gives one, else the default text.
		/// </summary>
		public string ToSQLString(PnPSQLFormatter fmt)
		{
			// The formatter is asked first for every node, so it can take over any subtree; a null
			// answer means the node's own text is used.
			if (fmt == null)
				fmt = s_formatter;
			return fmt.ToSQLString(this) ?? MakeSQLString(fmt);
		}

		/// <summary>
		/// fmt is never null here because ToSQLString substitutes the shared formatter, so children
		/// are rendered with the same formatter.
		/// </summary>
		protected abstract string MakeSQLString(PnPSQLFormatter fmt);

		/// <summary>
		/// Null-safe clone for optional children such as the LIKE escape.
		/// </summary>
		internal static PnPQryNode CloneNode(PnPQryNode node)
		{
			return node == null ? null : (PnPQryNode)node.Clone();
		}

		internal static bool IsNull(object v)
		{
			return v == null || v == DBNull.Value;
		}
	}

	public abstract class PnPQryUnary : PnPQryNode
	{
		protected PnPQryNode m_pChild;

		public PnPQryNode Child
		{
			get { return m_pChild; }
			set { m_pChild = value; }
		}

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryUnary other = o as PnPQryUnary;
			if (other != null)
				m_pChild = CloneNode(other.m_pChild);
		}
	}

	public abstract class PnPQryBinary : PnPQryNode
	{
		protected PnPQryNode m_pLeft;
		protected PnPQryNode m_pRight;

		public PnPQryNode Left
		{
			get { return m_pLeft; }
			set { m_pLeft = value; }
		}

		public PnPQryNode Right
		{
			get { return m_pRight; }
			set { m_pRight = value; }
		}

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryBinary other = o as PnPQryBinary;
			if (other != null)
			{
				m_pLeft = CloneNode(other.m_pLeft);
				m_pRight = CloneNode(other.m_pRight);
			}
		}

		/// <summary>
		/// Parentheses keep the grouping of the tree whatever the operator precedence: an Add whose
		/// left child is Mul(a, b) and right child is c gives ((a * b) + c). Both children must be
		/// set.
		/// </summary>
		protected string BinarySQLString(PnPSQLFormatter fmt, string op)
		{
			return "(" + m_pLeft.ToSQLString(fmt) + " " + op + " " + m_pRight.ToSQLString(fmt) + ")";
		}
	}

	public class PnPQryAnd : PnPQryBinary
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryAnd; }

		/// <summary>
		/// Both sides are prepared even though execution may skip the right one.
		/// </summary>
		public override void prepareBExpr(object o)
		{
			m_pLeft.prepareBExpr(o);
			m_pRight.prepareBExpr(o);
		}

		/// <summary>
		/// Short-circuits: the right side is not evaluated when the left is false.
		/// </summary>
		public override bool executeBExpr(object o)
		{
			return m_pLeft.executeBExpr(o) && m_pRight.executeBExpr(o);
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return BinarySQLString(fmt, "AND"); }
	}

	public class PnPQryOr : PnPQryBinary
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryOr; }

		public override void prepareBExpr(object o)
		{
			m_pLeft.prepareBExpr(o);
			m_pRight.prepareBExpr(o);
		}

		/// <summary>
		/// Short-circuits: the right side is not evaluated when the left is true.
		/// </summary>
		public override bool executeBExpr(object o)
		{
			return m_pLeft.executeBExpr(o) || m_pRight.executeBExpr(o);
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return BinarySQLString(fmt, "OR"); }
	}

	public class PnPQryNot : PnPQryUnary
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryNot; }

		public override void prepareBExpr(object o)
		{
			m_pChild.prepareBExpr(o);
		}

		/// <summary>
		/// Plain negation, not three-valued: a comparison with NULL is false, so NOT (x = 1) is
		/// true when x is NULL.
		/// </summary>
		public override bool executeBExpr(object o)
		{
			return !m_pChild.executeBExpr(o);
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return "NOT (" + m_pChild.ToSQLString(fmt) + ")"; }
	}

	/// <summary>
	/// Comparison of two values; a NULL on either side makes it false.
	/// </summary>
	public abstract class PnPQryCompare : PnPQryBinary
	{
		/// <summary>
		/// SQL text only; the evaluation is chosen by Type() inside QryRTCompare.
		/// </summary>
		protected abstract string Operator { get; }

		/// <summary>
		/// Each side is typed separately; the two types are not checked against each other here.
		/// </summary>
		public override void prepareBExpr(object o)
		{
			Type t1 = null, t2 = null;
			m_pLeft.prepareSExpr(ref t1, o);
			m_pRight.prepareSExpr(ref t2, o);
		}

		public override bool executeBExpr(object o)
		{
			object v1 = m_pLeft.executeSExpr(o);
			object v2 = m_pRight.executeSExpr(o);
			// False rather than unknown, so both x = 1 and x <> 1 are false when x is NULL.
			if (IsNull(v1) || IsNull(v2))
				return false;
			return QryRTCompare.Compare(Type(), v1, v2);
		}

		/// <summary>
		/// No parentheses are added here; AND, OR and NOT add their own around a comparison.
		/// </summary>
		protected override string MakeSQLString(PnPSQLFormatter fmt)
		{
			return m_pLeft.ToSQLString(fmt) + " " + Operator + " " + m_pRight.ToSQLString(fmt);
		}
	}

	public class PnPQryEq : PnPQryCompare
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryEq; }
		protected override string Operator { get { return "="; } }
	}

	public class PnPQryNeq : PnPQryCompare
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryNeq; }
		protected override string Operator { get { return "<>"; } }
	}

	public class PnPQryLss : PnPQryCompare
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryLss; }
		protected override string Operator { get { return "<"; } }
	}

	public class PnPQryLeq : PnPQryCompare
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryLeq; }
		protected override string Operator { get { return "<="; } }
	}

	public class PnPQryGtr : PnPQryCompare
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryGtr; }
		protected override string Operator { get { return ">"; } }
	}

	public class PnPQryGeq : PnPQryCompare
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryGeq; }
		protected override string Operator { get { return ">="; } }
	}

	/// <summary>
	/// value IN (list): Right is a PnPQryValExprList.
	/// </summary>
	public class PnPQryIn : PnPQryBinary
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryIn; }

		/// <summary>
		/// One type variable runs through the left operand and then the list, and the list resets
		/// it to null at the end.
		/// </summary>
		public override void prepareBExpr(object o)
		{
			Type t = null;
			m_pLeft.prepareSExpr(ref t, o);
			m_pRight.prepareSExpr(ref t, o);
		}

		public override bool executeBExpr(object o)
		{
			object v = m_pLeft.executeSExpr(o);
			if (IsNull(v))
				return false;
			// Right must be a PnPQryValExprList, or the cast throws. Items are evaluated in order
			// and the first equal one ends the loop; NULL items are skipped, so 1 IN (NULL, 1) is
			// true and NULL IN (1) is false.
			foreach (PnPQryNode node in ((PnPQryValExprList)m_pRight).Values)
			{
				object w = node.executeSExpr(o);
				if (!IsNull(w) && QryRTCompare.Compare(EQryNodeType.eQryEq, v, w))
					return true;
			}
			return false;
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt)
		{
			return m_pLeft.ToSQLString(fmt) + " IN " + m_pRight.ToSQLString(fmt);
		}
	}

	/// <summary>
	/// value LIKE pattern [ESCAPE char]: % matches any text, _ one character; case is ignored.
	/// </summary>
	public class PnPQryLike : PnPQryBinary
	{
		/// <summary>
		/// Optional ESCAPE operand; only the first character of its text is used.
		/// </summary>
		protected PnPQryNode m_pEscape;
		/// <summary>
		/// Cache key for m_regex: the pattern text, a NUL character, then the escape text.
		/// </summary>
		private string m_pattern;
		private Regex m_regex;

		public PnPQryNode Escape
		{
			get { return m_pEscape; }
			set { m_pEscape = value; }
		}

		public override EQryNodeType Type() { return EQryNodeType.eQryLike; }

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryLike other = o as PnPQryLike;
			if (other != null)
				m_pEscape = CloneNode(other.m_pEscape);
		}

		public override void prepareBExpr(object o)
		{
			Type t = null;
			m_pLeft.prepareSExpr(ref t, o);
			m_pRight.prepareSExpr(ref t, o);
			if (m_pEscape != null)
				m_pEscape.prepareSExpr(ref t, o);
		}

		public override bool executeBExpr(object o)
		{
			object v = m_pLeft.executeSExpr(o);
			object p = m_pRight.executeSExpr(o);
			if (IsNull(v) || IsNull(p))
				return false;
			string esc = m_pEscape == null ? null : Convert.ToString(m_pEscape.executeSExpr(o), CultureInfo.InvariantCulture);
			string pattern = Convert.ToString(p, CultureInfo.InvariantCulture);
			// The regex is rebuilt only when the pattern or the escape changes, so a constant
			// pattern is translated once per node; a node made by Clone starts with the same
			// cache.
			if (m_regex == null || pattern + "\0" + esc != m_pattern)
			{
				StringBuilder sb = new StringBuilder("^");
				for (int i = 0; i < pattern.Length; i++)
				{
					char c = pattern[i];
					// An escape character takes the next character literally, % becomes .*, _
					// becomes . and anything else is regex-escaped. With escape '!' the pattern
					// A!%_ becomes ^A%.$, which matches A%x but not Abx. An escape character in
					// the last position protects nothing and is treated as an ordinary character.
					if (!string.IsNullOrEmpty(esc) && c == esc[0] && i + 1 < pattern.Length)
						sb.Append(Regex.Escape(pattern[++i].ToString()));
					else if (c == '%')
						sb.Append(".*");
					else if (c == '_')
						sb.Append('.');
					else
						sb.Append(Regex.Escape(c.ToString()));
				}
				sb.Append('$');
				// The anchors make the whole value match, not just a part of it; Singleline lets %
				// and _ match line breaks as well.
				m_regex = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
				m_pattern = pattern + "\0" + esc;
			}
			// The value is matched as invariant-culture text, so the number 1.5 matches the
			// pattern 1.%.
			return m_regex.IsMatch(Convert.ToString(v, CultureInfo.InvariantCulture));
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt)
		{
			string s = m_pLeft.ToSQLString(fmt) + " LIKE " + m_pRight.ToSQLString(fmt);
			if (m_pEscape != null)
				s += " ESCAPE " + m_pEscape.ToSQLString(fmt);
			return s;
		}
	}

	public class PnPQryIsNull : PnPQryUnary
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryIsNull; }

		public override void prepareBExpr(object o)
		{
			Type t = null;
			m_pChild.prepareSExpr(ref t, o);
		}

		/// <summary>
		/// True for both null and DBNull.Value.
		/// </summary>
		public override bool executeBExpr(object o)
		{
			return IsNull(m_pChild.executeSExpr(o));
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return m_pChild.ToSQLString(fmt) + " IS NULL"; }
	}

	/// <summary>
	/// Arithmetic on numbers (int, long or double, whichever the operands need); NULL gives NULL.
	/// </summary>
	public abstract class PnPQryArithm : PnPQryBinary
	{
		protected abstract string Operator { get; }

		public override void prepareSExpr(ref Type t, object o)
		{
			Type t1 = null, t2 = null;
			m_pLeft.prepareSExpr(ref t1, o);
			m_pRight.prepareSExpr(ref t2, o);
			// QryRTArithm.ResultType combines the two operand types; both children are prepared
			// first, even when one of them reports a null type.
			t = QryRTArithm.ResultType(t1, t2);
		}

		public override object executeSExpr(object o)
		{
			object v1 = m_pLeft.executeSExpr(o);
			object v2 = m_pRight.executeSExpr(o);
			// A NULL operand gives DBNull without calling QryRTArithm, so 1 + NULL is NULL; the
			// operation itself is picked by Type().
			if (IsNull(v1) || IsNull(v2))
				return DBNull.Value;
			return QryRTArithm.Execute(Type(), v1, v2);
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return BinarySQLString(fmt, Operator); }
	}

	public class PnPQryAdd : PnPQryArithm
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryAdd; }
		protected override string Operator { get { return "+"; } }
	}

	public class PnPQrySub : PnPQryArithm
	{
		public override EQryNodeType Type() { return EQryNodeType.eQrySub; }
		protected override string Operator { get { return "-"; } }
	}

	public class PnPQryMul : PnPQryArithm
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryMul; }
		protected override string Operator { get { return "*"; } }
	}

	public class PnPQryDiv : PnPQryArithm
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryDiv; }
		protected override string Operator { get { return "/"; } }
	}

	public class PnPQryUMinus : PnPQryUnary
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryUMinus; }

		public override void prepareSExpr(ref Type t, object o)
		{
			// Negation keeps the type of its operand.
			m_pChild.prepareSExpr(ref t, o);
		}

		public override object executeSExpr(object o)
		{
			object v = m_pChild.executeSExpr(o);
			if (IsNull(v))
				return DBNull.Value;
			// The value goes to QryRTArithm under the eQryUMinus kind, passed as both operands.
			return QryRTArithm.Execute(EQryNodeType.eQryUMinus, v, v);
		}

		/// <summary>
		/// Nesting renders as (- (- x)).
		/// </summary>
		protected override string MakeSQLString(PnPSQLFormatter fmt) { return "(- " + m_pChild.ToSQLString(fmt) + ")"; }
	}

	/// <summary>
	/// String concatenation (||); NULL gives NULL.
	/// </summary>
	public class PnPQryConcat : PnPQryBinary
	{
		public override EQryNodeType Type() { return EQryNodeType.eQryConcat; }

		public override void prepareSExpr(ref Type t, object o)
		{
			Type t1 = null, t2 = null;
			m_pLeft.prepareSExpr(ref t1, o);
			m_pRight.prepareSExpr(ref t2, o);
			// Always typed as string, whatever the operand types.
			t = typeof(string);
		}

		public override object executeSExpr(object o)
		{
			object v1 = m_pLeft.executeSExpr(o);
			object v2 = m_pRight.executeSExpr(o);
			if (IsNull(v1) || IsNull(v2))
				return DBNull.Value;
			// Each side becomes invariant-culture text, so 1.5 || 'm' gives 1.5m on any locale.
			return Convert.ToString(v1, CultureInfo.InvariantCulture) + Convert.ToString(v2, CultureInfo.InvariantCulture);
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return BinarySQLString(fmt, "||"); }
	}

	public class PnPQryLiteral : PnPQryNode
	{
		private object m_data;

		public object Data
		{
			get { return m_data; }
			set { m_data = value; }
		}

		/// <summary>
		/// Null data has no type, so a NULL literal reports a null type from prepareSExpr.
		/// </summary>
		public Type DataType
		{
			get { return m_data == null ? null : m_data.GetType(); }
		}

		public override EQryNodeType Type() { return EQryNodeType.eQryLit; }

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryLiteral other = o as PnPQryLiteral;
			if (other != null)
				m_data = other.m_data;
		}

		public override void prepareSExpr(ref Type t, object o)
		{
			t = DataType;
		}

		public override object executeSExpr(object o)
		{
			// A null payload is returned as DBNull.Value, so callers see only one form of NULL.
			return m_data ?? DBNull.Value;
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return ToSQLLiteral(m_data); }

		/// <summary>
		/// A value as literal text that the expression parser reads back.
		/// </summary>
		public static string ToSQLLiteral(object val)
		{
			// The checks run in order: NULL, bool, Guid, floating point, other numbers, then
			// quoted text.
			if (IsNull(val))
				return "NULL";
			if (val is bool)
				return (bool)val ? "TRUE" : "FALSE";
			if (val is Guid)
				return "GUID'" + val.ToString() + "'";
			if (val is double || val is float)
				return Convert.ToDouble(val).ToString("R", CultureInfo.InvariantCulture);
			// Enums are kept out of the numeric case, so they fall through and are quoted under
			// their names.
			if (QryRTArithm.NumKind(val.GetType()) >= 0 && !val.GetType().IsEnum)
				return Convert.ToString(val, CultureInfo.InvariantCulture);
			// Embedded quotes are doubled: it's becomes 'it''s'.
			return "'" + Convert.ToString(val, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
		}
	}

	/// <summary>
	/// A :parameter of the expression.
	/// </summary>
	public class PnPQryParRef : PnPQryNode
	{
		private int m_index;
		private PnPIdent m_name;
		/// <summary>
		/// Until a value is bound, the parameter evaluates to DBNull.
		/// </summary>
		private object m_value = DBNull.Value;

		public int Index
		{
			get { return m_index; }
			set { m_index = value; }
		}

		public PnPIdent Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		/// <summary>
		/// Virtual, so a subclass can supply the value when it is read.
		/// </summary>
		public virtual object Value
		{
			get { return m_value; }
			set { m_value = value; }
		}

		public override EQryNodeType Type() { return EQryNodeType.eQryParRef; }

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryParRef other = o as PnPQryParRef;
			if (other != null)
			{
				m_index = other.m_index;
				m_name = other.m_name;
				m_value = other.m_value;
			}
		}

		public override void prepareSExpr(ref Type t, object o)
		{
			// The type comes from the value bound when prepareSExpr runs; an unbound parameter
			// reports DBNull.
			t = IsNull(Value) ? typeof(DBNull) : Value.GetType();
		}

		public override object executeSExpr(object o)
		{
			return Value;
		}

		/// <summary>
		/// Rendered by name, not by value, so the SQL keeps the :name placeholder.
		/// </summary>
		protected override string MakeSQLString(PnPSQLFormatter fmt) { return ":" + m_name.Body; }
	}

	/// <summary>
	/// A dotted name (schema.name); Name is the last part, Schema the one before it.
	/// </summary>
	public class PnPQryObjectName : PnPQryNode
	{
		/// <summary>
		/// Parts in written order: a.b.c holds a, b and c, so Name is c and Schema is b. A missing
		/// part comes back as an empty identifier, never null.
		/// </summary>
		private List<PnPIdent> m_idents = new List<PnPIdent>();

		public PnPIdent Name
		{
			get { return m_idents.Count > 0 ? m_idents[m_idents.Count - 1] : new PnPIdent(string.Empty); }
		}

		public PnPIdent Schema
		{
			get { return m_idents.Count > 1 ? m_idents[m_idents.Count - 2] : new PnPIdent(string.Empty); }
		}

		public void PushBack(PnPIdent ident)
		{
			m_idents.Add(ident);
		}

		public override EQryNodeType Type() { return EQryNodeType.eQryObjectName; }

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryObjectName other = o as PnPQryObjectName;
			// A new list keeps PushBack on the clone from touching the original; PnPIdent is a
			// struct, so the parts are copied as well.
			if (other != null)
				m_idents = new List<PnPIdent>(other.m_idents);
		}

		public override void prepareSExpr(ref Type t, object o)
		{
			// A name alone carries no value: it reports a null type and evaluates to DBNull.
			t = null;
		}

		public override object executeSExpr(object o)
		{
			return DBNull.Value;
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt)
		{
			// Each part goes through the identifier overload of the formatter, and the parts are
			// joined with dots.
			string[] parts = new string[m_idents.Count];
			for (int i = 0; i < parts.Length; i++)
				parts[i] = fmt.ToSQLString(m_idents[i]);
			return string.Join(".", parts);
		}
	}

	/// <summary>
	/// A reference to a column or property; productions make subclasses that read the value.
	/// </summary>
	public class PnPQryObjectRef : PnPQryNode
	{
		private PnPQryObjectName m_name;

		public PnPQryObjectName Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public override EQryNodeType Type() { return EQryNodeType.eQryObjectRef; }

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryObjectRef other = o as PnPQryObjectRef;
			if (other != null)
				m_name = (PnPQryObjectName)CloneNode(other.m_name);
		}

		public override void prepareSExpr(ref Type t, object o)
		{
			// The base reference reads nothing: it reports a null type and returns DBNull. A
			// subclass made by a production overrides both methods to read from the object passed
			// in.
			t = null;
		}

		public override object executeSExpr(object o)
		{
			return DBNull.Value;
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return m_name.ToSQLString(fmt); }
	}

	/// <summary>
	/// A function call; productions make subclasses that evaluate it.
	/// </summary>
	public class PnPQryFunction : PnPQryNode
	{
		private PnPQryObjectName m_qualifier;
		/// <summary>
		/// Argument nodes; a null list renders as ().
		/// </summary>
		private ArrayList m_args;

		public PnPQryObjectName Qualifier
		{
			get { return m_qualifier; }
			set { m_qualifier = value; }
		}

		public ArrayList ArgumentList
		{
			get { return m_args; }
			set { m_args = value; }
		}

		public override EQryNodeType Type() { return EQryNodeType.eQryFunction; }

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryFunction other = o as PnPQryFunction;
			if (other != null)
			{
				m_qualifier = (PnPQryObjectName)CloneNode(other.m_qualifier);
				// The arguments are cloned one by one with the shared list helper.
				m_args = PnPQryValExprList.CloneList(other.m_args);
			}
		}

		public override void prepareSExpr(ref Type t, object o)
		{
			t = null;
		}

		public override object executeSExpr(object o)
		{
			// As with object references, the base class gives DBNull; a production subclass
			// evaluates the call.
			return DBNull.Value;
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt)
		{
			// The name followed by the argument list, e.g. f(a, 1).
			return m_qualifier.ToSQLString(fmt) + PnPQryValExprList.ListSQLString(m_args, fmt);
		}
	}

	/// <summary>
	/// The list of values of IN.
	/// </summary>
	public class PnPQryValExprList : PnPQryNode
	{
		private ArrayList m_values;

		public ArrayList Values
		{
			get { return m_values; }
			set { m_values = value; }
		}

		public override EQryNodeType Type() { return EQryNodeType.eQryValExprList; }

		public override void CopyFrom(object o)
		{
			base.CopyFrom(o);
			PnPQryValExprList other = o as PnPQryValExprList;
			if (other != null)
				m_values = CloneList(other.m_values);
		}

		public override void prepareSExpr(ref Type t, object o)
		{
			foreach (PnPQryNode node in m_values)
				node.prepareSExpr(ref t, o);
			// Each item is prepared with the shared type variable, which is then reset to null
			// because the list itself has no value type.
			t = null;
		}

		public override object executeSExpr(object o)
		{
			// The list is not a value; PnPQryIn walks Values itself.
			return DBNull.Value;
		}

		protected override string MakeSQLString(PnPSQLFormatter fmt) { return ListSQLString(m_values, fmt); }

		/// <summary>
		/// Null stays null; otherwise each node is cloned into a new list of the same capacity.
		/// </summary>
		internal static ArrayList CloneList(ArrayList nodes)
		{
			if (nodes == null)
				return null;
			ArrayList copy = new ArrayList(nodes.Count);
			foreach (PnPQryNode node in nodes)
				copy.Add(CloneNode(node));
			return copy;
		}

		internal static string ListSQLString(ArrayList nodes, PnPSQLFormatter fmt)
		{
			// Comma-separated items in parentheses, e.g. (1, 'a'); a null or empty list gives ().
			StringBuilder sb = new StringBuilder("(");
			if (nodes != null)
			{
				for (int i = 0; i < nodes.Count; i++)
				{
					if (i > 0)
						sb.Append(", ");
					sb.Append(((PnPQryNode)nodes[i]).ToSQLString(fmt));
				}
			}
			return sb.Append(")").ToString();
		}
	}
}
