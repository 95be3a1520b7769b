/*
 * Runtime operator objects evaluate query expressions on already-computed operand values, one
 * class per operator and operand type. Arithmetic classes override exeArithm and return a boxed
 * Int32, Int64 or double; comparison classes override exeCompare and return a bool. Both operands
 * are converted with System.Convert to the class's type, and doubles are converted with the
 * invariant culture. Integer division by zero is turned into a PnPExpressionException with
 * eQrySQLDATAZERODIV. Guid comparisons delegate to GuidCompare from the base class, and the
 * Comparable forms use the first operand's IComparable.CompareTo.
 */
using System;
using System.Globalization;

namespace Autodesk.ProcessPower.DataObjects.Expression {
class QryRTIntAdd : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		// Convert.ToInt32 rounds a double operand to the nearest integer, with halves going to the
		// even neighbour, so 2.5 becomes 2 and 3.5 becomes 4 before the addition; a value outside
		// the Int32 range makes Convert throw OverflowException.
		return (Convert.ToInt32(op1) + Convert.ToInt32(op2));
		}
}

class QryRTInt64Add : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return (Convert.ToInt64(op1) + Convert.ToInt64(op2));
		}
}

class QryRTDoubleAdd : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		// Because of the invariant culture, a string operand such as "1.5" is read as one and a
		// half whatever the thread's culture.
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) + (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTIntSub : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return (Convert.ToInt32(op1) - Convert.ToInt32(op2));
		}
}

class QryRTInt64Sub : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return (Convert.ToInt64(op1) - Convert.ToInt64(op2));
		}
}

class QryRTDoubleSub : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) - (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTIntMul : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return (Convert.ToInt32(op1) * Convert.ToInt32(op2));
		}
}

class QryRTInt64Mul : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return ((Convert.ToInt64(op1) * Convert.ToInt64(op2)));
		}
}

class QryRTDoubleMul : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) * (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTIntDiv : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		// Integer division truncates toward zero, so 7 / 2 gives 3 and -7 / 2 gives -3. Only
		// DivideByZeroException is translated; any other exception from Convert or the division
		// reaches the caller unchanged.
		try
			{
			return (Convert.ToInt32(op1) / Convert.ToInt32(op2));
			}
		catch (System.DivideByZeroException)
			{
			// This constructor stores no expression string, so SyntaxErrorPosition is 0 and
			// Message shows the error code followed by the base message.
			throw ( new PnPExpressionException(EQryError.eQrySQLDATAZERODIV) );
			}
		}
}

class QryRTInt64Div : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		// This is the same translation as the Int32 form, applied after both operands are widened
		// to Int64.
		try
			{
			return (Convert.ToInt64(op1) / Convert.ToInt64(op2));
			}
		catch (System.DivideByZeroException)
			{
			throw ( new PnPExpressionException(EQryError.eQrySQLDATAZERODIV) );
			}
		}
}

class QryRTDoubleDiv : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		try
			{
			return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) / (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
			}
		catch (System.DivideByZeroException)
			{
			throw ( new PnPExpressionException(EQryError.eQrySQLDATAZERODIV) );
			}
		}
}

class QryRTIntUMinus : QryRTArithm
{
	/// <summary>
	/// Unary operators keep the two-operand signature, but op2 is never read, so a caller may pass
	/// any value for it.
	/// </summary>
	internal override object exeArithm(object op1, object op2)
		{
		return (-Convert.ToInt32(op1));
		}
}

class QryRTInt64UMinus : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return (-Convert.ToInt64(op1));
		}
}

class QryRTDoubleUMinus : QryRTArithm
{
	internal override object exeArithm(object op1, object op2)
		{
		return (-(double)Convert.ToDouble(op1, CultureInfo.InvariantCulture));
		}
}

class QryRTIntGeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		// The Int comparisons round both sides to Int32 first, so 3.4 and 2.6 both become 3 and
		// this reports true.
		return (Convert.ToInt32(op1) >= Convert.ToInt32(op2));
		}
}

