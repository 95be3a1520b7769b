using Autodesk.ProcessPower.DataObjects.DataTypes;
using System.Collections.Generic;

namespace Autodesk.ProcessPower.DataObjects
{
/// <summary>
/// Returns one row per pair of primary row and related right-hand row; a primary row with no
/// related right-hand row yields a single row whose right side is null.
/// </summary>
internal class PnPRelationshipQueryResults: PnPJoinQueryResults
    {
    protected PnPRow[] m_prefetchedrows;
    protected int m_pos;
    protected int m_prefetchSize;
    protected Dictionary<int, PnPRow> m_prefecthedRightRows;

    // data used in iterating over many-to-many relationships
    protected LinkedList<PnPRow> m_rightRows;
    protected LinkedListNode<PnPRow> m_curnode;      // to iterate over many-to-many relationships


    internal PnPRelationshipQueryResults(PnPPreparedRelationshipQuery prepqry)
        : base(prepqry)
        {
        m_prefetchedrows = new PnPRow[PnPDatabase.PrefetchSize];
        // -1 marks that no batch has been read yet, so the first NextPrefetchedRow call fills the
        // buffer.
        m_pos = -1;
        m_prefetchSize = -1;
        m_prefecthedRightRows = new Dictionary<int, PnPRow>();
        m_rightRows = null;
        m_curnode = null;
        }

    public override bool Next()
        {
        PnPRow rightRow = null;         // related row
        bool primaryIterated = false;
        m_currentRow = null;            // clear this so Close() doesn't dispose of it

        // if we're at the beginning or if we're done looping over right-hand rows for the 
        // current "row", get the next row
        while (true)
            {
            primaryIterated = false;
            if (m_primaryRow == null)
                {
                m_primaryRow = NextPrefetchedRow();
                primaryIterated = true;
                }
            if (m_primaryRow == null) // we've run out of rows in the primary table
                return false;

            int primaryId = m_primaryRow.RowId;

            // loop through each relationship type and collect the related right-hand rows
            bool foundSomething = false;
            if (m_rightRows == null)
                {
                // we need this as a PnPPreparedRelationshipQuery so we can get at some workings
                PnPPreparedRelationshipQuery prq = (PnPPreparedRelationshipQuery)m_prepquery;
                List<PnPRelationshipType> reltypes = prq.RelationshipTypes;
                // The same related id can come from several relationship types; it is added to
                // m_rightRows only once.
                Dictionary<int, bool> dupsobj = new Dictionary<int, bool>();

                foreach (PnPRelationshipType reltype in reltypes)
                    {
                    int [] rtset = reltype.FindRelatedRows(new KeyValuePair<string, int>(prq.LeftRole, primaryId), prq.RightRole);
                    if (rtset.Length > 0)
                        {
                        foundSomething = true;
                        // keep track of various rows of secondary object found in this relationship map
                        foreach (int rtrel in rtset)
                            {
                            if (!dupsobj.ContainsKey(rtrel))
                                {
                                PnPRow sec;
                                // Ids whose rows the right-hand query did not return are skipped;
                                // if none remain, m_rightRows stays null and the primary row is
                                // returned as a partial result.
                                if (m_prefecthedRightRows.TryGetValue(rtrel, out sec))
                                    {
                                    if (m_rightRows == null)
                                        m_rightRows = new LinkedList<PnPRow>();
                                    m_rightRows.AddLast(sec);
                                    }
                                dupsobj.Add(rtrel, false);
                                }
                            }
                        }
                    }
                }
            rightRow = null;
            if (m_rightRows != null)
                {
                if (foundSomething) // related rows were just collected - start at the first one
                    m_curnode = m_rightRows.First;
                else
                    m_curnode = m_curnode.Next;
                if (m_curnode != null)
                    rightRow = m_curnode.Value;
                else
                    rightRow = null;
                }
            // A freshly fetched primary row is always returned, with or without a right row;
            // otherwise the right-hand list is used up and the loop moves on to the next primary
            // row.
            if (primaryIterated || rightRow != null)
                break;
            if (rightRow == null)
                {
                m_primaryRow = null; // reset primary row
                m_rightRows = null;
                m_curnode = null;
                }
            }

        // at this point, we have a leftRow and a rightRow - build a row to return
        m_currentRow = new PnPJoinQueryResultsRow(m_prepquery, m_primaryRow, rightRow);

        // if rightRow is still null, it's OK - we have a partial result; clear this for next iteration
        if (rightRow == null)
            {
            // Clearing the primary row makes the next call fetch a new one instead of repeating
            // this partial result.
            if (primaryIterated)
                m_primaryRow = null;
            if (m_secondaryResults != null)
                m_secondaryResults.Close();
            m_secondaryResults = null;
            }
        return true;
        }

    protected PnPRow NextPrefetchedRow()
        {
        // Refill when no batch has been read yet or the current one is used up; an empty refill
        // leaves m_prefetchSize at 0, so null is returned.
        if (m_pos == -1 || m_pos >= m_prefetchSize)
            PrefetchRows();
        if (m_pos < m_prefetchSize)
            return m_prefetchedrows[m_pos++];
        return null;
        }

    protected void PrefetchRows()
        {
        if (m_pos >= 0 && m_pos < m_prefetchSize)
            return; // we've still got rows to hand out
        
        m_prefetchSize = 0;
        m_pos = 0;
        int i = 0;
        PnPRow row = null;
        PnPRowIdArray rightRows = new PnPRowIdArray();

        // we need this as a PnPPreparedRelationshipQuery so we can iterate over many-to-many relationships
        PnPPreparedRelationshipQuery prq = (PnPPreparedRelationshipQuery)m_prepquery;
        List<PnPRelationshipType> reltypes = prq.RelationshipTypes;

        // Related ids are gathered for the whole batch so that the right-hand rows come from one
        // filtered query instead of one query per primary row.
        while (i < PnPDatabase.PrefetchSize && m_primaryResults.Next())
            {
            row = m_primaryResults.CurrentRow;
            m_prefetchedrows[i++] = row;
            m_prefetchSize++;
            int primaryId = row.RowId;
            foreach (PnPRelationshipType reltype in reltypes)
                {
                int [] rtset = reltype.FindRelatedRows(new KeyValuePair<string, int>(prq.LeftRole, primaryId), prq.RightRole);
                foreach (int rtrel in rtset)
                    rightRows.AddLast(rtrel);
                }
            }
        if (rightRows.Count > 0) // only fetch right-hand rows when related rows were found
            {
            m_prefecthedRightRows.Clear();
            prq.RightQuery.SetRowIdFilter(rightRows);
            PnPQueryResults secondaryResults = prq.RightQuery.Execute();
            while (secondaryResults.Next())
                m_prefecthedRightRows[secondaryResults.CurrentRow.RowId] = secondaryResults.CurrentRow;
            secondaryResults.Close();
            }
        }
    }
}
