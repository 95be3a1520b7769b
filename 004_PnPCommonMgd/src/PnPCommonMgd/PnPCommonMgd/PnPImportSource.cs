using System;
using System.Collections.Specialized;

namespace Autodesk.ProcessPower.Common
{
	/// <summary>
	/// A source of rows to import: a file whose columns are property names.
	/// </summary>
	public abstract class PnPImportSource : IDisposable
	{
		/// <summary>
		/// Opens the source.
		/// </summary>
		/// <param name="propertyNames">the property names when the source has no header row; null to read them from it</param>
		public abstract void Prepare(StringCollection propertyNames);

		public abstract StringCollection getPropertyNames();

		public virtual void Dispose()
		{
		}
	}
}
