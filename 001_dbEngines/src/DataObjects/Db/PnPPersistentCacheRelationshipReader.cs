using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Data;

namespace Autodesk.ProcessPower.DataObjects
{
    /// <summary>
    /// PnPPersistentCacheRelationshipReader is a class that represents a reader of
    /// relationship collections read from the database, either all of them or
    /// those given by a list of relationship ids, read in batches.
    /// </summary>
    internal class PnPPersistentCacheRelationshipReader : PnPRelationship
    {
        Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbEngine m_dbEngine;
        PnPRowIdArray m_rowids;
        StringCollection m_sellist;
        PnPRelationshipPropertyValues m_propvalues;
        bool m_bOpened;
        IDataReader m_reader;

        //Current position in the rowids list when reading rows in batches.
        //Set to null once it has no more rows.
        System.Collections.Generic.LinkedListNode<int> m_curitem;
        int m_idOrd;
        Dictionary<string, int> m_ordinals;


        //////////////////////////////////////////////////////////////////////
        // Construction/Desctruction


        public PnPPersistentCacheRelationshipReader(
            Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbEngine dbEngine,
            PnPRelationshipType rtype,
            PnPRowIdArray relids)
            : base(rtype)
        {
            m_dbEngine = dbEngine;
            m_rowids = relids;

            m_bOpened = false;
            m_reader = null;

            m_curitem = null;
            m_propvalues = new PnPRelationshipPropertyValues(this);
            MakeOrdinals();
        }
        public PnPPersistentCacheRelationshipReader(
            Autodesk.ProcessPower.DataObjects.DbEngine.PnPDbEngine eng,
            PnPRelationshipType rtype,
            IDataReader reader)
            : base(rtype)
        {
            m_dbEngine = eng;
            m_rowids = null;

            // The caller passes in a reader that is already open, and m_rowids is null, so Next
            // only calls Read on it.
            m_bOpened = true;
            m_reader = reader;

            m_curitem = null;
            m_propvalues = new PnPRelationshipPropertyValues(this);
            MakeOrdinals();
            int oc = 0;
            // This finds the ordinal of the PnPID column for RelationshipId, matched through
            // CompareIdentifiers.
            foreach (string collname in m_sellist)
            {
                if (PnPDatabase.CompareIdentifiers
                    (PnPDatabase.PnPID,
                     collname) == 0)
                {
                    m_idOrd = oc;
                    break;
                }
                oc++;
            }
        }

        /// <summary>
        /// Implementation of disposable object.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The reader is a managed object, so it is closed only on an explicit Dispose, not
            // from a finalizer path.
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        internal void MakeOrdinals()
        {
            // Readers are built from m_sellist, so the ordinals in m_ordinals must follow the same
            // column order as the select list.
            m_ordinals = RelationshipType.SelectListColumnOrdinals;
            m_sellist = RelationshipType.SelectListColumns;
        }

