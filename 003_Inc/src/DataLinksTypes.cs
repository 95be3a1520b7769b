/*
 * Declares the DataLinks status codes, actions and event delegates, and adds small members to
 * partial types: ordering of object ids, the columns a merge translates in the links table,
 * resolving conflicts on mapped rows, and reading native strings. Each internal status member
 * takes its number from the matching public member, so a cast between them keeps the code.
 */
using System;
using System.Collections.Specialized;
using Autodesk.ProcessPower.DataObjects;
using Autodesk.ProcessPower.DataObjects.Synchronization;

namespace Autodesk.ProcessPower.DataLinks
{
    /// <summary>
    /// Status codes of the DataLinks manager (the numbers of _EPpDataLinksStatus).
    /// </summary>
    public enum DLStatus
    {
        /// <summary>
        /// Ok is 0 and the rest count up by one, so inserting a member shifts the number of every
        /// later one.
        /// </summary>
        Ok = 0,
        Failed,
        NullPointer,
        NullObjectId,
        InvalidInput,
        RelateFailed,
        UnrelateFailed,
        SelfRelationship,
        NotLinked,
        TagRegistryFailed,
        NotSupportedByEnlistedManager
    }

    /// <summary>
    /// Each member is defined from the DLStatus member of the same meaning, so a value cast from
    /// one enum to the other keeps its code; NullPointer and NotSupportedByEnlistedManager have no
    /// counterpart here.
    /// </summary>
    internal enum _EPpDataLinksStatus
    {
        ePpDLOk = DLStatus.Ok,
        ePpDLFailed = DLStatus.Failed,
        ePpDLNullObjectId = DLStatus.NullObjectId,
        ePpDLInvalidInput = DLStatus.InvalidInput,
        ePpDLRelateFailed = DLStatus.RelateFailed,
        ePpDLUnrelateFailed = DLStatus.UnrelateFailed,
        ePpDLSelfRelationship = DLStatus.SelfRelationship,
        ePpDLNotLinked = DLStatus.NotLinked,
        ePpDLTagRegistryFailed = DLStatus.TagRegistryFailed
    }

    public enum DataLinkAction
    {
        RowAdded,
        RowModified,
        RowDeleted,
        RelationshipCreated,
        RelationshipModified
    }

    public enum TagRegistryAction
    {
        Undefined,
        GetTagValue
    }

    public enum AuditionEventType
    {
        ObjectNotFound,
        RowNotFound,
        DuplicatedTag,
        TagNotRegistered
    }

    public enum DrawingEventType
    {
        ePpDwgAcceptingChanges
    }

    public enum DrawingBlobMergeType
    {
        OfflineEdits
    }

    public delegate void DataLinkEventHandler(object sender, DataLinkEventArgs e);
    public delegate void TagRegistryEventHandler(object sender, TagRegistryEventArgs e);
    public delegate void AuditionEventHandler(object sender, AuditionEventArgs e);
    public delegate void DrawingEventHandler(object sender, DrawingEventArgs e);
    public delegate void BlobMergingEventHandler(object sender, DrawingBlobMergeEventArgs e);
    public delegate void ErrorOccurredEventHandler(object sender, ErrorOccurredEventArgs e);
    public delegate void MergingConflictsEventHandler(object sender, MergeConflictsEventArgs e);

    public partial struct PpObjectId
    {
        /// <summary>
        /// Orders by drawing id, then handle, then sub-index, each compared only on a tie of the
        /// earlier ones; two ids with equal drawing id and handle and sub-indices 0 and 2 compare
        /// negative.
        /// </summary>
        public int CompareTo(PpObjectId other)
        {
            int c = m_dwgId.CompareTo(other.m_dwgId);
            if (c == 0)
                c = m_handle.CompareTo(other.m_handle);
            return c != 0 ? c : m_subindex.CompareTo(other.m_subindex);
        }
    }

    internal partial class XlateProvider
    {
        // The links table holds row ids and drawing ids that a merge has to translate.
        public bool IsApplicable(string strTable)
        {
            return PnPDatabase.CompareIdentifiers(strTable, DataLinksImp.LINKS) == 0;
        }

        /// <summary>
        /// Any other table gets an empty collection; table names match through CompareIdentifiers.
        /// </summary>
        public StringCollection GetColumns(string strTable)
        {
            StringCollection cols = new StringCollection();
            if (IsApplicable(strTable))
            {
                cols.Add(DataLinksImp.LINKDWG);
                cols.Add(DataLinksImp.LINKROW);
            }
            return cols;
        }
    }

    public partial class DrawingBlobMergeConflictResolver
    {
        /// <summary>
        /// When IsRowMapped rejects the client row id, the conflict stays unresolved for other
        /// handling.
        /// </summary>
        internal void HandledMappedRow(PnPSyncConflict conflict)
        {
            if (IsRowMapped((int)conflict.ClientRowId))
            {
                conflict.Resolved = true;
            }
        }
    }

    internal static unsafe class AcStringHelper
    {
        /// <summary>
        /// A null pointer gives null rather than an empty string; otherwise the characters up to
        /// the first null character are copied.
        /// </summary>
        internal static string GetString(char* str)
        {
            return str == null ? null : new string(str);
        }
    }
}

internal static class StringCharExtensions
{
    // string.Contains(char) is not in net48.
    internal static bool Contains(this string s, char c)
    {
        // IndexOf(char) compares ordinally, so the match is exact and case-sensitive.
        return s.IndexOf(c) >= 0;
    }
}
