/*
 * Holds two separate PnPSyncTables collections, one for tables and one for relationships, created
 * at construction and exposed through get-only properties.
 */
namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
	public sealed class PnPSyncConfiguration
	{
	
	#region Attributes
		PnPSyncTables m_tables;
		PnPSyncTables m_relationships;
	#endregion

	public PnPSyncConfiguration()
	{
		// Both are created here, so Tables and Relationships are never null.
		m_tables = new PnPSyncTables();
		m_relationships = new PnPSyncTables();
	}
	#region Properties

		public PnPSyncTables Tables{ get { return m_tables; }}
		public PnPSyncTables Relationships{ get { return m_relationships; }}

	#endregion

}
}
