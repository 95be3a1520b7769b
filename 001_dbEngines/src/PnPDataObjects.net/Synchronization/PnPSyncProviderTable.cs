using System;
using System.Collections.Specialized;

using Autodesk.ProcessPower.DataObjects.DbEngine;

namespace Autodesk.ProcessPower.DataObjects.Synchronization;

/// <summary>
/// Provides the table-based provider to synchronize records in database
/// </summary>
public class PnPSyncProviderTable : PnPSyncProvider
{
    PnPDbSelectCommand m_delSelectCmd;
    PnPDbSelectCommand m_checkDeletedCmd;
    PnPSyncTableItemProvider m_tblProvider;
    PnPSyncRelationshipItemProvider m_relProvider;

    /// <summary>
    /// Creates a new instance of this class.
    /// </summary>
    /// <param name="db">The database object to operate on.</param>
    /// <param name="xlate">The translator to be used.</param>
    public PnPSyncProviderTable(PnPDatabase db, IPnPSyncXlateProvider xlate) : base(db, xlate)
    {
        m_delSelectCmd = null;
        m_checkDeletedCmd = null;

        m_tblProvider = new PnPSyncTableItemProvider(this);
        m_relProvider = new PnPSyncRelationshipItemProvider(this);
    }

    /// <summary>
    /// Called to have the class initialize itself before a synchronization process starts.
    /// </summary>
    public override void BeginSession()
    {
        base.BeginSession();

        m_tblProvider.BeginSession();
        m_relProvider.BeginSession();
    }

    /// <summary>
    /// Called when a synchronization process has completed so the class
    /// can clean itself.
    /// </summary>
    public override void EndSession(IPnPSyncProvider couple)
    {
        m_tblProvider.EndSession();
        m_relProvider.EndSession();

        if (m_delSelectCmd != null)
        {
            m_delSelectCmd.Dispose();
            m_delSelectCmd = null;
        }

        if (m_checkDeletedCmd != null)
        {
            m_checkDeletedCmd.Dispose();
            m_checkDeletedCmd = null;
        }

        base.EndSession(couple);
    }

    // - - - - - - - - - - - - - - -

    internal PnPDbSelectCommand GetDeletedSelectCmd()
    {
        if (m_delSelectCmd == null)
        {
            // create the command
            StringCollection cols = [];
            cols.Add(PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID);
            cols.Add(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME);
            cols.Add(PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP);

            string filter = null;
            filter = string.Format("{0}=:table AND {1}>:timestamp",
                //column names
                PnPDatabase.ToSQLIdentifier(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME),
                PnPDatabase.ToSQLIdentifier(PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP)
            );

            m_delSelectCmd = Database.DBEngine.CreateSelectCommand(PnPInformationSchema.TOMBSTONE, filter, cols, false, null);
            m_delSelectCmd.Prepare();
            m_delSelectCmd.AddParameter("table", typeof(string), 255);
            m_delSelectCmd.AddParameter("timestamp", typeof(long), -1);
        }

        return m_delSelectCmd;
    }

    internal PnPDbSelectCommand GetCheckDeletedCmd()
    {
        if (m_checkDeletedCmd == null)
        {
            // create the command
            StringCollection cols = [];
            cols.Add(PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID);
            cols.Add(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME);
            cols.Add(PnPInformationSchema.TOMBSTONE_TABLE.TIMESTAMP);

            string filter = null;
            filter = string.Format("{0}=:table AND {1}=:guid",
                //column names
                PnPDatabase.ToSQLIdentifier(PnPInformationSchema.TOMBSTONE_TABLE.CLASSNAME),
                PnPDatabase.ToSQLIdentifier(PnPInformationSchema.TOMBSTONE_TABLE.PNPGUID)
            );

            m_checkDeletedCmd = Database.DBEngine.CreateSelectCommand(PnPInformationSchema.TOMBSTONE, filter, cols, false, null);
            m_checkDeletedCmd.Prepare();
            m_checkDeletedCmd.AddParameter("table", typeof(string), 255);
            m_checkDeletedCmd.AddParameter("guid", typeof(System.Guid), -1);
        }

        return m_checkDeletedCmd;
    }

    /// <summary>
    /// Provides the object to do single table item data synchronization.
    /// </summary>
    /// <remarks>
    /// <para>Single table item data synchronization refers to the process of 
    /// synchronizing individual record in a database table on a field by field 
    /// basis.</para>
    /// <para>The class returned by this property will provide the necessary methods
    /// to find, insert, update, delete and do other operations necessary for such
    /// synchronization.</para>
    /// </remarks>
    public IPnPSyncItemProviderTable TableItemProvider
    {
        get
        {
            return m_tblProvider;
        }
    }

    /// <summary>
    /// Provides the object to do relationship item data synchronization.
    /// </summary>
    /// <remarks>
    /// <para>Relationship item data synchronization refers to the process of 
    /// synchronizing individual records between a source child table and 
    /// a target parent table on a field by field basis.</para>
    /// <para>The class returned by this property will provide the necessary methods
    /// to find, insert, update, delete and do other operations necessary for such
    /// synchronization.</para>
    /// </remarks>
    public IPnPSyncItemProviderTable RelationshipItemProvider
    {
        get
        {
            return m_relProvider;
        }
    }
}
