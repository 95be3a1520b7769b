/*
 * Builds pipe part catalogs on top of the shared repository base, whose CreatePart overrides here
 * return CatalogPart objects. Instances come only from the three static factories because the
 * constructor is private. CreateCatalog builds a new database from a template, CreateCopy copies
 * another catalog's database to a new link, and OpenCatalog opens an existing file. Each instance
 * creates its own wall thickness mapping table before any database is attached.
 */
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Catalog
{
	public class PipePartCatalog: PartsRepository
	{
        private WallThicknessMappingTable m_wtmap;
        public static string DataFileExtension = "pcat"; //Extension for Part catalog

		/// <summary>
		/// Private so that callers go through the factories, which attach or open the database
		/// right after construction.
		/// </summary>
		private PipePartCatalog() : base()
		{
			m_wtmap = new WallThicknessMappingTable(this);
		}

		public static PipePartCatalog CreateCatalog(string name, PnPDatabaseLink dblink, string template)
		{
			PnPDatabase db = PartsRepository.CreateRepositoryDatabase(name, dblink, template, typeof(PipePartCatalog));
			PipePartCatalog cat = new PipePartCatalog();
			cat.InitizeRepository(db, name, typeof(PipePartCatalog).ToString());
			return cat;
		}

        public static PipePartCatalog CreateCopy(string name, PnPDatabaseLink dblink, PipePartCatalog s_cat)
        {
            PnPDatabase db = PnPDatabase.CreateCopy(dblink, s_cat.Database);
            PipePartCatalog cat = new PipePartCatalog();
            cat.InitizeRepository(db, name, typeof(PipePartCatalog).ToString());
            return cat;
        }

		public static PipePartCatalog OpenCatalog(string specfile)
		{
			PipePartCatalog cat = new PipePartCatalog();
			cat.OpenRepository(specfile);
			return cat;
		}

		public WallThicknessMappingTable WallThicknessMappingTable
		{
			get
			{
				return m_wtmap;
			}
		}

		internal override void AttachDatabase(PnPDatabase db)
		{
			base.AttachDatabase(db);
		}

		internal override Part CreatePart(PnPRow row)
		{
			return new CatalogPart(this, row);
		}

		internal override Part CreatePart(int rowid)
		{
			return new CatalogPart(this, rowid);
		}
	}
}
