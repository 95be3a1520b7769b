/*
 * Applies conflicts to the server side only: it inserts, updates, deletes or reports unchanged
 * items through the server item provider, reading client items when data must be copied. Every
 * action is skipped under ServerWins, which leaves those conflicts unresolved. Conflicts run in a
 * fixed order by object type and conflict type, tables before relationships. A failing conflict is
 * still marked resolved, with its error and status set by OnError, so the run continues.
 */
using System;
using System.Text;

namespace Autodesk.ProcessPower.DataObjects.Synchronization
{
    public class PnPSyncFilteredConflictResolver : IPnPSyncConflictResolver
    {

        private PnPSyncDirection m_dir;
        private PnPSyncConflictResolution m_resolution;

        public PnPSyncFilteredConflictResolver(PnPSyncDirection dir, PnPSyncConflictResolution resolution)
        {
            m_dir = dir;
            m_resolution = resolution;
        }

        /// <summary>
        /// Always returns true, so ResolveConflicts in the filter agent always goes on to resolve.
        /// </summary>
        public virtual bool StartResolving( PnPSyncConflicts conflict)
        {
            return true;
        }

        public virtual void DoneResolving( PnPSyncConflicts conflict, bool bCanceled)
        {
        }

        public virtual void Resolve( PnPSyncConflict c)
        {
            // Already resolved conflicts are skipped, so one conflict is never applied twice
            // across the passes.
            if (c.Resolved)
            {
                return;
            }

            if (c.ConflictType == PnPSyncConflictType.NoChange)
            {
                if (m_resolution != PnPSyncConflictResolution.ServerWins)
                {

                    try
                    {
                        // Tells the server provider that the client and server ids refer to the
                        // same unchanged item.
                        c.ServerItemProvider.UnchangedItemId(c.ClientSyncId, c.ServerSyncId);

                        c.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        OnError(c, ex);
                    }
                    finally
                    {
                        // Set in finally, so a failed conflict also counts as resolved and is not
                        // retried; only Status and Error show the failure.
                        c.Resolved = true;
                    }
                }
            }
            else if (c.ConflictType == PnPSyncConflictType.ClientUpdateServerUpdate)
            {
                if (m_resolution != PnPSyncConflictResolution.ServerWins)
                {
                    // update the server
                    try
                    {
                        IPnPSyncItem citm = c.ClientItemProvider.GetItem(c.ClientSyncId, false);
                        // Both items are read to compare Timestamps: ClientWins always overwrites
                        // the server, any other non-ServerWins resolution only when the client's
                        // Timestamp is strictly later, so equal times leave the server untouched.
                        IPnPSyncItem sitm = c.ServerItemProvider.GetItem(c.ServerSyncId, false);

                        // RecentWins: a server item changed after the client item keeps its values
                        if (m_resolution == PnPSyncConflictResolution.ClientWins || citm.Timestamp > sitm.Timestamp)
                            c.ServerItemProvider.UpdateItem(citm, sitm);

                        c.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        OnError(c, ex);
                    }
                    finally
                    {
                        c.Resolved = true;
                    }
                }
            }
            else if (c.ConflictType == PnPSyncConflictType.ClientItemNoServerItem)
            {
                if (m_resolution != PnPSyncConflictResolution.ServerWins)
                {
                    // insert to server
                    try
                    {
                        IPnPSyncItem itm = c.ClientItemProvider.GetItem(c.ClientSyncId, false);

                        // The id the server assigns replaces the conflict's null ServerSyncId.
                        PnPSyncId sid = c.ServerItemProvider.InsertItem(itm);
                        c.ServerSyncId = sid;
                    }
                    catch (Exception ex)
                    {
                        OnError(c, ex);
                    }
                    finally
                    {
                        c.Resolved = true;
                    }
                }
            }
            else if (c.ConflictType == PnPSyncConflictType.ServerItemNoClientItem)
            {
                if (m_resolution != PnPSyncConflictResolution.ServerWins)
                {
                    try
                    {
                        // A server item without a client counterpart is deleted from the server.
                        c.ServerItemProvider.DeleteItem(c.ServerSyncId, false);
                        c.Resolved = true;
                    }
                    catch (Exception ex)
                    {
                        OnError(c, ex);
                    }
                    finally
                    {
                        c.Resolved = true;
                    }
                }
            }
        }

