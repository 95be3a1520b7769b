/*
 * Carries a persist action, its database and a row-id map to event handlers. The map is stored and
 * returned as the same instance the caller passed, so changes through RowIdsSet reach the caller's
 * dictionary.
 */
using System;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
    public class PnPDatabasePersistActionEventArgs
    {
        private PnPDatabasePersistAction m_action;
        private PnPDatabase m_db;
        private Dictionary<int, int> m_rowids;

        public PnPDatabasePersistActionEventArgs(PnPDatabasePersistAction action, Dictionary<int, int> rowids, PnPDatabase db)
        {
            m_action = action;
            m_db = db;
            m_rowids = rowids;
        }

        public PnPDatabase Database
        {
            get { return m_db; }
        }

        public PnPDatabasePersistAction Action
        {
            get { return m_action; }
        }

        public Dictionary<int, int> RowIdsSet
        {
            get { return m_rowids; }
        }
    }

}
