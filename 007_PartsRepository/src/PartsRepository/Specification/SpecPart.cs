using System;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
	/// <summary>
	/// A part of a pipe part specification.
	/// </summary>
	public class SpecPart : Part
	{
		internal SpecPart(PipePartSpecification spec, PnPRow row) : base(spec, row)
		{
		}

		internal SpecPart(PipePartSpecification spec, int rowid) : base(spec, rowid)
		{
		}

		/// <summary>
		/// Name of the catalog the part was taken from.
		/// </summary>
		public string CatalogId
		{
			get { return Convert.ToString(this[PipePartSpecification.PropCatalogId]); }
			set { this[PipePartSpecification.PropCatalogId] = value; }
		}
	}
}
