using System.Collections;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
	public interface PnPIndexedCollection<T> : ICollection<T>, IEnumerable<T>, IEnumerable
	{
		#region Public Indexers

		/// <summary>
		/// Gets the object at the specified index
		/// </summary>
		T this[int idx]
		{
			get; 
		}

		#endregion

	}
}
