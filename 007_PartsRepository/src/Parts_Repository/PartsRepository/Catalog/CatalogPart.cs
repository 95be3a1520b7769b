using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Catalog
{
	/// <summary>
	/// A part of a pipe part catalog.
	/// </summary>
	public class CatalogPart : Part
	{
		internal CatalogPart(PipePartCatalog catalog, PnPRow row) : base(catalog, row)
		{
		}

		internal CatalogPart(PipePartCatalog catalog, int rowid) : base(catalog, rowid)
		{
		}
	}
}
