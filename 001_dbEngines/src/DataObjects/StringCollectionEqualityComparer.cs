/*
 * Two collections are equal when they hold the same strings in the same order, with letters
 * compared regardless of case. The hash follows the same rule, so equal collections can key a
 * dictionary or set.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.DataObjects
{
	/// <summary>
	/// Compares string collections item by item, ignoring case as identifiers are compared.
	/// </summary>
	internal class StringCollectionEqualityComparer : IEqualityComparer<StringCollection>
	{
		public bool Equals(StringCollection x, StringCollection y)
		{
			// Two nulls are equal, but a null and a collection are not.
			if (x == null || y == null)
				return x == y;
			if (x.Count != y.Count)
				return false;
			for (int i = 0; i < x.Count; i++)
			{
				if (!StringComparer.OrdinalIgnoreCase.Equals(x[i], y[i]))
					return false;
			}
			return true;
		}

		public int GetHashCode(StringCollection obj)
		{
			int hash = 17;
			foreach (string s in obj)
				hash = hash * 31 + (s == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(s));
			return hash;
		}
	}
}