        public virtual void Resolve( PnPSyncConflicts conflicts)
        {
            // Tables go before relationships and deletes before the other types; tables resolve
            // updates before inserts, relationships inserts before updates.
            Resolve(conflicts, PnPSyncObjectType.Table, PnPSyncConflictType.ServerItemNoClientItem);
            Resolve(conflicts, PnPSyncObjectType.Table, PnPSyncConflictType.ClientUpdateServerUpdate);
            Resolve(conflicts, PnPSyncObjectType.Table, PnPSyncConflictType.ClientItemNoServerItem);
            Resolve(conflicts, PnPSyncObjectType.Table, PnPSyncConflictType.NoChange);

            Resolve(conflicts, PnPSyncObjectType.Relationship, PnPSyncConflictType.ServerItemNoClientItem);
            Resolve(conflicts, PnPSyncObjectType.Relationship, PnPSyncConflictType.ClientItemNoServerItem);
            Resolve(conflicts, PnPSyncObjectType.Relationship, PnPSyncConflictType.ClientUpdateServerUpdate);
            Resolve(conflicts, PnPSyncObjectType.Relationship, PnPSyncConflictType.NoChange);
        }

        /// <summary>
        /// Scans the whole list once per call and resolves only conflicts of the given object and
        /// conflict type; the count is read once at the start.
        /// </summary>
        private void Resolve(PnPSyncConflicts conflicts, PnPSyncObjectType otype, PnPSyncConflictType ctype)
        {
            int count = conflicts.Count;
            for (int i = 0; i < count; i++)
            {
                PnPSyncConflict c = conflicts[i];
                if (c.ConflictObjectType == otype && c.ConflictType == ctype)
                {
                    Resolve(c);
                }
            }
        }

        /// <summary>
        /// Resolves every conflict of one object type, whatever its conflict type, in list order.
        /// </summary>
        private void Resolve(PnPSyncConflicts conflicts, PnPSyncObjectType type)
        {
            int count = conflicts.Count;
            for (int i = 0; i < count; i++)
            {
                PnPSyncConflict c = conflicts[i];
                if (c.ConflictObjectType == type)
                {
                    Resolve(c);
                }
            }
        }

        /// <summary>
        /// For a PnPException, builds Data from the table and column parameters, such as
        /// "Pipe.Size" for table Pipe and column Size or "Size" for a column alone, and maps three
        /// error codes to specific statuses. All other exceptions, and unmapped codes, get
        /// SYNC_ERROR.
        /// </summary>
        public virtual void OnError( PnPSyncConflict c,  Exception ex)
        {
            PnPException sdex = ex as PnPException;
            if (sdex != null)
            {
                string columnname = string.Empty;
                string tablename = string.Empty;

                if (sdex.Parameters.ContainsKey(PnPException.PARAM_COLUMNNAME))
                {
                    columnname = sdex.Parameters[PnPException.PARAM_COLUMNNAME];
                }

                if (sdex.Parameters.ContainsKey(PnPException.PARAM_TABLENAME))
                {
                    tablename = sdex.Parameters[PnPException.PARAM_TABLENAME];
                }

                StringBuilder sb = new StringBuilder(64);
                if (String.IsNullOrEmpty(tablename) == false)
                    sb.Append(tablename);

                if (String.IsNullOrEmpty(columnname) == false)
                {
                    if (sb.Length>0)
                        sb.Append(".");
                    sb.Append(columnname);
                }

                int err = 0;
                if (sdex.ErrorCode == PnPCompletionStatus.ColumnDoesNotExist)
                {
                    err = PnPSyncConflict.SYNC_ERROR_NOCOLUMN;
                }
                else if (sdex.ErrorCode == PnPCompletionStatus.TableDoesNotExist)
                {
                    err = PnPSyncConflict.SYNC_ERROR_NOTABLE;
                }
                else if (sdex.ErrorCode == PnPCompletionStatus.RowNotFound)
                {
                    // NULL handling for unknown ids
                    err = PnPSyncConflict.SYNC_ERROR_NOROWFORRELATIONSHIP;
                }

                // Data is set for every PnPException, even when the status ends up generic.
                c.Data = sb.ToString();
                if (err != 0)
                {
                    c.Status = err;
                    c.Error = ex;
                    return;
                }
            }

            // Exceptions that are not PnPException leave Data unchanged.
            c.Status = PnPSyncConflict.SYNC_ERROR;
            c.Error = ex;
        }
    }
}
