namespace Autodesk.ProcessPower.PartsRepository.Catalog
{
	/// <summary>
	/// The wall thickness mapping of a pipe part catalog.
	/// </summary>
	public class WallThicknessMappingTable
	{
		private PipePartCatalog m_catalog;

		internal WallThicknessMappingTable(PipePartCatalog catalog)
		{
			m_catalog = catalog;
		}

		public PipePartCatalog Catalog
		{
			get { return m_catalog; }
		}
	}
}
