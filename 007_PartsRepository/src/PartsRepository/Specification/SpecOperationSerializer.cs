/*
 * Defines the short operation codes for alias name, note, branch table and part use priority
 * changes, and a serializer that records a changed object so the change can be undone.
 * GetObjectData stores the object's identifying fields and value under short keys.
 * DBRevertOperations reads them back and applies the inverse: an Added item is removed, a Removed
 * item is re-created, and a Modified item gets its stored value back. RowIdComparer orders PnPRow
 * objects by RowId.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Autodesk.ProcessPower.DataObjects;

namespace Autodesk.ProcessPower.PartsRepository.Specification
{
	/// <summary>
	/// Operation codes of alias name changes.
	/// </summary>
	public static class AliasNameOperationID
	{
		/// <summary>
		/// The ranges 2–4, 5–7, 8–10 and 11–13 do not overlap, so one opcode alone tells
		/// DBRevertOperations both the kind of object and the action.
		/// </summary>
		public const short Added = 2;
		public const short Removed = 3;
		public const short Modified = 4;
	}

	/// <summary>
	/// Operation codes of spec note changes.
	/// </summary>
	public static class NotesOperationID
	{
		public const short Added = 5;
		public const short Removed = 6;
		public const short Modified = 7;
	}

	/// <summary>
	/// Operation codes of branch table changes.
	/// </summary>
	public static class BranchTableOperationID
	{
		public const short Added = 8;
		public const short Removed = 9;
		public const short Modified = 10;
	}

	/// <summary>
	/// Operation codes of part use priority changes.
	/// </summary>
	public static class PartUsePrioritiesOperationID
	{
		public const short Added = 11;
		public const short Removed = 12;
		public const short Modified = 13;
	}

	public class PipeSpecOperationOccurredEventArgs : RepositoryOperationOccurredEventArgs
	{
		/// <summary>
		/// Internal, so only this assembly creates these arguments.
		/// </summary>
		internal PipeSpecOperationOccurredEventArgs(short opcode, byte[] buffer, object obj)
			: base(opcode, buffer, obj)
		{
		}
	}

	/// <summary>
	/// Serializes a specification operation (alias name, note, branch table and part use priority changes) so that it can be reverted.
	/// </summary>
	[Serializable]
	class SpecOperationSerializer : RepositoryOperationSerializer
	{
		internal SpecOperationSerializer(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
			// The deserialization constructor keeps the info so that the stored values can be read
			// back when reverting.
			m_info = info;
		}

		internal SpecOperationSerializer(short opcode, object obj)
			: base(opcode, obj)
		{
		}

		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			base.GetObjectData(info, context);
			// The keys depend on the object's type; BranchTableItem and PartTypeUsePriority both
			// use "$$P" for their part type.
			AliasName alias = m_object as AliasName;
			if (alias != null)
			{
				info.AddValue("$$N", alias.Name);
				info.AddValue("$$A", alias.Alias);
			}
			GroupNote note = m_object as GroupNote;
			if (note != null)
			{
				info.AddValue("$$N", note.Name);
				info.AddValue("$$T", note.Note);
			}
			BranchTableItem item = m_object as BranchTableItem;
			if (item != null)
			{
				info.AddValue("$$M", item.MainSize);
				info.AddValue("$$S", item.BranchSize);
				info.AddValue("$$P", item.PartType);
			}
			PartTypeUsePriority priority = m_object as PartTypeUsePriority;
			if (priority != null)
			{
				info.AddValue("$$P", priority.PartType);
				info.AddValue("$$D", priority.NominalDiameter);
				info.AddValue("$$O", priority.PartFamilyUseOrder);
			}
		}

		public override void DBRevertOperations(SerializationInfo info, PartsRepository pr)
		{
			PipePartSpecification spec = pr as PipePartSpecification;
			SpecSheetAliasNames names = spec.SpecSettings.AliasNames;
			SpecNotes notes = spec.Notes;
			BranchTableItemCollection items = spec.BranchTable.Items;
			PartUsePriorityCollection priorities = spec.PartPriorities.PartUsePriorites;
			// Event firing is turned off so that the changes made while reverting are not reported
			// as new operations; the finally block restores the previous setting even when a
			// lookup or read throws.
			bool eventFiring = spec.EnableEventFiring;
			spec.EnableEventFiring = false;
			try
			{
				// Branch items are found by main and branch size, and priorities by part type and
				// diameter; for example, a reverted NotesOperationID.Removed re-adds a GroupNote
				// with the stored name and text.
				if (m_opcode == AliasNameOperationID.Added)
					names.Remove(info.GetString("$$N"));
				else if (m_opcode == AliasNameOperationID.Removed)
					names.AddNewAlias(new AliasName(info.GetString("$$N"), info.GetString("$$A")));
				else if (m_opcode == AliasNameOperationID.Modified)
					names[info.GetString("$$N")].Alias = info.GetString("$$A");
				else if (m_opcode == NotesOperationID.Added)
					notes.Remove(info.GetString("$$N"));
				else if (m_opcode == NotesOperationID.Removed)
					notes.Add(new GroupNote(info.GetString("$$N"), info.GetString("$$T")));
				else if (m_opcode == NotesOperationID.Modified)
					notes[info.GetString("$$N")].Note = info.GetString("$$T");
				else if (m_opcode == BranchTableOperationID.Added)
					items.Remove(items[GetNominalDiameter(info, "$$M"), GetNominalDiameter(info, "$$S")]);
				else if (m_opcode == BranchTableOperationID.Removed)
					items.Add(new BranchTableItem(GetNominalDiameter(info, "$$M"), GetNominalDiameter(info, "$$S"), info.GetString("$$P")));
				else if (m_opcode == BranchTableOperationID.Modified)
					items[GetNominalDiameter(info, "$$M"), GetNominalDiameter(info, "$$S")].PartType = info.GetString("$$P");
				else if (m_opcode == PartUsePrioritiesOperationID.Added)
					priorities.Remove(priorities[info.GetString("$$P"), GetNominalDiameter(info, "$$D")]);
				else if (m_opcode == PartUsePrioritiesOperationID.Removed)
					priorities.Add(new PartTypeUsePriority(info.GetString("$$P"), GetNominalDiameter(info, "$$D")));
				// a removed priority comes back with its use order, a modified one gets it back
				if (m_opcode == PartUsePrioritiesOperationID.Removed || m_opcode == PartUsePrioritiesOperationID.Modified)
				{
					PartTypeUsePriority priority = priorities[info.GetString("$$P"), GetNominalDiameter(info, "$$D")];
					// Clearing first makes the use order equal the saved list instead of appending
					// to it.
					priority.PartFamilyUseOrder.Clear();
					priority.PartFamilyUseOrder.AddRange((List<SpecPartReference>)info.GetValue("$$O", typeof(List<SpecPartReference>)));
				}
			}
			finally
			{
				spec.EnableEventFiring = eventFiring;
			}
		}

		private static NominalDiameter GetNominalDiameter(SerializationInfo info, string name)
		{
			// Nominal diameters were added as objects, so they are read back with their type.
			return (NominalDiameter)info.GetValue(name, typeof(NominalDiameter));
		}
	}

	/// <summary>
	/// Orders rows by their row id.
	/// </summary>
	public class RowIdComparer : IComparer
	{
		/// <summary>
		/// The comparer holds no state, so this one instance serves every sort.
		/// </summary>
		public static readonly RowIdComparer Default = new RowIdComparer();

		public int Compare(object x, object y)
		{
			// Both arguments must be PnPRow instances; anything else throws InvalidCastException.
			return ((PnPRow)x).RowId.CompareTo(((PnPRow)y).RowId);
		}
	}
}