class QryRTInt64Geq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt64(op1) >= Convert.ToInt64(op2));
		}
}

class QryRTDoubleGeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) >= (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTGuidGeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		// The Guid forms test only the value GuidCompare returns for the pair.
		return (GuidCompare(op1, op2) >= 0);
		}
}

class QryRTComparableGeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		// When op1 is null or does not implement IComparable, the result is false. Otherwise op1's
		// own CompareTo decides, and the built-in types throw ArgumentException when op2 is of a
		// different type.
		IComparable op = (op1 as IComparable);
		
		return (op != null && (op.CompareTo(op2) >= 0));
		}
}

class QryRTIntGtr : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt32(op1) > Convert.ToInt32(op2));
		}
}

class QryRTInt64Gtr : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt64(op1) > Convert.ToInt64(op2));
		}
}

class QryRTDoubleGtr : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		// Any ordered comparison with NaN is false, so the double Gtr, Geq, Lss, Leq and Eq forms
		// all return false for NaN, while DoubleNeq returns true.
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) > (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTGuidGtr : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		 return (GuidCompare(op1, op2) > 0);
		}
}

class QryRTComparableGtr : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		IComparable op = (op1 as IComparable);
		
		 return (op != null && (op.CompareTo(op2) > 0));
		}
}

class QryRTIntEq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt32(op1) == Convert.ToInt32(op2));
		}
}

class QryRTInt64Eq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt64(op1) == Convert.ToInt64(op2));
		}
}

class QryRTDoubleEq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		// Equality is exact: 0.1 + 0.2 compared with 0.3 gives false, because the two doubles
		// differ in the last bit.
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) == (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTGuidEq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		 return (GuidCompare(op1, op2) == 0);
		}
}

class QryRTComparableEq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		IComparable op = (op1 as IComparable);
		
		 return (op != null && (op.CompareTo(op2) == 0));
		}
}

class QryRTIntLss : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt32(op1) < Convert.ToInt32(op2));
		}
}

class QryRTInt64Lss : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt64(op1) < Convert.ToInt64(op2));
		}
}

class QryRTDoubleLss : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) < (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTGuidLss : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		 return (GuidCompare(op1, op2) == -1);
		}
}

class QryRTComparableLss : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		IComparable op = (op1 as IComparable);
		
		 return (op != null && (op.CompareTo(op2) < 0));
		}
}

class QryRTIntLeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt32(op1) <= Convert.ToInt32(op2));
		}
}

class QryRTInt64Leq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (Convert.ToInt64(op1) <= Convert.ToInt64(op2));
		}
}

class QryRTDoubleLeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return ((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) <= (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture));
		}
}

class QryRTGuidLeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		 // The operands are swapped here. op1 <= op2 is tested as GuidCompare(op2, op1) >= 0,
		 // meaning op2 is at least op1.
		 return (GuidCompare(op2, op1) >= 0);
		}
}

class QryRTComparableLeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		IComparable op = (op1 as IComparable);
		
		 return (op != null && (op.CompareTo(op2) <= 0));
		}
}

class QryRTIntNeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (!(Convert.ToInt32(op1) == Convert.ToInt32(op2)));
		}
}

class QryRTInt64Neq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (!(Convert.ToInt64(op1) == Convert.ToInt64(op2)));
		}
}

class QryRTDoubleNeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		return (!((double)Convert.ToDouble(op1, CultureInfo.InvariantCulture) == (double)Convert.ToDouble(op2, CultureInfo.InvariantCulture)));
		}
}

class QryRTGuidNeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		 return (GuidCompare(op1, op2) != 0);
		}
}

class QryRTComparableNeq : QryRTCompare
{
	internal override bool exeCompare(object op1, object op2)
		{
		// Because a null or non-comparable op1 yields false, QryRTComparableEq and
		// QryRTComparableNeq both return false for such an operand rather than being opposites.
		IComparable op = (op1 as IComparable);
		
		 return (op != null && (op.CompareTo(op2) != 0));
		}
}

}