        ///<summary>
        /// Call to move to the next relationship.  Returns true if the collection has a
        /// next element, false otherwise.  The first call moves the cursor from
        /// the BOF state to the first element.
        ///</summary>
        public bool Next()
        {
            // An empty id list returns false without touching the database.
            if (m_rowids != null)
            {
                if (m_rowids.Count == 0)
                    return false;
            }
            if (!m_bOpened)
            {
                // A null id list reads the whole table, and a list of at most BatchSize ids is
                // read with one reader. A longer list only sets the cursor to its first id here,
                // and the batch loop below opens the readers.
                if ((m_rowids == null) || (m_rowids.Count <= PnPPersistentCache.BatchSize))
                {
                    //Create the reader for the affected rows, could be small subset or for
                    //the entire table.    
                    IDataReader reader = m_dbEngine.GetViewReader(
                           RelationshipType.PhysicalName,
                           PnPDatabase.PnPID,
                           m_rowids,
                           null,
                           m_sellist,
                           false,
                           null
                           );
                    if (reader != null)
                    {
                        if (m_reader != null)
                        {
                            m_reader.Close();
                            m_reader.Dispose();
                            m_reader = null;
                        }
                        m_reader = reader;
                        m_bOpened = true;
                        // This finds the position of the PnPID column in the select list so
                        // RelationshipId can read it. If no column matches, m_idOrd keeps its
                        // earlier value.
                        int oc = 0;
                        foreach (string collname in m_sellist)
                        {
                            if (PnPDatabase.CompareIdentifiers
                                (PnPDatabase.PnPID,
                                 collname) == 0)
                            {
                                m_idOrd = oc;
                                break;
                            }
                            oc++;
                        }
                    }
                }
                else
                {
                    // In batch mode no reader is opened yet; m_curitem marks the next id to fetch.
                    m_curitem = m_rowids.First;
                    m_bOpened = true;
                }
            }
            // A short id list also ends up in the batch branch. Its reader is already open and
            // m_curitem is null, so once that reader runs out no further batch is built and false
            // is returned.
            if (m_bOpened)
            {
                if (m_rowids == null)
                {
                    if (m_reader != null)
                    {
                        return m_reader.Read();
                    }
                }
                else
                {
                    //Otherwise we're reading rows from db in chunks of BatchSize.
                    while (true)
                    {
                        if (m_reader == null)
                        {
                            PnPRowIdArray rowids = null;
                            int nReads = 0;
                            while (m_curitem != null)
                            {
                                if (rowids == null)
                                {
                                    rowids = new PnPRowIdArray();
                                }
                                nReads++;
                                // The loop breaks before the current id is added, so m_curitem
                                // still points at that id and it starts the next batch.
                                if (nReads == PnPPersistentCache.BatchSize)
                                {
                                    break;
                                }
                                rowids.AddLast(m_curitem.Value);
                                m_curitem = m_curitem.Next;
                            }
                            if ((rowids != null) && (rowids.Count > 0))
                            {
                                //Create the reader just for this batch.
                                IDataReader reader = m_dbEngine.GetViewReader(
                                       RelationshipType.PhysicalName,
                                       PnPDatabase.PnPID,
                                       rowids,
                                       null,
                                       m_sellist,
                                       false,
                                       null
                                       );
                                if (m_reader != null)
                                {
                                    m_reader.Close();
                                    m_reader.Dispose();
                                    m_reader = null;
                                }
                                m_reader = reader;
                                m_bOpened = true;
                                int oc = 0;
                                foreach (string collname in m_sellist)
                                {
                                    if (PnPDatabase.CompareIdentifiers
                                        (PnPDatabase.PnPID,
                                         collname) == 0)
                                    {
                                        m_idOrd = oc;
                                        break;
                                    }
                                    oc++;
                                }
                            }
                            else
                            {
                                //No more rows to read.
                                break;
                            }
                        }
                        if (m_reader != null)
                        {
                            if (m_reader.Read())
                                return true;
                        }
                        // The used-up reader is disposed before the next batch is built, so at
                        // most one reader is open at a time.
                        if (m_reader != null)
                        {
                            m_reader.Close();
                            m_reader.Dispose();
                            m_reader = null;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Closes the underlying data reader.  It can be called multiple times.
        /// </summary>
        public void Close()
        {
            // Close can be called more than once. In batch mode, a later Next still opens a reader
            // for any ids left after m_curitem.
            if (m_reader != null)
            {
                m_reader.Close();
                m_reader.Dispose();
                m_reader = null;
            }
        }


        //////////////////////////////////////////////////////////////////////
        // Attributes


        //Returns the rel id of the current relationship
        public override int RelationshipId
        {
            get
            {
                // This returns -1 before the first Next, after the rows run out, and after Close,
                // since the reader is null in each case.
                if ((m_idOrd >= 0) && (m_reader != null))
                {
                    return (Convert.ToInt32(m_reader[m_idOrd]));
                }
                return (-1);
            }
        }

        /////<summary>
        /// This indexer returns the rowid of a part of the relationship specified by the
        /// PnPRoleType argument contained in the relationship.
        ///</summary>
        ///

        public override int this[PnPRoleType rtype]
        {
            get
            {
                return (this[rtype.Name]);
            }
        }

        /////<summary>
        /// Returns the rowid associated with the part specified by the index - if the
        /// index is outside the bounds of the role types it throws an
        /// IndexOutOfRange exception.
        ///</summary>
        public override int this[int idx]
        {
            get
            {
                if (m_reader == null)
                {
                    throw PnPException.Create(PnPCompletionStatus.Failed);
                }
                // idx is used directly as the reader column ordinal, so role values come from the
                // first columns of the select list, in role order.
                if ((idx >= 0) &&
                    (idx < RelationshipType.RoleTypes.Count) &&
                    (m_reader != null) )
                {//Bounds are good, continue.
                    return (Convert.ToInt32(m_reader[idx]));
                }
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            }
        }
        public override int this[string name]
        {
            get
            {
                int ct = 0;
                // Names outside the type's select list throw IndexOutOfRange rather than returning
                // a default.
                if (m_ordinals.TryGetValue(name, out ct))
                {
                    return (this[ct]);
                }
                throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
            }
            internal set
            {
                throw new NotImplementedException();
            }
        }
        public override PnPRelationshipPropertyValues PropertyValues
        {
            get
            {
                return (m_propvalues);
            }
        }

        /////<summary>
        /// This function deletes the relationship from the database.
        ///</summary>
        ///
        public override void Delete()
        {
            throw new NotImplementedException();
        }

        ///<summary>
        /// Methods that change the state of the relationship.
        ///</summary>
        public override void BeginEdit()
        {
            throw new NotImplementedException();
        }

        ///<summary>
        /// Calling this method updates the state of the relationship in the database.
        ///</summary>
        ///
        public override void EndEdit()
        {
            throw new NotImplementedException();
        }

        /////<summary>
        /// This method cancels any modifications made to the relationship object while
        /// it waws in the edit mode marked by the BeginEdit/EndEdit methods.
        ///</summary>
        ///
        public override void CancelEdit()
        {
            throw new NotImplementedException();
        }

        internal override object GetPropertyValue(string name)
        {
            int ct = 0;
            // This throws when there is no current reader, as well as when the name is unknown.
            if ((m_reader != null) &&
                (m_ordinals.TryGetValue(name, out ct)))
            {
                return (m_reader[ct]);
            }
            throw PnPException.Create(PnPCompletionStatus.IndexOutOfRange);
        }
        internal override void SetPropertyValue(string name, object val)
        {
            throw new NotImplementedException();
        }
        internal override bool IsPropertyValueNull(string name)
        {
            // An unknown name or missing reader throws from GetPropertyValue instead of returning
            // true.
            return (GetPropertyValue(name) == DBNull.Value);
        }


        /// <summary>
        /// Converts the relationship to a snapshot (no operations allowed on this row)
        /// in which the entry part values are cached.
        /// </summary>
        public new PnPDirectRelationship ToDirectRelationship()
        {
            // This copies the first m_ordinals.Count columns of the current row, so the reader
            // must be positioned on a row by a successful Next.
            object[] objs = new object[m_ordinals.Count];
            for (int i = 0; i < objs.Length; i++)
            {
                objs[i] = m_reader[i];
            }
            return (new PnPDirectRelationship(
                   RelationshipType, RelationshipId, objs, m_ordinals));
        }

        /// <summary>
        /// Version information of me
        /// </summary>
        public override Guid RelationshipGuid
        {
            get
            {
                return (PnPHelpers.GetGuid
                    (GetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID)));
            }
            internal set
            {
                SetPropertyValue(
                   PnPInformationSchema.RELATIONSHIP_TABLE.PNPGUID, value);
            }
        }
        public override Int64 Timestamp
        {
            get
            {
                return (Convert.ToInt64
                    (GetPropertyValue(PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP)));
            }
            internal set
            {
                SetPropertyValue(
                   PnPInformationSchema.RELATIONSHIP_TABLE.TIMESTAMP, value);
            }
        }
        /// <summary>
        /// Rows from the reader are read-only, so these setters do nothing.
        /// </summary>
        public override void SetRelationshipGuid(Guid val) { }
        public override void SetTimestamp(Int64 val) { ; }

        /////<summary>
        /// The status of this row with respect to BeginEdit, EndEdit, Updates etc
        /// The cached rows always return DataRowState.Unchanged.
        ///</summary>
        public override DataRowState RelationshipState
        {
            get
            {
                // Rows come straight from the reader and are never edited here, so the state
                // cannot change.
                return (DataRowState.Unchanged);
            }
        }
    }
}
