/*
 * Runs the comparison and arithmetic operators of query expressions at runtime by choosing, for
 * each operator, an implementation that matches the operands' kind. Kind ranks a pair of values as
 * int, long, double, Guid or other, taking the wider numeric rank of the two. Compare and Execute
 * both use that rank as an index into a per-operator table of implementations. ResultType applies
 * the same numeric ranking to two types to give the static result type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Autodesk.ProcessPower.DataObjects.Expression
{
	/// <summary>
	/// Base of the runtime comparisons (Const.cs); Compare picks the one for the operands' kind.
	/// </summary>
	internal abstract class QryRTCompare
	{
		internal abstract bool exeCompare(object op1, object op2);

		// per node type, one operator for each kind of QryRTArithm.Kind: int, long, double, Guid, IComparable
		private static readonly Dictionary<EQryNodeType, QryRTCompare[]> s_ops = new Dictionary<EQryNodeType, QryRTCompare[]>
		{
			{ EQryNodeType.eQryEq,  new QryRTCompare[] { new QryRTIntEq(),  new QryRTInt64Eq(),  new QryRTDoubleEq(),  new QryRTGuidEq(),  new QryRTComparableEq() } },
			{ EQryNodeType.eQryNeq, new QryRTCompare[] { new QryRTIntNeq(), new QryRTInt64Neq(), new QryRTDoubleNeq(), new QryRTGuidNeq(), new QryRTComparableNeq() } },
			{ EQryNodeType.eQryLss, new QryRTCompare[] { new QryRTIntLss(), new QryRTInt64Lss(), new QryRTDoubleLss(), new QryRTGuidLss(), new QryRTComparableLss() } },
			{ EQryNodeType.eQryLeq, new QryRTCompare[] { new QryRTIntLeq(), new QryRTInt64Leq(), new QryRTDoubleLeq(), new QryRTGuidLeq(), new QryRTComparableLeq() } },
			{ EQryNodeType.eQryGtr, new QryRTCompare[] { new QryRTIntGtr(), new QryRTInt64Gtr(), new QryRTDoubleGtr(), new QryRTGuidGtr(), new QryRTComparableGtr() } },
			{ EQryNodeType.eQryGeq, new QryRTCompare[] { new QryRTIntGeq(), new QryRTInt64Geq(), new QryRTDoubleGeq(), new QryRTGuidGeq(), new QryRTComparableGeq() } },
		};

		internal static bool Compare(EQryNodeType op, object v1, object v2)
		{
			// Kind 4 means neither operand is a Guid and at least one is not a recognised numeric
			// type, so v2 is converted to v1's type and both go through the IComparable
			// comparison.
			int kind = QryRTArithm.Kind(v1, v2);
			try
			{
				if (kind == 4 && v1.GetType() != v2.GetType())
					v2 = Convert.ChangeType(v2, v1.GetType(), CultureInfo.InvariantCulture);
				return s_ops[op][kind].exeCompare(v1, v2);
			}
			catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
			{
				// Conversion, cast and overflow failures, whether from ChangeType above or from
				// the operator itself, are reported as a type mismatch in the expression.
				throw new PnPExpressionException(EQryError.eQryErSynTypeMatch);
			}
		}

		internal static int GuidCompare(object op1, object op2)
		{
			int c = PnPHelpers.GetGuid(op1).CompareTo(PnPHelpers.GetGuid(op2));
			// Reduces the Guid comparison result to -1, 0 or 1.
			return c < 0 ? -1 : (c > 0 ? 1 : 0);
		}
	}

	/// <summary>
	/// Base of the runtime arithmetic (Const.cs); Execute picks the one for the operands' kind.
	/// </summary>
	internal abstract class QryRTArithm
	{
		internal abstract object exeArithm(object op1, object op2);

		// per node type, one operator for int, long and double operands
		private static readonly Dictionary<EQryNodeType, QryRTArithm[]> s_ops = new Dictionary<EQryNodeType, QryRTArithm[]>
		{
			{ EQryNodeType.eQryAdd,    new QryRTArithm[] { new QryRTIntAdd(),    new QryRTInt64Add(),    new QryRTDoubleAdd() } },
			{ EQryNodeType.eQrySub,    new QryRTArithm[] { new QryRTIntSub(),    new QryRTInt64Sub(),    new QryRTDoubleSub() } },
			{ EQryNodeType.eQryMul,    new QryRTArithm[] { new QryRTIntMul(),    new QryRTInt64Mul(),    new QryRTDoubleMul() } },
			{ EQryNodeType.eQryDiv,    new QryRTArithm[] { new QryRTIntDiv(),    new QryRTInt64Div(),    new QryRTDoubleDiv() } },
			{ EQryNodeType.eQryUMinus, new QryRTArithm[] { new QryRTIntUMinus(), new QryRTInt64UMinus(), new QryRTDoubleUMinus() } },
		};

		internal static object Execute(EQryNodeType op, object v1, object v2)
		{
			int kind = Kind(v1, v2);
			// Arithmetic exists only for the three numeric kinds, so a Guid or non-numeric operand
			// is a type mismatch.
			if (kind > 2)
				throw new PnPExpressionException(EQryError.eQryErSynTypeMatch);
			return s_ops[op][kind].exeArithm(v1, v2);
		}

		/// <summary>
		/// 0 int, 1 long, 2 double, 3 Guid, 4 other (IComparable)
		/// </summary>
		internal static int Kind(object v1, object v2)
		{
			if (v1 is Guid || v2 is Guid)
				return 3;
			// Example: short and long rank 0 and 1, giving kind 1 and the long operator. int and
			// decimal give kind 2 and the double operator.
			int k1 = NumKind(v1.GetType()), k2 = NumKind(v2.GetType());
			return (k1 < 0 || k2 < 0) ? 4 : Math.Max(k1, k2);
		}

		internal static Type ResultType(Type t1, Type t2)
		{
			int k1 = t1 == null ? -1 : NumKind(t1), k2 = t2 == null ? -1 : NumKind(t2);
			if (k1 < 0 || k2 < 0)
				return null;
			// The same ranking picks the result type. int with uint gives long, and any floating
			// or decimal type gives double. A null or non-numeric type yields null.
			return new Type[] { typeof(int), typeof(long), typeof(double) }[Math.Max(k1, k2)];
		}

		internal static int NumKind(Type t)
		{
			switch (System.Type.GetTypeCode(t))
			{
				case TypeCode.Byte: case TypeCode.SByte: case TypeCode.Int16: case TypeCode.UInt16: case TypeCode.Int32:
					return 0;
				// UInt32 is ranked with long because its values do not all fit in int. UInt64 is
				// ranked as long too.
				case TypeCode.UInt32: case TypeCode.Int64: case TypeCode.UInt64:
					return 1;
				case TypeCode.Single: case TypeCode.Double: case TypeCode.Decimal:
					return 2;
			}
			return -1;
		}
	}
}
